using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using UnityEngine;
using Xunit;
using Color = UnityEngine.Color;
using Root = FileManager.MySaveAndReadPath;

public class FileManagerTests
{
    // The test runner may load a shadow copy of the game's library; Mono looks for the native
    // stand-ins (libuser32.so, libComdlg32.so) beside that copy.
    static string NewDataPath()
    {
        string root = Path.Combine(Path.GetTempPath(), "fm-" + Guid.NewGuid().ToString("N"));
        UnityEngine.Application.SetDataPath(root);
        Directory.CreateDirectory(UnityEngine.Application.streamingAssetsPath);
        return root;
    }

    // 4x2: left half red, right half blue, top-left pixel green.
    static byte[] Png()
    {
        using (var bitmap = new System.Drawing.Bitmap(4, 2))
        using (var stream = new MemoryStream())
        {
            for (int x = 0; x < 4; x++) for (int y = 0; y < 2; y++) bitmap.SetPixel(x, y, x < 2 ? System.Drawing.Color.Red : System.Drawing.Color.Blue);
            bitmap.SetPixel(0, 0, System.Drawing.Color.Lime);
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return stream.ToArray();
        }
    }

    // ".fun" files in the three roots, pictures to sprites and textures and back, conversions.
    [Fact]
    public void FilesAndImagesRoundTrip()
    {
        UnityEngine.Player.Reset();
        string root = NewDataPath();
        foreach (Root where in Enum.GetValues(typeof(Root)))
        {
            FileManager.SaveGenericityToBinaryFile(new List<int> { 1, 2, (int)where }, "list", where);
            Assert.Equal(new[] { 1, 2, (int)where }, FileManager.LoadFromBinaryFileToGenericity<List<int>>("list", where));
            FileManager.SaveStringToBinaryFile("words " + where, "text", where);
            Assert.Equal("words " + where, FileManager.LoadFromBinaryFileToString("text", where));
        }
        Assert.True(File.Exists(Path.Combine(root, "Persistent", "list.fun")));
        Assert.Null(FileManager.LoadFromBinaryFileToGenericity<List<int>>("missing", Root.dataPath));
        Assert.Null(FileManager.LoadFromBinaryFileToString("missing", Root.streamingAssetsPath));

        string file = Path.Combine(root, "pic.png");
        File.WriteAllBytes(file, Png());
        Assert.Equal(Png(), FileManager.GetBytesFromFile(file));
        var image = new GameObject("Image").AddComponent<UnityEngine.UI.Image>();
        FileManager.ReadImage(image, "/pic.png", Root.dataPath);
        Assert.Equal(new Rect(0, 0, 4, 2), image.sprite.rect);
        Texture2D texture = FileManager.ReturnTexture2DFromPath(file);
        Color[] pixels = texture.GetPixels();                                                   // bottom row first
        Assert.Equal((4, 2), (texture.width, texture.height));
        Assert.Equal(new[] { Color.red, Color.red, Color.blue, Color.blue, Color.green }, pixels.Take(5));
        Assert.Equal(pixels, image.sprite.texture.GetPixels());
        Assert.Null(FileManager.ReturnTexture2DFromPath(""));
        Assert.Null(FileManager.ReturnSpriteFromPath(null));
        Assert.Equal(pixels, FileManager.ReturnSpriteFromPath(file).texture.GetPixels());
        Assert.Equal(pixels, FileManager.ReturnTexture2DFromByte(FileManager.ReturnByteFromSprite(image.sprite)).GetPixels());
        Assert.Equal(pixels, FileManager.ReturnSpriteFromByte(FileManager.Texture2DToStream(texture).ToArray()).texture.GetPixels());
        Assert.Equal(pixels, FileManager.ConvertToRGB(texture, TextureFormat.RGB24).GetPixels());

        Texture2D big = FileManager.ResizeTexture2D(texture, 8, 4, 24);
        Color[] scaled = big.GetPixels();
        Assert.Equal((8, 4), (big.width, big.height));
        Assert.Equal(new[] { Color.red, Color.red, Color.red }, scaled.Take(3));
        Assert.Equal(Color.blue, scaled[7]);
        var render = new RenderTexture(8, 4, 0);
        Graphics.Blit(texture, render);
        Assert.Equal(scaled, FileManager.RenderTextureToTexture2D(render, false, false).GetPixels());
        Assert.Null(RenderTexture.active);
        Assert.Throws<InvalidOperationException>(() => FileManager.RenderTextureToTexture2D(render, false, true).GetPixels());
    }

    // Answers this thread's dialogs: the file name and Open (or Cancel), then OK on the message box (its text kept in shown).
    static System.Windows.Forms.Timer Answer(string path, List<string> shown)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
            {
                var controls = form.Controls.Cast<Control>().ToList();
                if (form.GetType().Name == "MessageBoxForm") // Mono's message box keeps its text in this field
                    shown.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form));
                var name = controls.OfType<System.Windows.Forms.ComboBox>().FirstOrDefault(c => c.Text == "");
                if (name != null && path != null) name.Text = path;
                controls.OfType<System.Windows.Forms.Button>().FirstOrDefault(b => b.Text == (path == null ? "Cancel" : "Open") || b.Text == "OK")?.PerformClick();
            }
        };
        timer.Start();
        return timer;
    }

    // OpenExistFile shows the open dialog, then the chosen path, and gives the file's bytes (its
    // closer thread calling the native stand-in meanwhile); Cancel gives null.
    [Fact]
    public void OpenExistFileReadsTheChosenFile()
    {
        UnityEngine.Player.Reset();
        string file = Path.Combine(NewDataPath(), "chosen.bin");
        File.WriteAllBytes(file, new byte[] { 7, 8, 9 });
        FileManager.FindAndCloseWindow();                                                      // finds no window
        var shown = new List<string>();
        using (Answer(file, shown))
            Assert.Equal(new byte[] { 7, 8, 9 }, FileManager.OpenExistFile(out string path, "All|*.*"));
        Assert.Equal(file, Assert.Single(shown));
        using (Answer(null, shown))
            Assert.Null(FileManager.OpenExistFile(out string none, "All|*.*"));
    }

    static int Threads() => System.Diagnostics.Process.GetCurrentProcess().Threads.Count;

    // A locked chosen file makes OpenExistFile's read throw; a filter the dialog refuses makes the async
    // open's dialog throw, which gives "". Either way the closer thread stops: the thread count comes back.
    [Fact]
    public void FailuresStopTheCloserThread()
    {
        UnityEngine.Player.Reset();
        string file = Path.Combine(NewDataPath(), "locked.bin");
        File.WriteAllBytes(file, new byte[] { 1 });
        int before = Threads();
        using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        using (Answer(file, new List<string>()))
            Assert.Throws<IOException>(() => FileManager.OpenExistFile(out string path, "All|*.*"));
        Assert.True(SpinWait.SpinUntil(() => Threads() <= before, 2000));
        var show = typeof(FileManager).GetMethod("ShowOpenFileDialog", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal("", show.Invoke(null, new object[] { CancellationToken.None, "no bar" }));
        Assert.True(SpinWait.SpinUntil(() => Threads() <= before, 2000));
    }

    // The async VRM open shows its dialog on an STA thread, as file dialogs need; Cancel gives null.
    [Fact]
    public void OpenExistVrmFileShowsItsDialogOnAnStaThread()
    {
        UnityEngine.Player.Reset();
        Task<GameObject> open = FileManager.OpenExistVRMFileWithPath();
        ApartmentState? state = null;
        for (int i = 0; state == null && i < 200; i++, Thread.Sleep(50))
            try
            {
                Form dialog = System.Windows.Forms.Application.OpenForms.Cast<Form>().First(f => f.Visible);
                dialog.Invoke((Action)(() =>
                {
                    state = Thread.CurrentThread.GetApartmentState();
                    dialog.Controls.OfType<System.Windows.Forms.Button>().First(b => b.Text == "Cancel").PerformClick();
                }));
            }
            catch (InvalidOperationException) { }                                              // no dialog yet
        Assert.True(open.Wait(10000));
        Assert.Null(open.Result);
        Assert.Equal(ApartmentState.STA, state);
    }

    // GetOpenFileName of the stand-in answers "cancelled": the buffer given comes back unchanged.
    [Fact]
    public void FileOpenDialogReturnPathGivesBackItsBuffer()
    {
        UnityEngine.Player.Reset();
        string path = FileManager.FileOpenDialogReturnPath("VRM\0*.vrm\0", "vrm");
        Assert.Equal("", path.Trim('\0'));
        Assert.DoesNotContain(UnityEngine.Debug.Lines, l => l.StartsWith("Error"));
    }
}
