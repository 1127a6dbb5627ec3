// Stand-in for xLua's configuration attributes (XLua namespace). xLua's code generator reads them;
// this stand-in binds by reflection at run time, so they only mark what they mark.
using System;

namespace XLua
{
    public enum GenFlag
    {
        No = 0
    }

    [AttributeUsage(AttributeTargets.All)]
    public class LuaCallCSharpAttribute : Attribute
    {
        public LuaCallCSharpAttribute(GenFlag flag = GenFlag.No) { }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class CSharpCallLuaAttribute : Attribute
    {
    }
}
