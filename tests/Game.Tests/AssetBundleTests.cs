/*
 * Tests AssetBundleController against bundle files written as JSON text into a fresh temporary
 * StreamingAssets folder. Controller() resets the Player state and points the data path at a new
 * folder. It writes a manifest bundle named StandaloneWindows, whose dependency map says prefabs
 * and scenes both need data, and three content bundles, then adds the controller to a new
 * GameObject. The first test covers synchronous loads, dependency order, caching, unload and
 * clear. The second starts async loads and runs frames until their callbacks and scene changes
 * have happened.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// Asset bundles: AssetBundleController over bundles in the plain JSON asset format in StreamingAssets.
public class AssetBundleTests
{
    static AssetBundleController Controller()
    {
        Player.Reset();
        // A new GUID-named folder per call keeps one test's bundle files out of another's.
        Application.SetDataPath(Path.Combine(Path.GetTempPath(), "AssetBundleTests" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(Application.streamingAssetsPath);
        Write("StandaloneWindows", "{'AssetBundleManifest': {'type': 'AssetBundleManifest', 'dependencies': {'prefabs': ['data'], 'data': [], 'scenes': ['data']}}}");
        Write("prefabs", "{'Cube': {'type': 'GameObject', 'name': 'Cube', 'children': [{'name': 'Face'}]}, 'Controller': {'type': 'RuntimeAnimatorController'}}");
        Write("data", "{'NetData': {'type': 'NetData', 'serverPort': 9000}}");
        Write("scenes", "{'Museum': {'type': 'Scene', 'objects': [{'name': 'Hall'}]}}");
        return new GameObject("AssetBundleController").AddComponent<AssetBundleController>();
    }

    /// <summary>
    /// Single quotes become double quotes so the JSON can sit in plain C# strings, which means no
    /// bundle text may contain an apostrophe.
    /// </summary>
    static void Write(string bundle, string json) => File.WriteAllText(Path.Combine(Application.streamingAssetsPath, bundle), json.Replace('\'', '"'));
    static void Delete(string bundle) => File.Delete(Path.Combine(Application.streamingAssetsPath, bundle));

    [Fact]
    public void BundlesLoadAfterTheirDependenciesOnceAndGiveAssetsByNameTypeAndGeneric()
    {
        AssetBundleController controller = Controller();
        // Loading from prefabs must load its dependency data first. The result is a live instance
        // in the scene, found as "Cube(Clone)".
        var cube = (GameObject)controller.LoadRes("prefabs", "Cube");
        Assert.Equal("Face", cube.transform.GetChild(0).name);
        Assert.Same(cube, GameObject.Find("Cube(Clone)"));
        // Both files are deleted after the first load, so the later loads pass only if the data
        // bundle and the manifest are kept in memory.
        Delete("data");
        Delete("StandaloneWindows");
        Assert.Equal(9000, controller.LoadRes<NetData>("data", "NetData").serverPort);
        Assert.IsType<RuntimeAnimatorController>(controller.LoadRes("prefabs", "Controller", typeof(RuntimeAnimatorController)));
        // Asking for an asset under a type it does not have gives null rather than throwing.
        Assert.Null(controller.LoadRes("prefabs", "Controller", typeof(GameObject)));
        Assert.Empty(Debug.Lines);

        // Additive mode keeps the current scene, so the cube instance made earlier survives.
        controller.LoadScene("scenes", "Museum", LoadSceneMode.Additive);
        Assert.NotNull(GameObject.Find("Hall"));
        Assert.NotNull(cube);

        // The file is rewritten before UnLoad, so getting "Back" proves UnLoad dropped the cached
        // bundle and the next load read the file again.
        Write("prefabs", "{'Cube': {'type': 'GameObject', 'name': 'Cube', 'children': [{'name': 'Back'}]}}");
        controller.UnLoad("prefabs");
        Assert.Equal("Back", ((GameObject)controller.LoadRes("prefabs", "Cube")).transform.GetChild(0).name);
        controller.ClearAssetBundle();
        // With the manifest and data files already deleted, a load after ClearAssetBundle throws
        // NullReferenceException instead of reloading anything.
        Assert.Throws<NullReferenceException>(() => controller.LoadRes("prefabs", "Cube"));
    }

    [Fact]
    public void AsyncLoadsAndScenesFinishOnLaterFrames()
    {
        AssetBundleController controller = Controller();
        Object byName = null, byType = null;
        NetData generic = null;
        controller.LoadResAsync("prefabs", "Cube", o => byName = o);
        controller.LoadResAsync("prefabs", "Controller", typeof(RuntimeAnimatorController), o => byType = o);
        controller.LoadResAsync<NetData>("data", "NetData", o => generic = o);
        var old = new GameObject("Old");
        int bundleCalls = 0, sceneCalls = 0;
        controller.LoadSceneAsync("scenes", "Museum", r => bundleCalls++, o => sceneCalls++);
        // Checked right after the calls: async callbacks never run before a later frame.
        Assert.Null(byName);
        // Old compares equal to null once destroyed, through UnityEngine.Object's overloaded ==,
        // so this waits for the scene load to replace the current scene.
        Assert.True(Player.RunUntil(() => GameObject.Find("Hall") != null && old == null && generic != null));
        Assert.Equal("Cube(Clone)", byName.name);
        Assert.IsType<RuntimeAnimatorController>(byType);
        Assert.Equal(9000, generic.serverPort);
        // At least one call each, since a callback may be called more than once.
        Assert.True(bundleCalls >= 1 && sceneCalls >= 1);
        Assert.Equal("Museum", SceneManager.GetActiveScene().name);
        // The controller outlives the scene replacement and is still the instance GetInstance
        // returns.
        Assert.Same(controller, AssetBundleController.GetInstance());

        // The scene's bundle is tracked and its dependencies loaded first, so later loads find both.
        controller.ClearAssetBundle();
        // Kept so the wait can see this Hall destroyed and a new one loaded.
        GameObject hall = GameObject.Find("Hall");
        controller.LoadSceneAsync("scenes", "Museum", null, null);
        Assert.True(Player.RunUntil(() => hall == null && GameObject.Find("Hall") != null));
        // Data can only come from memory now, proving the async scene load loaded it as a
        // dependency.
        Delete("data");
        Assert.Equal(9000, controller.LoadRes<NetData>("data", "NetData").serverPort);
        controller.UnLoad("scenes");
        controller.LoadScene("scenes", "Museum", LoadSceneMode.Additive);
        Assert.Empty(Debug.Lines);
    }
}
