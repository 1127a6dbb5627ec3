/*
 * On start, initialises the shared LuaController and then runs the Lua file named LuaBeginTest, in
 * that order.
 */
using UnityEngine;
using UnityEngine.Pool;
using Newtonsoft.Json;
using UnityEngine.UI;

public class LuaBeginTest : MonoBehaviour
{
    public Button button;

    private void Start()
    {
        SingletonMonobehaviour<LuaController>.GetInstance().Init();
        SingletonMonobehaviour<LuaController>.GetInstance().DoLuaFile("LuaBeginTest");
    }
}
