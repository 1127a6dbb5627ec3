// OSS download, OSS upload, avatars, on the OSS folder store and the UniVRM stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Aliyun.OSS;
using SharpGLTF.Transforms;
using UnityEngine;
using UnityEngine.UI;
using UniVRM10;
using Xunit;
using Forms = System.Windows.Forms;
using N = System.Numerics;
using Object = UnityEngine.Object;

/// <summary>
/// These tests cover OSS downloads through DownloadController and OssClientTask, downloads over
/// HTTP, OssUploader and VRM loading. All of them work against local folders and an HttpListener.
/// </summary>
public class OssVrmTests
{
    /// <summary>
    /// The bucket is a folder directly under the endpoint folder made by Store.
    /// </summary>
    const string B = "example-bucket";

    static string P(params string[] parts) => Path.Combine(parts);
    static string Temp() => Directory.CreateDirectory(P(Path.GetTempPath(), "h6_" + Guid.NewGuid().ToString("N"))).FullName;

    // An OSS endpoint folder holding the bucket DownloadController reads.
    static string Store(params string[] keys)
    {
        // Each object's body is its key followed by " body", so "a.txt" gives "a.txt body", 10
        // bytes, which is the progress total checked later.
        string endPoint = Temp();
        Directory.CreateDirectory(P(endPoint, B));
        foreach (string key in keys) File.WriteAllText(P(endPoint, B, key), key + " body");
        return endPoint;
    }

    // A small avatar: Hips at (1, 2, 3) with a Head child, scaled 2 and turned about Y.
    static byte[] Glb()
    {
        var model = SharpGLTF.Schema2.ModelRoot.CreateModel();
        var hips = model.UseScene("Avatar").CreateNode("Hips");
        // Hips sits at (1, 2, 3), and Head has scale 2 and a 0.5 radian turn about Y. The asserts
        // expect these to appear in Unity with X and the rotation's Y component negated.
        hips.LocalTransform = new AffineTransform(null, null, new N.Vector3(1, 2, 3));
        hips.CreateNode("Head").LocalTransform = new AffineTransform(new N.Vector3(2, 2, 2), N.Quaternion.CreateFromAxisAngle(N.Vector3.UnitY, 0.5f), null);
        return model.WriteGLB().ToArray();
    }

    static HttpListener Serve(Dictionary<string, byte[]> files, out string url)
    {
        // Port 0 lets the system pick a free port. The port is read and then freed for the
        // HttpListener prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        var http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        // Ends when the listener is closed (a loop that kept running would crash Mono's domain unload).
        new Thread(() =>
        {
            // The loop ends when Next returns null after the listener closes. The path without its
            // leading slash is the key, any other path gets 404, and each response is closed.
            for (HttpListenerContext c; (c = Next(http)) != null; c.Response.Close())
                if (files.TryGetValue(c.Request.Url.AbsolutePath.Substring(1), out byte[] body)) c.Response.OutputStream.Write(body, 0, body.Length);
                else c.Response.StatusCode = 404;
        }) { IsBackground = true }.Start();
        return http;
    }

    static HttpListenerContext Next(HttpListener http)
    {
        // GetContext throws once the listener is stopped. Any exception here ends the serving
        // thread.
        try { return http.GetContext(); } catch (Exception) { return null; }
    }

    /// <summary>
    /// Copies the log lines while holding their lock, so callers get a snapshot that does not
    /// change while they check it.
    /// </summary>
    static string[] Logged() { lock (UnityEngine.Debug.Lines) return UnityEngine.Debug.Lines.ToArray(); }

    [Fact]
    public async Task OssQueueSavesEachObjectReportsEachEndAndEndsOnce()
    {
        Player.Reset();
        string dir = Temp();
        var game = new GameObject("GameController").AddComponent<GameController>();
        game.netData = ScriptableObject.CreateInstance<NetData>();
        game.netData.endPoint = Store("a.txt", "b.txt");
        var dc = new GameObject("DownloadController").AddComponent<DownloadController>();
        // Three objects are queued. The end callback gets n as 1, 2 and 3 in queue order, and n -
        // 1 indexes ossClientTaskList.
        foreach (string key in new[] { "a.txt", "missing.txt", "b.txt" }) dc.RegisterTask(key, P(dir, key), 1);
        var ended = new List<(bool, int)>();
        var tasks = new List<OssClientTask>();
        long transferred = 0, total = 0, ends = 0;
        var done = new ManualResetEventSlim();
        // Only the last progress report is kept. That comes from b.txt, 10 of 10 bytes.
        EventHandler<StreamTransferProgressArgs> progress = (s, e) => (transferred, total) = (e.TransferredBytes, e.TotalBytes);
        dc.AddOrRemoveEndAction(() => { ends++; done.Set(); });
        // As the update download does: free the slot, start the next queued object. DownloadController is not
        // thread-safe, so the calls from the task threads and this one take turns.
        dc.AddOrRemoveOnceEndActionWithOss((o, n) =>
        {
            lock (ended)
            {
                ended.Add((o != null, n));
                tasks.Add(dc.ossClientTaskList[n - 1]);
                dc.connectionCount--;
                dc.ExecuteRequest(dc.actionBySendingWithOss, dc.actionByOnceEndWithOss, true, progress);
            }
        });
        // The lock makes callbacks that finish while this call is still running wait until it
        // returns.
        lock (ended) dc.ExecuteRequest(dc.actionBySendingWithOss, dc.actionByOnceEndWithOss, true, progress);

        Assert.True(done.Wait(5000));
        // The missing object reports a null request and is logged. The queue still goes on to
        // b.txt, and that task's result is null.
        Assert.Equal(new[] { (true, 1), (false, 2), (true, 3) }, ended);
        Assert.Equal("a.txt body", File.ReadAllText(P(dir, "a.txt")));
        Assert.False(File.Exists(P(dir, "missing.txt")));
        Assert.Contains(Logged(), l => l.Contains("Download failed") && l.Contains("missing.txt"));
        Assert.Equal((10L, 10L), (transferred, total));
        Assert.Equal("b.txt body", Encoding.UTF8.GetString(await tasks[2]));
        Assert.Null(await tasks[1]);
        // Running the queue again once it is empty does not fire the end action a second time.
        dc.ExecuteRequest(dc.actionBySendingWithOss, dc.actionByOnceEndWithOss, true, progress);
        Assert.Equal(1L, ends);
    }

    [Fact]
    public async Task AwaitingCoroutineTasksGivesTheirSavedBytes()
    {
        Player.Reset();
        string dir = Temp();
        var host = new GameObject("Host").AddComponent<DownloadController>();
        int ossEnded = 0;
        // The last callback receives the number 7 given to this task.
        var oss = new OssClientTask(Store("c.txt"), "id", "secret", B, "c.txt", null, P(dir, "c.txt"), 7, true, null, (o, n) => ossEnded = n);
        using (Serve(new Dictionary<string, byte[]> { ["d.bin"] = new byte[] { 1, 2, 3 } }, out string url))
        {
            var web = new UnityWebRequestTask(url + "d.bin", P(dir, "d.bin"), 8, true, null, null);
            // Both tasks run as coroutines on the host and move forward only while Player.RunUntil
            // pumps frames.
            host.StartCoroutine(oss.Start());
            host.StartCoroutine(web.Start());
            Assert.True(Player.RunUntil(() => web.GetAwaiter().IsCompleted && oss.GetAwaiter().IsCompleted, 5));
            Assert.Equal(new byte[] { 1, 2, 3 }, await web);
        }
        Assert.Equal("c.txt body", Encoding.UTF8.GetString(await oss));
        Assert.Equal(7, ossEnded);
    }

    [Fact]
    public void StartInTaskSavesTheBodyOnThePlayersThread()
    {
        Player.Reset();
        // This thread becomes the player's thread. The end callback is expected to run here even
        // though StartInTask is used.
        Player.EnterMainThread();
        string dir = Temp();
        int thread = 0;
        using (Serve(new Dictionary<string, byte[]> { ["d.bin"] = new byte[] { 1, 2, 3 } }, out string url))
        {
            var web = new UnityWebRequestTask(url + "d.bin", P(dir, "d.bin"), 8, true, null, (w, n) => thread = Thread.CurrentThread.ManagedThreadId);
            web.StartInTask();
            Assert.True(Player.RunUntil(() => web.GetAwaiter().IsCompleted, 5));
            Assert.Equal(new byte[] { 1, 2, 3 }, web.GetAwaiter().GetResult());
        }
        Assert.Equal(Thread.CurrentThread.ManagedThreadId, thread);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(P(dir, "d.bin")));
    }

    [Fact]
    public async Task OssUploaderStoresTextFilesAndStreams()
    {
        Player.Reset();
        string endPoint = Store(), src = P(Temp(), "f.bin");
        // The 20000 bytes repeat 0 to 255.
        byte[] data = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(src, data);
        OssUploader.Init(endPoint, "id", "secret");
        var errors = new List<Exception>();
        long transferred = 0, total = 0, calls = 0;
        Action callBack = () => Interlocked.Increment(ref calls);
        // Position 2 skips "xx", so only "stream" is stored, and the test expects the stream to
        // still be readable afterwards.
        var stream = new MemoryStream(Encoding.UTF8.GetBytes("xxstream")) { Position = 2 };

        // There are six uploads, each expected to call callBack once, and only f2 reports
        // progress.
        OssUploader.TextUploadByOSS(B, "t.txt", "héllo", callBack, errors.Add, errors.Add);
        OssUploader.ObjectUploadByOSS(B, "f1.bin", src, callBack, errors.Add, errors.Add);
        OssUploader.ObjectUploadByOSS(B, "f2.bin", src, callBack, errors.Add, errors.Add, (s, e) => (transferred, total) = (e.TransferredBytes, e.TotalBytes));
        OssUploader.ObjectUploadFromStreamByOSS(B, "s.txt", stream, callBack, errors.Add, errors.Add);
        await OssUploader.TaskForUploadByOSS(B, "f3.bin", src, callBack, errors.Add, errors.Add);
        await OssUploader.TaskForUploadByOSS(B, "f4.bin", src, callBack, errors.Add, errors.Add, (s, e) => { });

        string bucket = P(endPoint, B);
        Assert.Empty(errors);
        Assert.Equal(6L, calls);
        Assert.Equal(Encoding.UTF8.GetBytes("héllo"), File.ReadAllBytes(P(bucket, "t.txt")));
        foreach (string key in new[] { "f1.bin", "f2.bin", "f3.bin", "f4.bin" }) Assert.Equal(data, File.ReadAllBytes(P(bucket, key)));
        Assert.Equal((20000L, 20000L), (transferred, total));
        Assert.Equal("stream", File.ReadAllText(P(bucket, "s.txt")));
        Assert.True(stream.CanRead);
    }

    [Fact]
    public void OssUploaderSendsEachErrorToItsCallback()
    {
        Player.Reset();
        OssUploader.Init(Store(), "id", "secret");
        var got = new List<string>();
        // An unknown bucket goes to the OSS error callback and a missing source file to the other
        // one. Each failure is followed by the end callback, in the order asserted below.
        OssUploader.TextUploadByOSS("no-bucket", "t.txt", "x", () => got.Add("end"), e => got.Add("oss"), e => got.Add("other"));
        OssUploader.ObjectUploadByOSS(B, "f.bin", P(Temp(), "none.bin"), () => got.Add("end"), e => got.Add("oss"), e => got.Add(e.GetType().Name), (s, e) => { });
        Assert.Equal(new[] { "oss", "end", "FileNotFoundException", "end" }, got);
    }

    [Fact]
    public void DownloadedVrmBecomesAnAvatarForEachPathsSubscribers()
    {
        Player.Reset();
        using (Serve(new Dictionary<string, byte[]> { ["a.vrm"] = Glb(), ["bad.vrm"] = Encoding.UTF8.GetBytes("not a model") }, out string url))
        {
            var dc = new GameObject("DownloadController").AddComponent<DownloadController>();
            List<(GameObject, int)> all = new List<(GameObject, int)>(), alone = new List<(GameObject, int)>();
            // removed is added and then removed, so only the next callback records avatars on this
            // path.
            Action<GameObject, int> removed = (g, n) => all.Add((null, n));
            dc.AddOrRemoveAvatarDownloadCallbackFunc(removed, true);
            dc.AddOrRemoveAvatarDownloadCallbackFunc((g, n) => all.Add((g, n)), true);
            dc.AddOrRemoveAvatarDownloadCallbackFunc(removed, false);
            dc.AddOrRemoveAvatarDownloadCallbackFunc1((g, n) => alone.Add((g, n)), true);

            // There are two end handlers, one for all players' avatars and one for the single
            // player's, and each is run once.
            var paths = new Action<UnityEngine.Networking.UnityWebRequest, int>[] { dc.ActionByOnceEndDownloadForAllPlayersAvatar, dc.ActionByOnceEndDownloadForAlonePlayerAvatar };
            for (int i = 0; i < 2; i++)
            {
                // On both paths a model that fails to parse is logged, and the next one still loads.
                dc.RegisterTask(url + "bad.vrm", "", 4);
                dc.RegisterTask(url + "a.vrm", "", 4);
                dc.ExecuteRequest(null, paths[i], false);
                Assert.True(Player.RunUntil(() => all.Count + alone.Count == i + 1 && Logged().Count(l => l.Contains("SchemaException")) == i + 1, 5));
            }

            (GameObject avatar, int task) = all.Single();
            // The all-players path reports 2, and the single-player path the registered 4.
            Assert.Equal((2, 4), (task, alone.Single().Item2));
            Assert.True(avatar.GetComponent<Animator>() && avatar.GetComponent<Vrm10Instance>());
            Assert.Equal(new UnityEngine.Vector3(-1, 2, 3), avatar.transform.Find("Hips").localPosition);
            Transform head = avatar.transform.Find("Hips/Head");
            Assert.Equal(new UnityEngine.Vector3(2, 2, 2), head.localScale);
            // Turning 0.5 radians about Y gives a quaternion Y of sin(0.25), about 0.247, expected
            // here with its sign flipped.
            Assert.Equal(-Math.Sin(0.25), head.localRotation.y, 5);
        }
    }

    // Plays the user at the Windows Forms file dialog: types the path and presses Open, or presses Cancel.
    static Task Answer(string path) => Task.Run(() =>
    {
        // Polls every 50 ms for up to 10 seconds until a visible form appears. Errors, such as a
        // form closing mid-call, lead to another try.
        for (var clock = System.Diagnostics.Stopwatch.StartNew(); clock.ElapsedMilliseconds < 10000; Thread.Sleep(50))
            try
            {
                Forms.Form dialog = Forms.Application.OpenForms.Cast<Forms.Form>().First(f => f.Visible);
                dialog.Invoke((Action)(() =>
                {
                    // The editable combo box is the file name field. The chosen button is Open
                    // when a path is given and Cancel otherwise.
                    if (path != null) dialog.Controls.OfType<Forms.ComboBox>().First(c => c.DropDownStyle == Forms.ComboBoxStyle.DropDown).Text = path;
                    dialog.Controls.OfType<Forms.Button>().First(b => b.Text == (path == null ? "Cancel" : "Open")).PerformClick();
                }));
                return;
            }
            catch (Exception) { }
        throw new TimeoutException("no file dialog");
    });

    /// <summary>
    /// Writes a non-public instance field. A wrong name makes GetField return null, and the call
    /// then fails.
    /// </summary>
    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);

    [Fact]
    public void FileManagerAndLoadVrmFromByteTestLoadThePickedVrm()
    {
        Player.Reset();
        Application.SetDataPath(Temp());
        // The avatar object is named after the file, as the "Bob" checks expect.
        string vrm = P(Application.dataPath, "Bob.vrm"), assets = Application.streamingAssetsPath;
        File.WriteAllBytes(vrm, Glb());
        Directory.CreateDirectory(assets);
        File.WriteAllText(P(assets, "StandaloneWindows"), "{'AssetBundleManifest': {'type': 'AssetBundleManifest'}}");
        File.WriteAllText(P(assets, "animator"), "{'AvatarShowController': {'type': 'RuntimeAnimatorController'}}");
        new GameObject("AssetBundleController").AddComponent<AssetBundleController>();
        Camera camera = new GameObject("SelectAvatarShowCamera").AddComponent<Camera>();
        RawImage image = new GameObject("SelectAvatarShowImg").AddComponent<RawImage>();
        var test = new GameObject("LoadVrmFromByteTest").AddComponent<LoadVrmFromByteTest>();
        Set(test, "selectAvatarShowImg", image);
        Set(test, "selectVrmFileBtn", new GameObject("SelectVrmFileBtn").AddComponent<Button>());
        string seen = null;
        FileManager.AddOrRemoveOpenVrmFileCallback(() => seen = FileManager.vrmObj.name);
        FileManager.OpenExistVrmFileWithPath(vrm);
        FileManager.AddOrRemoveOpenVrmFileCallback(null, false);
        Assert.Equal("Bob", seen);
        // Once the loaded model is destroyed, a frame later the preview image is expected to be
        // hidden.
        Object.Destroy(FileManager.vrmObj);
        Player.Frame();
        Assert.False(image.gameObject.activeSelf);

        // The answering task is started before the click, so it is already polling when the dialog
        // appears.
        Task cancel = Answer(null);
        Assert.True(Player.Click("SelectVrmFileBtn"));
        Assert.True(cancel.Wait(10000));
        // After Cancel, neither the preview nor a "Bob" object appears within 500 ms.
        Assert.False(SpinWait.SpinUntil(() => image.gameObject.activeSelf || GameObject.Find("Bob") != null, 500));

        Task pick = Answer(vrm);
        Assert.True(Player.Click("SelectVrmFileBtn"));
        Assert.True(pick.Wait(10000));
        Assert.True(SpinWait.SpinUntil(() => image.gameObject.activeSelf, 10000));
        Assert.Equal("AvatarShowController", GameObject.Find("Bob").GetComponent<Animator>().runtimeAnimatorController.name);
        var texture = Assert.IsType<RenderTexture>(image.texture);
        // A 416 by 500 render texture is expected as both the image's texture and the camera's
        // target.
        Assert.Equal((416, 500), (texture.width, texture.height));
        Assert.Same(texture, camera.targetTexture);
    }
}
