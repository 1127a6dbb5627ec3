/*
 * Runs the built downloader end to end in a temporary game folder. The test compiles a tiny
 * executable that writes started.txt beside itself, copies the downloader and its JSON library
 * into TallaRo_Data/VersionManager, and rewrites the downloader's config to a free loopback port.
 * A background thread serves an in-memory zip over HttpListener while the downloader runs under
 * mono with the game root as working directory. The checks cover the extracted files, the started
 * mark and the removed zip. The finally block closes the listener, which ends the serving thread,
 * and deletes the whole temporary tree.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

public class DownloaderTests
{
    // The built downloader, run as a user runs it in a game folder, fetches LastVersion.zip from a
    // server on 127.0.0.1, extracts it by compression.json into TallaRo_Data, starts TallaRo.exe and deletes the zip.
    [Fact]
    public void DownloaderUpdatesGameFolderAndStartsGame()
    {
        UnityEngine.Player.Reset();
        // Root sits one level below a GUID folder, so deleting that parent in finally also removes
        // anything written beside root.
        string root = Path.Combine(Path.GetTempPath(), "downloader-" + Guid.NewGuid().ToString("N"), "root");
        string data = Path.Combine(root, "TallaRo_Data");
        string manager = Path.Combine(data, "VersionManager");
        Directory.CreateDirectory(manager);

        // TallaRo.exe stand-in: leaves a mark beside itself when started.
        var results = new CSharpCodeProvider().CompileAssemblyFromSource(
            new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(root, "TallaRo.exe") },
            "class Mark { static void Main() { System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"started.txt\", \"started\"); } }");
        Assert.False(results.Errors.HasErrors);

        // Port 0 lets the OS pick an unused port.
        int port = FreePort();
        foreach (string file in new[] { "version_downloader_win.exe", "Newtonsoft.Json.dll" })
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(manager, file));
        string config = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version_downloader_win.exe.config"));
        File.WriteAllText(Path.Combine(manager, "version_downloader_win.exe.config"), config.Replace("127.0.0.1:8000", "127.0.0.1:" + port));

        byte[] zip = MakeZip(
            ("LastVersion/compression.json", "{\"Game.dll\": \"\\\\Managed\\\\Game.dll\", \"level0\": \"\\\\level0\", \"evil.txt\": \"\\\\..\\\\evil.txt\"}"),
            ("LastVersion/Game.dll", "new code"),
            ("LastVersion/level0", "new level"),
            ("LastVersion/evil.txt", "outside"));

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        // A background thread cannot hold the test process open.
        new Thread(() => Serve(listener, zip)) { IsBackground = true }.Start();
        try
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(manager, "version_downloader_win.exe") + "\"")
                { UseShellExecute = false, WorkingDirectory = root };
            // MONO_IOMAP=all has Mono map the Windows-style backslash paths the downloader builds
            // onto this filesystem.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var downloader = Process.Start(start))
            {
                // 30000 ms is the time limit before the test fails.
                Assert.True(downloader.WaitForExit(30000), "downloader did not finish");
            }
            string mark = Path.Combine(root, "started.txt");
            // The game is started by the downloader and may write its mark after the downloader
            // exits, so the test polls up to 100 × 100 ms, 10 seconds.
            for (int i = 0; i < 100 && !File.Exists(mark); i++)
                Thread.Sleep(100);

            Assert.Equal("new code", File.ReadAllText(Path.Combine(data, "Managed", "Game.dll")));
            Assert.Equal("new level", File.ReadAllText(Path.Combine(data, "level0")));
            // The entry mapped through "\..\" would land in root, and it must not be written.
            Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
            Assert.True(File.Exists(mark), "TallaRo.exe was not started");
            // The zip must be gone from both the manager folder and the working directory.
            Assert.False(File.Exists(Path.Combine(manager, "LastVersion.zip")));
            Assert.False(File.Exists(Path.Combine(root, "LastVersion.zip")));
        }
        finally
        {
            listener.Close();
            Directory.Delete(Path.GetDirectoryName(root), true);
        }
    }

    /// <summary>
    /// Only the exact zip path gets 200 and the bytes. Any other request gets 404 with an empty
    /// body. GetContext throws once the listener is closed, and the catch ends the thread.
    /// </summary>
    static void Serve(HttpListener listener, byte[] zip)
    {
        try
        {
            while (true)
            {
                var context = listener.GetContext();
                bool found = context.Request.Url.AbsolutePath == "/Version-Windows/LastVersion.zip";
                context.Response.StatusCode = found ? 200 : 404;
                // The length is set before the body is written, so the response is sent with a
                // fixed length.
                context.Response.ContentLength64 = found ? zip.Length : 0;
                if (found)
                    context.Response.OutputStream.Write(zip, 0, zip.Length);
                context.Response.Close();
            }
        }
        catch (Exception)
        {
            // listener closed
        }
    }

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static byte[] MakeZip(params (string name, string text)[] entries)
    {
        using (var memory = new MemoryStream())
        {
            // leaveOpen is true so disposing the archive writes its central directory without
            // closing memory. ToArray after that disposal yields a complete zip.
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
            {
                foreach (var (name, text) in entries)
                {
                    // A UTF8Encoding without a byte order mark keeps the extracted files
                    // byte-equal to the asserted text.
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false)))
                        writer.Write(text);
                }
            }
            return memory.ToArray();
        }
    }
}
