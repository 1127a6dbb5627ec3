/*
 * Checks at the end of each frame until GameController reports checkedForUpdate. It then runs the
 * Lua file named in luaFileName and calls the global Lua function named in luaFunctionName with no
 * arguments.
 */
using System.Collections;
using UnityEngine;

public class LuaBeginning : MonoBehaviour
{
    public string luaFileName;
    public string luaFunctionName;

    private IEnumerator Start()
    {
        while (!SingletonMonobehaviour<GameController>.GetInstance().checkedForUpdate)
        {
            yield return new WaitForEndOfFrame();
        }

        //执行Lua文件
        SingletonMonobehaviour<LuaController>.GetInstance().DoLuaFile(luaFileName);

        var luaFunction = SingletonMonobehaviour<LuaController>.GetInstance().Global.Get<System.Action>(luaFunctionName);
        luaFunction();
    }
}
