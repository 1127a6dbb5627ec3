// Stand-in for UnityEngine's asset loading: Resources.Load, ScriptableObject, AssetBundle (with its load
// requests) and AssetBundleManifest, over a plain JSON asset format. An asset is {"type": "...", ...fields}; a bundle
// file is a JSON object from asset name to asset; a GameObject prefab has name, active, components (each
// with its field values) and children; a field holding a GameObject or component names an object inside
// the prefab, and a UnityEvent field (a Button's onClick) names "Component.Method".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public static partial class Resources
    {
        // Resources/<name>.json beside the program; tests may point it elsewhere.
        public static string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(folder, path + ".json");
            return File.Exists(file) ? AssetFormat.Read(Path.GetFileName(path), JObject.Parse(File.ReadAllText(file))) as T : null;
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public partial class AssetBundle : Object
    {
        static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        readonly string path;
        readonly Dictionary<string, JObject> assets = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);

        AssetBundle(string path)
        {
            this.path = path;
            foreach (JProperty p in JObject.Parse(File.ReadAllText(path)).Properties()) assets[p.Name] = (JObject)p.Value;
            name = Path.GetFileName(path);
        }

        public static AssetBundle LoadFromFile(string path)
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            if (loaded.Any(b => b.path == full))
            {
                Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            var bundle = new AssetBundle(full);
            loaded.Add(bundle);
            return bundle;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            // The bundle is read during this call and set on the request at once, unlike Unity,
            // which loads it in the background and fills assetBundle when the request is done.
            return new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };
        }

        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name, Type type)
        {
            if (destroyed) throw new InvalidOperationException("The AssetBundle " + this.name + " has been unloaded.");
            // Each call builds a new object from the JSON, so two loads of one name give two
            // objects, unlike Unity, which returns the asset it has already loaded.
            Object asset = assets.TryGetValue(name, out JObject json) ? AssetFormat.Read(name, json) : null;
            return type.IsInstanceOfType(asset) ? asset : null;
        }

        /// <summary>
        /// The asset is built during this call, unlike Unity, which loads it in the background;
        /// only isDone waits for the next frame.
        /// </summary>
        public AssetBundleRequest LoadAssetAsync(string name) => new AssetBundleRequest(LoadAsset(name));
        public AssetBundleRequest LoadAssetAsync(string name, Type type) => new AssetBundleRequest(LoadAsset(name, type));

        /// <summary>
        /// unloadAllLoadedObjects is ignored, so objects already loaded from the bundle stay
        /// usable, unlike Unity, which destroys them when it is true.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            loaded.Remove(this);
            destroyed = true;
        }

        public static void UnloadAllAssetBundles(bool unloadAllObjects)
        {
            foreach (AssetBundle b in loaded.ToArray()) b.Unload(unloadAllObjects);
        }

        // A scene asset {"type": "Scene", "objects": [prefab, ...]} of a loaded bundle, for SceneManager.
        internal static JObject FindScene(string sceneName) =>
            loaded.Select(b => b.assets.TryGetValue(sceneName, out JObject j) ? j : null).FirstOrDefault(j => (string)j?["type"] == "Scene");
    }

    public partial class AssetBundleManifest : Object
    {
        Dictionary<string, string[]> dependencies = new Dictionary<string, string[]>();

        public string[] GetAllDependencies(string assetBundleName)
        {
            var all = new List<string>();
            var next = new Queue<string>(new[] { assetBundleName });
            while (next.Count > 0)
                foreach (string d in dependencies.TryGetValue(next.Dequeue(), out string[] direct) ? direct : new string[0])
                    if (d != assetBundleName && !all.Contains(d)) { all.Add(d); next.Enqueue(d); }
            return all.ToArray();
        }
    }

    // Requests finish at the next frame, as the player's loads do.
    public partial class AssetBundleCreateRequest : AsyncOperation
    {
        readonly int frame = Time.frameCount;
        public override bool isDone => Time.frameCount > frame;
        public AssetBundle assetBundle { get; internal set; }
    }

    public partial class AssetBundleRequest : AsyncOperation
    {
        readonly int frame = Time.frameCount;
        internal AssetBundleRequest(Object asset) { this.asset = asset; }
        public Object asset { get; }
        public override bool isDone => Time.frameCount > frame;
    }

    static class AssetFormat
    {
        internal static Object Read(string name, JObject json)
        {
            string type = (string)json["type"];
            if (type == "GameObject") return Player.BuildAsset(() => BuildPrefab(json));
            var asset = (Object)Activator.CreateInstance(FindType(type), true);
            asset.name = name;
            Fill(asset, json, null);
            return asset;
        }

        // The tree first, then the fields, so that references may name any object of the prefab.
        internal static GameObject BuildPrefab(JObject json)
        {
            var fills = new List<(Component, JObject)>();
            GameObject root = Build(json, null, fills);
            foreach (var (component, fields) in fills) Fill(component, fields, root);
            return root;
        }

        static GameObject Build(JObject json, Transform parent, List<(Component, JObject)> fills)
        {
            var go = new GameObject((string)json["name"] ?? "GameObject");
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (JObject c in json["components"] ?? new JArray()) fills.Add((go.AddComponent(FindType((string)c["type"])), c));
            foreach (JObject child in json["children"] ?? new JArray()) Build(child, go.transform, fills);
            go.SetActive((bool?)json["active"] ?? true);
            return go;
        }

        static void Fill(object target, JObject json, GameObject root)
        {
            foreach (JProperty p in json.Properties().Where(p => p.Name != "type"))
            {
                MemberInfo member = null;
                for (Type t = target.GetType(); t != null && member == null; t = t.BaseType)
                    member = t.GetMember(p.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault();
                var field = member as FieldInfo;
                var property = member as PropertyInfo;
                if (field == null && property == null) throw new InvalidDataException(target.GetType().Name + " has no field " + p.Name);
                Type type = field?.FieldType ?? property.PropertyType;
                object value;
                if (typeof(UnityEvent).IsAssignableFrom(type))
                {
                    value = field != null ? field.GetValue(target) : property.GetValue(target);
                    string[] call = ((string)p.Value).Split('.');
                    Component receiver = Named(root, null, FindType(call[0]));
                    ((UnityEvent)value).AddListener((UnityAction)Delegate.CreateDelegate(typeof(UnityAction), receiver, call[1]));
                }
                else if (typeof(Object).IsAssignableFrom(type) && p.Value.Type == JTokenType.String)
                {
                    GameObject named = Named(root, (string)p.Value, null)?.gameObject ?? throw new InvalidDataException("no object named " + p.Value);
                    value = type == typeof(GameObject) ? named : (object)named.GetComponent(type);
                }
                else value = p.Value.ToObject(type);
                if (field != null) field.SetValue(target, value);
                else property.SetValue(target, value);
            }
        }

        // The first object of the tree with that name, or the first component of that type.
        static Component Named(GameObject root, string name, Type type)
        {
            var queue = new Queue<Transform>(new[] { root.transform });
            while (queue.Count > 0)
            {
                Transform t = queue.Dequeue();
                if (name != null && t.name == name) return t;
                if (type != null && t.GetComponent(type) is Component c) return c;
                foreach (Transform child in t) queue.Enqueue(child);
            }
            return null;
        }

        static Type FindType(string name) =>
            typeof(Object).Assembly.GetTypes().Where(t => t.FullName == name || t.Name == name)
                .OrderBy(t => typeof(Object).IsAssignableFrom(t) ? 0 : 1).FirstOrDefault()
            ?? throw new InvalidDataException("unknown asset type " + name);
    }
}
