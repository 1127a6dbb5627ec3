// Stand-in for xLua's LuaEnv over MoonSharp: one Lua state with the xLua globals `CS` (the C# types
// by namespace and name) and `typeof`, require through the loaders added with AddLoader, and print
// to Debug.Log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Loaders;

namespace XLua
{
    public class LuaEnv : IDisposable
    {
        public delegate byte[] CustomLoader(ref string filepath);

        private Script script;
        private readonly List<CustomLoader> loaders = new List<CustomLoader>();

        public LuaTable Global { get; private set; }

        static LuaEnv()
        {
            // MoonSharp takes any UnityEngine type for the Unity engine and tries, on first use, to read
            // scripts from UnityEngine.dll's Resources, printing an error; its loader is replaced below.
            TextWriter output = Console.Out;
            Console.SetOut(TextWriter.Null);
            RuntimeHelpers.RunClassConstructor(typeof(Script).TypeHandle);
            Console.SetOut(output);
            UserData.RegistrationPolicy = new LuaInterop.Policy();
            Script.GlobalOptions.CustomConverters.SetScriptToClrCustomConversion(DataType.Table, typeof(System.Collections.IEnumerator),
                v => new LuaInterop.TableEnumerator(v.Table));
        }

        public LuaEnv()
        {
            script = new Script();
            script.Options.ScriptLoader = new Loader(this);
            script.Options.DebugPrint = s => UnityEngine.Debug.Log("LUA: " + s);
            script.Globals["CS"] = LuaInterop.Namespace(script, "");
            script.Globals["typeof"] = DynValue.NewCallback((ctx, args) =>
                DynValue.FromObject(ctx.GetScript(), args[0].UserData.Descriptor.Type));
            Global = new LuaTable(script.Globals);
        }

        public void DoString(string chunk)
        {
            if (script == null)
                throw new ObjectDisposedException("LuaEnv");
            script.DoString(chunk);
        }

        public void AddLoader(CustomLoader loader)
        {
            loaders.Add(loader);
        }

        public void Dispose()
        {
            script = null;
            Global = null;
        }

        /// <summary>
        /// require asks the loaders in the order they were added; the first that returns bytes wins.
        /// </summary>
        private class Loader : IScriptLoader
        {
            private readonly LuaEnv env;
            private readonly Dictionary<string, string> found = new Dictionary<string, string>();

            public Loader(LuaEnv env)
            {
                this.env = env;
            }

            public string ResolveModuleName(string modname, Table globalContext)
            {
                foreach (CustomLoader loader in env.loaders)
                {
                    string path = modname;
                    byte[] bytes = loader(ref path);
                    if (bytes == null)
                        continue;
                    using (var reader = new StreamReader(new MemoryStream(bytes)))
                        found[path] = reader.ReadToEnd();
                    return path;
                }
                return null;
            }

            public object LoadFile(string file, Table globalContext)
            {
                return found[file];
            }

            public string ResolveFileName(string filename, Table globalContext)
            {
                return filename;
            }
        }
    }
}
