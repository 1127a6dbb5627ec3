/*
 * Runs the start scene against a private copy of the update server's content. An HttpListener on a
 * free loopback port serves that copy from a background thread, and a TcpListener takes the game
 * server's place. The constructor rewrites the copied netdata and the DownloadPanel resource so
 * the game reaches these two listeners. It also recreates the game data folder beside the test
 * binaries, holding the server's versionData.json, so by default the versions match. Each test
 * changes the local or server files, drives the scene with Player.RunUntil and Player.Click, and
 * checks screen lines, log lines and files under streamingAssetsPath.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using UnityEngine;
using Xunit;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

// Start-up, update check and asset download, new version hand-off, after the update: the example's
// start scene with its DownloadPanel prefab, against a copy of the update server's content served on 127.0.0.1.
public class UpdateFlowTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary root.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "UpdateFlowTests" + Guid.NewGuid().ToString("N"));
    readonly string server;
    readonly HttpListener listener = new HttpListener();
    /// <summary>
    /// Port 0 lets the system choose a free port.
    /// </summary>
    readonly TcpListener gameServer = new TcpListener(IPAddress.Loopback, 0);
    // UpdateDownload and DownloadPanel look in the program's folder.
    static readonly string GameData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TallaRo_Data");

    public UpdateFlowTests()
    {
        Player.Reset();
        // Walks up from the binaries folder until one holds stubs/UpdateServer, the repository
        // root.
        string repo = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(repo, "stubs", "UpdateServer"))) repo = Path.GetDirectoryName(repo);
        server = Path.Combine(root, "server");
        Copy(Path.Combine(repo, "stubs", "UpdateServer", "content"), server);
        // An HttpListener prefix needs a concrete port. So a TcpListener binds port 0 to learn a
        // free one, then releases it for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
        probe.Stop();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        // A background thread, so a blocked GetContext never keeps the process alive.
        new Thread(Serve) { IsBackground = true }.Start();
        gameServer.Start();
        string netdata = Path.Combine(server, "netdata");
        // Every "9000" in the served netdata becomes the game server's port; the last test checks
        // that the game reads this port.
        File.WriteAllText(netdata, File.ReadAllText(netdata).Replace("9000", ((IPEndPoint)gameServer.LocalEndpoint).Port.ToString()));
        Resources.folder = Path.Combine(root, "Resources");
        Directory.CreateDirectory(Resources.folder);
        // Every "8000" in the DownloadPanel resource becomes the HTTP port, so the panel's
        // requests reach this listener.
        File.WriteAllText(Path.Combine(Resources.folder, "DownloadPanel.json"),
            File.ReadAllText(Path.Combine(repo, "001_part", "example", "Resources", "DownloadPanel.json")).Replace("8000", port));
        Application.SetDataPath(Path.Combine(root, "TallaRo_Data"));
        // GameData is a fixed folder shared by all tests, so leftovers from an earlier run are
        // removed first.
        if (Directory.Exists(GameData)) Directory.Delete(GameData, true);
        Directory.CreateDirectory(GameData);
        File.Copy(Path.Combine(server, "versionData.json"), Path.Combine(GameData, "versionData.json"));
    }

    public void Dispose()
    {
        Player.Reset();
        listener.Close();
        gameServer.Stop();
        Directory.Delete(GameData, true);
        // Files still held open can make this delete throw; that IOException is ignored.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContext throws once Dispose closes the listener, which ends the thread.
            try { context = listener.GetContext(); } catch (Exception) { return; }
            // The URL path maps onto the server folder; a missing file answers 404, as the
            // failed-request test needs.
            string file = Path.Combine(server, context.Request.Url.AbsolutePath.TrimStart('/'));
            if (File.Exists(file))
            {
                byte[] body = File.ReadAllBytes(file);
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    static void Copy(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // The target keeps the file's path relative to the source folder.
            string target = to + file.Substring(from.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }

    static Dictionary<string, string> Read(string path)
    {
        // Reads an asset list: a dictionary from file key to value, plus an UploadDate entry.
        using (var file = File.OpenRead(path)) return (Dictionary<string, string>)new BinaryFormatter().Deserialize(file);
    }

    static string Local(string key) => Path.Combine(Application.streamingAssetsPath, key);

    // The example's start scene.
    static void StartScene() => Program.StartScene();

    // Both files whole and equal (false while one is still being written).
    static bool Same(string a, string b)
    {
        // A file still being written may fail to open; that returns false, so RunUntil keeps
        // polling.
        try { return File.ReadAllBytes(a).SequenceEqual(File.ReadAllBytes(b)); } catch (IOException) { return false; }
    }

    /// <summary>
    /// Waits until an object with this name exists; the name is the failure message.
    /// </summary>
    static void Shown(string name) => Assert.True(Player.RunUntil(() => GameObject.Find(name) != null), name);

    [Fact]
    public void StartUpCreatesEachControllerOnceAndPutsTheDownloadPanelUnderCanvas()
    {
        // A second EntranceOfGame must not create any controller twice.
        StartScene();
        new GameObject("EntranceOfGame").AddComponent<EntranceOfGame>();
        Player.Frame();
        Assert.Single(Object.FindObjectsOfType<GameController>());
        Assert.Single(Object.FindObjectsOfType<AssetBundleController>());
        Assert.Single(Object.FindObjectsOfType<LuaController>());
        Assert.Equal("Canvas", Object.FindObjectsOfType<DownloadPanel>()[0].transform.parent.name);
    }

    [Fact]
    public void FirstStartDownloadsEveryListedAssetOneAtATimeAfterYes()
    {
        Dictionary<string, string> listed = Read(Path.Combine(server, "assetDatas.bin"));
        // Every entry but UploadDate names a file.
        int count = listed.Count - 1;
        StartScene();
        Shown("ComfirmLine");
        // The confirm prompt already shows the first of the count.
        Assert.Contains("CurrentText: 1 / " + count, Player.Screen);
        Player.Click("Yes");
        // Waits until the update check is done and the local asset list equals the server's byte
        // for byte.
        Assert.True(Player.RunUntil(() => GameController.GetInstance().checkedForUpdate && Same(Path.Combine(server, "assetDatas.bin"), Local("assetDatas.bin"))));
        Assert.Contains(Player.Screen, line => line.StartsWith("DownloadProgressText: LOADING ") && line.EndsWith("%"));
        // One at a time: the counter steps 1 / N, 2 / N, ... N / N and never goes back.
        Assert.Equal(Enumerable.Range(1, count).Select(k => "CurrentText: " + k + " / " + count), Player.Screen.Where(line => line.StartsWith("CurrentText: ")));
        foreach (string key in listed.Keys.Where(k => k != "UploadDate"))
            Assert.Equal(File.ReadAllBytes(Path.Combine(server, key)), File.ReadAllBytes(Local(key)));
    }

    [Fact]
    public void AnotherUploadDateDownloadsChangedAndNewFilesAndDeletesGoneOnes()
    {
        // The local copy starts equal to the server's, then: UploadDate differs, netdata's value
        // and file change, animator is dropped, an extra "gone" is listed and present, and
        // Main.lua changes while its listed value stays. Expected: "gone" is deleted before the
        // prompt, netdata and animator are downloaded again, and Main.lua is left alone.
        Copy(server, Application.streamingAssetsPath);
        Dictionary<string, string> local = Read(Local("assetDatas.bin"));
        local["UploadDate"] = "earlier";
        local["netdata"] = "changed";
        local.Remove("animator");
        File.Delete(Local("animator"));
        local["gone"] = "x";
        File.WriteAllText(Local("gone"), "");
        File.WriteAllText(Local("netdata"), "");
        File.WriteAllText(Local("Lua/Main.lua"), "function Begin() end");
        using (var file = File.Create(Local("assetDatas.bin"))) new BinaryFormatter().Serialize(file, local);
        StartScene();
        Shown("ComfirmLine");
        Assert.False(File.Exists(Local("gone")));
        Player.Click("Yes");
        Assert.True(Player.RunUntil(() => GameController.GetInstance().checkedForUpdate));
        Assert.Equal(File.ReadAllText(Path.Combine(server, "netdata")), File.ReadAllText(Local("netdata")));
        Assert.True(File.Exists(Local("animator")));
        // UploadDate is only a list entry and never becomes a file.
        Assert.False(File.Exists(Local("UploadDate")));
        Assert.Equal("function Begin() end", File.ReadAllText(Local("Lua/Main.lua")));
    }

    [Fact]
    public void WithoutLocalAssetDatasStreamingAssetsIsEmptiedAndEverythingDownloads()
    {
        // A file in streamingAssetsPath with no local asset list must be deleted before the
        // prompt.
        Directory.CreateDirectory(Application.streamingAssetsPath);
        File.WriteAllText(Local("stale"), "");
        StartScene();
        Shown("ComfirmLine");
        Assert.False(File.Exists(Local("stale")));
        Player.Click("Yes");
        Assert.True(Player.RunUntil(() => GameController.GetInstance().checkedForUpdate));
        Assert.True(File.Exists(Local("Lua/CodeCollections.lua")) && File.Exists(Local("StandaloneWindows")));
        Assert.False(File.Exists(Local("UploadDate")));
    }

    [Theory]
    [InlineData("versionData.json", false)]
    [InlineData("assetDatas.bin", false)]
    [InlineData("assetDatas.bin", true)]
    public void AFailedRequestIsLoggedAndNothingIsParsed(string missing, bool local)
    {
        // Cases: the server lacks versionData.json; the server lacks assetDatas.bin and there is
        // no local copy; the server lacks it while a local copy exists.
        if (local) Copy(server, Application.streamingAssetsPath);
        File.Delete(Path.Combine(server, missing));
        StartScene();
        // The 404 is logged as a warning, and no exception follows from parsing an empty answer.
        Assert.True(Player.RunUntil(() => Debug.Lines.Contains("Warning: HTTP/1.1 404 Not Found")));
        Assert.DoesNotContain(Debug.Lines, l => l.StartsWith("Exception"));
    }

    [Fact]
    public void AnotherVersionHandsOverToTheDownloaderAndQuits()
    {
        // Local version 0.9.0 differs from the server's, which leads to the version prompt. The
        // downloader is a shell script that creates "started" beside itself, and chmod makes it
        // runnable.
        File.WriteAllText(Path.Combine(GameData, "versionData.json"), "[{\"date\": \"2026-01-01\", \"versionNumber\": \"0.9.0\"}]");
        string downloader = Path.Combine(GameData, "VersionManager", "version_downloader_win.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(downloader));
        File.WriteAllText(downloader, "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n");
        Process.Start("chmod", "+x " + downloader).WaitForExit();
        StartScene();
        Shown("ComfirmLineForVersion");
        Player.Click("Yes");
        Assert.True(Player.QuitRequested);
        // The downloader runs as a separate process, so its file is polled for up to five seconds.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(GameData, "VersionManager", "started")), 5000));
    }

    [Fact]
    public void WithoutALocalVersionAMissingDownloaderShowsTheFailPanelAndNoQuits()
    {
        // With no local versionData.json the version prompt still appears. With no downloader in
        // place, Yes shows the DownloaderFail panel and quits only after Quit is clicked.
        File.Delete(Path.Combine(GameData, "versionData.json"));
        StartScene();
        Shown("ComfirmLineForVersion");
        Player.Click("Yes");
        Assert.NotNull(GameObject.Find("DownloaderFail"));
        Assert.False(Player.QuitRequested);
        Player.Click("Quit");
        Assert.True(Player.QuitRequested);
    }

    [Fact]
    public void AfterTheUpdateLuaRunsTheCodeTablesFillAndTheGameConnects()
    {
        // A full copy of the server's files means no download is needed, so the game goes straight
        // to Lua and the socket connection.
        Copy(server, Application.streamingAssetsPath);
        StartScene();
        Assert.True(Player.RunUntil(() => Debug.Lines.Contains("Lua begins") && Debug.Lines.Contains("Socket Connect Successed.")));
        GameController game = GameController.GetInstance();
        Assert.True(game.checkedForUpdate);
        Assert.Equal(((IPEndPoint)gameServer.LocalEndpoint).Port, game.netData.serverPort);
        // The code tables are filled from the copied content; for example, OpCode_Ping is 1.
        Assert.Equal(1, game.operationCodeDict["OpCode_Ping"]);
        Assert.Equal(3, game.parameterCodeDict["SyncAnimationData"]);
        Assert.Equal(4, game.eventCodeDict["EventCode_OnDisconnect"]);
        Assert.Equal(0, game.returnCodeDict["Success"]);
        Assert.NotNull(NetController.GetInstance());
        Assert.Null(GameObject.Find("ComfirmLine"));
    }
}
