// Stand-in for xLua's LuaTable over a MoonSharp table: Get<T> converts the value under a key to T
// (numbers, strings, C# objects, tables to Dictionary<K,V> or LuaTable, functions to delegates).
using MoonSharp.Interpreter;

namespace XLua
{
    public class LuaTable
    {
        internal readonly Table table;

        internal LuaTable(Table table)
        {
            this.table = table;
        }

        public T Get<T>(string key)
        {
            return (T)LuaInterop.ToClr(table.Get(key), typeof(T));
        }
    }
}
