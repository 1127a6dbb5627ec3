using UnityEngine;
using XLua;

/// <summary>
/// Exposed to Lua so scripts get a separate copy of a struct value.
/// </summary>
[LuaCallCSharp(GenFlag.No)]
/// <summary>
/// 防止struct通过引用传递，确保值的独立性的辅助类
/// </summary>
public static class StructHelper
{
    /// <summary>
    /// 获取 Struct 的一个独立不变的值
    /// </summary>
    /// <typeparam name="T">任意 Struct</typeparam>
    /// <param name="structInstance">需要使用的独立值</param>
    /// <returns></returns>
    public static T GetStruct<T>(T structInstance) where T : struct
    {
        // Returning by value hands back a copy, so changes to it do not touch the original.
        return structInstance;
    }
}
