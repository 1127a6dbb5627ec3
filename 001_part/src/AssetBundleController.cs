/*
 * Loads asset bundles from the streaming assets folder on demand, resolves each bundle's
 * dependencies through the manifest stored in the main bundle, and serves assets and scenes from
 * them. Every public load goes first through LoadAssetBundle, which fills assetBundleDictonary so
 * later requests for the same bundle reuse it. UnLoad and ClearAssetBundle take entries back out.
 * GameObject assets come back as fresh instances and other assets come back as loaded. The async
 * variants run as coroutines on this persistent singleton and report through callbacks.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class AssetBundleController : SingletonMonobehaviour<AssetBundleController> {
    /// <summary>
    /// Loaded on the first LoadAssetBundle call and reset by ClearAssetBundle, so the manifest is
    /// read again after a clear.
    /// </summary>
    private AssetBundle mainAssetBundle;
    private AssetBundleManifest assetBundleManifest;

    /// <summary>
    /// Keyed by bundle name. It holds both requested bundles and the dependencies loaded for them,
    /// so a shared dependency is loaded once.
    /// </summary>
    private Dictionary<string, AssetBundle> assetBundleDictonary = new Dictionary<string, AssetBundle>();

    private string url;

    /// <summary>
    /// For example, bundle "netdata" is read from the streaming assets path joined with "/netdata".
    /// </summary>
    private string AssetBundlePathUrl => Application.streamingAssetsPath + "/";

    private string MainAssetBundleName => "StandaloneWindows";

    protected override void Awake() {
        base.Awake();
        // Keeps the surviving instance, and the coroutines it runs, alive across scene loads,
        // which the async scene loader below relies on.
        DontDestroyOnLoad(this.gameObject);
        //单例模式：第二次及之后生成该对象的时候需要删除
        if (AssetBundleController.GetInstance() != this) {
            Destroy(this.gameObject);
            return;
        }
    }

    /// <summary>
    /// Dependencies are loaded before the requested bundle so its assets can resolve references
    /// into them. Repeated calls for the same name load nothing new. With andItself false only the
    /// dependencies are loaded.
    /// </summary>
    private void LoadAssetBundle(string assetBundleName, bool andItself = true) {
        if (mainAssetBundle == null) {
            mainAssetBundle = AssetBundle.LoadFromFile(AssetBundlePathUrl + MainAssetBundleName);
            assetBundleManifest = mainAssetBundle.LoadAsset<AssetBundleManifest>("AssetBundleManifest");
        }

        AssetBundle assetBundle = null;
        // Lists every bundle this one needs, direct or indirect, by name.
        string[] allDependencies = assetBundleManifest.GetAllDependencies(assetBundleName);
        for (int i = 0; i < allDependencies.Length; i++) {
            // The key check keeps Dictionary.Add from throwing when a dependency is already loaded
            // for another bundle.
            if (!assetBundleDictonary.ContainsKey(allDependencies[i])) {
                // LoadFromFile returns null for a missing file, and that null is still stored
                // under the name, so later lookups for it get null too.
                assetBundle = AssetBundle.LoadFromFile(AssetBundlePathUrl + allDependencies[i]);
                assetBundleDictonary.Add(allDependencies[i], assetBundle);
            }
        }
        if (andItself && !assetBundleDictonary.ContainsKey(assetBundleName)) {
            assetBundle = AssetBundle.LoadFromFile(AssetBundlePathUrl + assetBundleName);
            assetBundleDictonary.Add(assetBundleName, assetBundle);
        }
    }

    public Object LoadRes(string assetBundleName, string assetName) {
        LoadAssetBundle(assetBundleName);

        // After LoadAssetBundle the key exists, so the indexer does not throw. LoadAsset returns
        // null when the bundle holds no asset of that name, and that null is passed back.
        Object obj = assetBundleDictonary[assetBundleName].LoadAsset(assetName);
        // A GameObject here is a prefab inside the bundle, so a scene instance is returned
        // instead; each call makes a new one that the caller owns.
        if (obj is GameObject) {
            return Instantiate(obj);
        }
        return obj;
    }

    public Object LoadRes(string assetBundleName, string assetName, System.Type type) {
        LoadAssetBundle(assetBundleName);

        Object obj = assetBundleDictonary[assetBundleName].LoadAsset(assetName, type);
        if (obj is GameObject) {
            return Instantiate(obj);
        }
        return obj;
    }

    public T LoadRes<T>(string assetBundleName, string assetName) where T : Object {
        LoadAssetBundle(assetBundleName);

        // This overload filters by T, and Instantiate keeps the type, so the clone comes back as
        // T.
        T obj = assetBundleDictonary[assetBundleName].LoadAsset<T>(assetName);
        if (obj is GameObject) {
            return Instantiate(obj);
        }
        return obj;
    }

    public void LoadResAsync(string assetBundleName, string assetName, System.Action<Object> callBack) {
        StartCoroutine(ReallyLoadResAsync(assetBundleName, assetName, callBack));
    }

    private IEnumerator ReallyLoadResAsync(string assetBundleName, string assetName, System.Action<Object> callBack) {
        // Only the asset read is asynchronous; the bundle and its dependencies are still loaded
        // synchronously before the first yield.
        LoadAssetBundle(assetBundleName);

        AssetBundleRequest assetBundleRequest = assetBundleDictonary[assetBundleName].LoadAssetAsync(assetName);
        // Yielding the request resumes the coroutine once the asset has loaded; callBack then runs
        // once on the main thread.
        yield return assetBundleRequest;
        if (assetBundleRequest.asset is GameObject) {
            callBack(Instantiate(assetBundleRequest.asset));
        } else {
            callBack(assetBundleRequest.asset);
        }
    }

    public void LoadResAsync(string assetBundleName, string assetName, System.Type type, System.Action<Object> callBack) {
        StartCoroutine(ReallyLoadResAsync(assetBundleName, assetName, type, callBack));
    }

    private IEnumerator ReallyLoadResAsync(string assetBundleName, string assetName, System.Type type, System.Action<Object> callBack) {
        LoadAssetBundle(assetBundleName);

        AssetBundleRequest assetBundleRequest = assetBundleDictonary[assetBundleName].LoadAssetAsync(assetName, type);
        yield return assetBundleRequest;
        if (assetBundleRequest.asset is GameObject) {
            callBack(Instantiate(assetBundleRequest.asset));
        } else {
            callBack(assetBundleRequest.asset);
        }
    }

    public void LoadResAsync<T>(string assetBundleName, string assetName, System.Action<T> callBack) where T : Object {
        // Reuses the untyped coroutine and casts its result, so the asset found by name must be a
        // T or the cast throws InvalidCastException.
        StartCoroutine(ReallyLoadResAsync(assetBundleName, assetName, obj => callBack((T)obj)));
    }

    public void UnLoad(string assetBundleName) {
        if (assetBundleDictonary.ContainsKey(assetBundleName)) {
            // Unload(false) frees the bundle but keeps assets and instances already taken from it.
            // Dependencies loaded for it stay in the dictionary.
            assetBundleDictonary[assetBundleName].Unload(false);
            assetBundleDictonary.Remove(assetBundleName);
        }
    }

    public void ClearAssetBundle() {
        // Unloads every bundle in the process, the manifest bundle included, so both fields are
        // reset to force a fresh manifest load on the next request.
        AssetBundle.UnloadAllAssetBundles(false);
        assetBundleDictonary.Clear();
        mainAssetBundle = null;
        assetBundleManifest = null;
    }

    public void LoadScene(string assetBundleName, string sceneName, LoadSceneMode loadSceneMode) {
        // The bundle must be loaded before SceneManager can find a scene stored in it by name.
        LoadAssetBundle(assetBundleName);

        SceneManager.LoadScene(sceneName, loadSceneMode);
    }

    public void LoadSceneAsync(string assetBundleName, string sceneName, System.Action<AssetBundleCreateRequest> assetBundleAction, System.Action<AsyncOperation> sceneManagerAction) {
        StartCoroutine(ReallyLoadSceneAsync(assetBundleName, sceneName, assetBundleAction, sceneManagerAction));
    }

    private IEnumerator ReallyLoadSceneAsync(string assetBundleName, string sceneName, System.Action<AssetBundleCreateRequest> assetBundleAction, System.Action<AsyncOperation> sceneManagerAction) {
        // Loads only the dependencies here; the bundle itself is loaded asynchronously below so
        // its progress can be reported.
        LoadAssetBundle(assetBundleName, false);
        AssetBundleCreateRequest assetBundleCreateRequest = AssetBundle.LoadFromFileAsync(AssetBundlePathUrl + assetBundleName);
        while (!assetBundleCreateRequest.isDone) {
            // Called once per frame while the bundle loads, never with the finished request. If
            // the load completes at once, it is not called at all.
            assetBundleAction?.Invoke(assetBundleCreateRequest);
            yield return null;
        }
        // Tracked like the other loads, so later loads and UnLoad find it.
        if (!assetBundleDictonary.ContainsKey(assetBundleName)) {
            assetBundleDictonary.Add(assetBundleName, assetBundleCreateRequest.assetBundle);
        }

        // Uses single mode by default, so other scenes are unloaded; this object survives through
        // DontDestroyOnLoad, which lets the coroutine keep reporting.
        AsyncOperation asyncOperation = SceneManager.LoadSceneAsync(sceneName);
        while (!asyncOperation.isDone) {
            sceneManagerAction?.Invoke(asyncOperation);
            yield return null;
        }
    }
}
