// Stand-in for the Unity player itself: the player loop (Start, FixedUpdate, Update, coroutines, LateUpdate,
// end of frame, pending Destroy), message calls by name, coroutines and their yield instructions, and the
// headless screen (printed lines) with its mouse (a stdin line names the Button to click).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static partial class Player
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float at)> pendingDestroys = new List<(Object, float)>();
        internal static bool buildingAsset;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly MainThreadContext mainThread = new MainThreadContext();

        // As in Unity, await continuations of the player's thread come back to it: posted here, run each frame.
        sealed class MainThreadContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<(SendOrPostCallback call, object state)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));
        }

        // For tests that run the frames themselves: awaits on the calling thread come back to the player, as in Run.
        public static void EnterMainThread() => SynchronizationContext.SetSynchronizationContext(mainThread);

        public static bool QuitRequested { get; internal set; }
        // What the headless screen has shown (objects that became active, texts that changed), also printed.
        public static readonly List<string> Screen = new List<string>();

        internal static void Show(string line)
        {
            lock (Screen) Screen.Add(line);
            Console.WriteLine(line);
        }

        public static GameObject BuildAsset(Func<GameObject> build)
        {
            buildingAsset = true;
            try { return build(); }
            finally { buildingAsset = false; }
        }

        static IEnumerable<MonoBehaviour> Live() =>
            objects.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>().ToArray());

        static void Each(string message, bool startedOnly)
        {
            foreach (MonoBehaviour m in Live())
                if (!m.destroyed && m.awoken && m.isActiveAndEnabled && (m.started || !startedOnly)) Call(m, message, null);
        }

        public static void Frame()
        {
            Time.Tick();
            foreach (MonoBehaviour m in Live())
            {
                if (m.destroyed || m.started || !m.awoken || !m.isActiveAndEnabled) continue;
                m.started = true;
                MethodInfo start = Method(m.GetType(), "Start");
                if (start == null) continue;
                try
                {
                    if (start.Invoke(m, null) is IEnumerator routine) m.StartCoroutine(routine);
                }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
            // FixedUpdate runs exactly once per frame here, after Start and before Update; Unity
            // calls it zero or more times a frame to keep a fixed time step.
            Each("FixedUpdate", true);
            Each("Update", true);
            while (mainThread.posted.TryDequeue(out var p))
            {
                try { p.call(p.state); }
                catch (Exception e) { Debug.LogException(e); }
            }
            foreach (Coroutine c in coroutines.ToArray()) if (!c.atEndOfFrame && c.Ready) c.Step();
            Each("LateUpdate", true);
            foreach (Coroutine c in coroutines.ToArray()) if (c.atEndOfFrame && c.Ready) c.Step();
            coroutines.RemoveAll(c => c.done);
            foreach (var d in pendingDestroys.ToArray())
                if (d.at <= Time.time) { pendingDestroys.Remove(d); DestroyNow(d.obj); }
        }

        public static bool RunUntil(Func<bool> done, float seconds = 10f)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                long begin = clock.ElapsedMilliseconds;
                Frame();
                Pace(clock, begin);
            }
            return true;
        }

        static void Pace(Stopwatch clock, long begin)
        {
            long left = begin + 16 - clock.ElapsedMilliseconds;
            if (left > 0) Thread.Sleep((int)left);
        }

        public static void Run()
        {
            SynchronizationContext.SetSynchronizationContext(mainThread);
            var lines = new ConcurrentQueue<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Enqueue(line.Trim());
            }) { IsBackground = true }.Start();
            var clock = Stopwatch.StartNew();
            while (!QuitRequested)
            {
                long begin = clock.ElapsedMilliseconds;
                while (lines.TryDequeue(out string name)) if (name.Length > 0) Click(name);
                Frame();
                Pace(clock, begin);
            }
            foreach (MonoBehaviour m in objects.ToArray().SelectMany(g => g.components.OfType<MonoBehaviour>().ToArray()))
                if (m.awoken) Call(m, "OnApplicationQuit", null);
        }

        // The mouse of the headless screen: clicks the active, interactable Button of that name.
        public static bool Click(string buttonName)
        {
            var button = objects.ToArray().Where(g => g.name == buttonName && g.activeInHierarchy)
                .Select(g => g.GetComponent<UI.Button>()).FirstOrDefault(b => b != null && b.enabled && b.interactable);
            if (button == null) { Show("no active button named " + buttonName); return false; }
            button.onClick.Invoke();
            return true;
        }

        public static void Reset()
        {
            foreach (GameObject g in objects.ToArray()) if (g.transform.parent == null) DestroyNow(g);
            objects.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            QuitRequested = false;
            EventSystems.EventSystem.current = null;
            Time.Restart();
            lock (Debug.Lines) Debug.Lines.Clear();
            lock (Screen) Screen.Clear();
        }

        internal static MethodInfo Method(Type type, string name)
        {
            lock (methods)
            {
                if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
                for (Type t = type; t != null && found == null; t = t.BaseType)
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition)
                        .OrderByDescending(m => m.GetParameters().Length).FirstOrDefault();
                return methods[(type, name)] = found;
            }
        }

        // Calls a message method by name (private ones too); an exception is logged, as the player does.
        internal static bool Call(MonoBehaviour target, string name, object arg)
        {
            MethodInfo m = Method(target.GetType(), name);
            if (m == null) return false;
            try { m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return true;
        }

        internal static void Call(GameObject go, string name)
        {
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour m && m.awoken && !go.isAsset) Call(m, name, null);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour m && m.awoken)
                {
                    if (m.enabled) Call(m, "OnDisable", null);
                    m.StopAllCoroutines();
                }
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                bool active = go.activeInHierarchy;
                foreach (Component c in go.components.ToArray()) Remove(c, active);
                go.destroyed = true;
                go.transform.SetParentRaw(null);
                objects.Remove(go);
            }
            else if (obj is Component c && !(c is Transform))
            {
                Remove(c, c.gameObject.activeInHierarchy);
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        static void Remove(Component c, bool active)
        {
            if (c is MonoBehaviour m && m.awoken)
            {
                if (active && m.enabled) Call(m, "OnDisable", null);
                m.StopAllCoroutines();
                Call(m, "OnDestroy", null);
            }
            c.destroyed = true;
        }
    }

    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public sealed partial class WaitForSecondsRealtime : YieldInstruction { }

    // Something that finishes later (a scene or bundle load, a web request); coroutines wait until isDone.
    public partial class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// The base operation never finishes here, so a coroutine that yields one waits forever; in
        /// Unity isDone turns true once the operation completes.
        /// </summary>
        public virtual bool isDone => false;
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly List<IEnumerator> stack = new List<IEnumerator>();
        internal bool done, atEndOfFrame;
        Func<bool> waiting;
        int resumeFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Add(routine);
        }

        internal bool Ready => !done && Time.frameCount >= resumeFrame && (waiting == null || waiting());

        internal void Step()
        {
            atEndOfFrame = false;
            waiting = null;
            while (!done)
            {
                if (owner.destroyed) { done = true; return; }
                IEnumerator top = stack[stack.Count - 1];
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more)
                {
                    stack.RemoveAt(stack.Count - 1);
                    if (stack.Count == 0) done = true;
                    continue;
                }
                resumeFrame = Time.frameCount + 1;
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Add(nested); continue;
                    case Coroutine other: waiting = () => other.done; return;
                    case WaitForSeconds w:
                        // Time.time follows the real clock here, so this wait is in real seconds,
                        // while Unity's WaitForSeconds counts scaled game time.
                        float until = Time.time + w.seconds;
                        waiting = () => Time.time >= until;
                        return;
                    case AsyncOperation op: waiting = () => op.isDone; return;
                    case WaitForEndOfFrame _: atEndOfFrame = true; resumeFrame = Time.frameCount; return;
                    // Any other yield, such as null, WaitForFixedUpdate or WaitForSecondsRealtime,
                    // just resumes on the next frame here; Unity waits for the next fixed step or
                    // for the given real seconds.
                    default: return;
                }
            }
        }
    }
}
