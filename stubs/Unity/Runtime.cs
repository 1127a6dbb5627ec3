// Stand-in for UnityEngine's runtime services: Time, Debug (lines printed and kept), Application (paths, Quit),
// the inspector attributes, collision/collider message data and AudioClip.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Time
    {
        static Stopwatch clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Tick()
        {
            // Real seconds since start or Restart, read once per frame; Unity's Time.time is
            // scaled by Time.timeScale.
            time = (float)clock.Elapsed.TotalSeconds;
            frameCount++;
        }

        internal static void Restart()
        {
            clock = Stopwatch.StartNew();
            time = 0;
            frameCount = 0;
        }
    }

    public static partial class Debug
    {
        // Every line logged since Player.Reset(), for tests.
        public static readonly List<string> Lines = new List<string>();

        static void Write(string line)
        {
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }

        public static void Log(object message) => Write(message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Write("Warning: " + (message?.ToString() ?? "Null"));
        public static void LogError(object message) => Write("Error: " + (message?.ToString() ?? "Null"));
        public static void LogException(Exception exception) => Write("Exception: " + exception);
    }

    public static partial class Application
    {
        static string data;

        public static string dataPath => data ?? (data = DefaultDataPath());
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        /// <summary>
        /// Here this is a Persistent folder inside dataPath; Unity's is a per-user folder outside
        /// the install.
        /// </summary>
        public static string persistentDataPath => Directory.CreateDirectory(Path.Combine(dataPath, "Persistent")).FullName;

        // The player's data folder is <exe folder>/<exe name>_Data.
        static string DefaultDataPath()
        {
            string exe = Assembly.GetEntryAssembly()?.Location ?? Process.GetCurrentProcess().MainModule.FileName;
            return Path.Combine(Path.GetDirectoryName(exe), Path.GetFileNameWithoutExtension(exe) + "_Data");
        }

        public static void SetDataPath(string path) => data = path;

        /// <summary>
        /// Only sets the flag that ends Run's loop; Unity closes the player.
        /// </summary>
        public static void Quit() => Player.QuitRequested = true;
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed partial class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public partial class HeaderAttribute : Attribute
    {
        /// <summary>
        /// Unity's HeaderAttribute keeps the header text; here it and RangeAttribute's limits are
        /// dropped.
        /// </summary>
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public partial class Collider2D : Behaviour { }

    // What the engine passes to the collision messages; the game only hands them on.
    public partial class Collision { }

    public partial class Collision2D { }

    public partial class ControllerColliderHit { }

    // Audio data; the game only holds a reference to one.
    public sealed partial class AudioClip : Object { }
}
