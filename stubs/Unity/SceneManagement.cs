// Stand-in for UnityEngine.SceneManagement: SceneManager keeps the active scene's name and loads scenes that
// a loaded AssetBundle holds (an asset {"type": "Scene", "objects": [prefab, ...]}); Single mode destroys what
// is not DontDestroyOnLoad.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public partial struct Scene
    {
        public string name { get; internal set; }
    }

    public static partial class SceneManager
    {
        static Scene active;

        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            JObject scene = AssetBundle.FindScene(sceneName);
            if (scene == null)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return;
            }
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject g in Player.objects.ToArray())
                    if (g.transform.parent == null && !g.dontDestroyOnLoad) Object.Destroy(g);
                active = new Scene { name = sceneName };
            }
            foreach (JObject o in scene["objects"] ?? new JArray())
                Object.Instantiate(Player.BuildAsset(() => AssetFormat.BuildPrefab(o))).name = (string)o["name"];
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            LoadScene(sceneName, mode);
            return new SceneLoad();
        }

        // Finishes at the next frame, as the player's scene loads do.
        sealed class SceneLoad : AsyncOperation
        {
            readonly int frame = Time.frameCount;
            public override bool isDone => Time.frameCount > frame;
        }
    }
}
