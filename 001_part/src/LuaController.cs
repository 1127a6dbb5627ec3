/*
 * Holds one Lua environment. Init creates it once and adds a loader that reads .lua files from the
 * streaming assets Lua folder. DoLuaFile runs a file through require, and OnDestroy disposes the
 * environment. Global and DoLuaFile use the environment without a null check, so Init must run
 * before either of them.
 */
using System.IO;
using UnityEngine;
using XLua;

/// <summary>
/// Lua虚拟机控制器
/// </summary>
public class LuaController : SingletonMonobehaviour<LuaController>
{
    private LuaEnv luaEnv;

    /// <summary>
    /// Lua的全局表
    /// </summary>
    public LuaTable Global
    {
        get { return luaEnv.Global; }
    }

    /// <summary>
    /// 初始化Lua虚拟机，只创建一次
    /// </summary>
    public void Init()
    {
        if (luaEnv != null)
            return;
        luaEnv = new LuaEnv();
        luaEnv.AddLoader(CustomLoader);
    }

    /// <summary>
    /// 从StreamingAssets/Lua读取Lua文件，名字可以带子文件夹，如Controller/EventController
    /// </summary>
    private byte[] CustomLoader(ref string fileName)
    {
        string path = Path.Combine(Application.streamingAssetsPath, "Lua", fileName + ".lua");
        if (!File.Exists(path))
            return null;
        return File.ReadAllBytes(path);
    }

    /// <summary>
    /// 执行Lua文件，同一个文件只执行一次
    /// </summary>
    public void DoLuaFile(string fileName)
    {
        luaEnv.DoString("require '" + fileName + "'");
    }

    private void OnDestroy()
    {
        luaEnv?.Dispose();
        luaEnv = null;
    }
}
