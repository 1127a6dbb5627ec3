/*
 * Static helpers for a Windows Unity app: they pick files through WinForms or comdlg32 dialogs,
 * store and read ".fun" files under a Unity data folder chosen by MySaveAndReadPath, convert
 * between image bytes, Texture2D, Sprite and RenderTexture, and load VRM models. Both WinForms
 * dialog paths start a background thread that keeps closing any window titled "Oops" while the
 * dialog is up, and stop it afterwards. Save and load pairs share one format, a length-prefixed
 * UTF-8 string, so a file must be read with the same name, folder value and kind (plain string or
 * JSON object) it was written with. OpenExistVrmFileWithPath reports through the static vrmObj and
 * openVrmFileCallback, while the async dialog variant returns the model instead.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using UnityEngine;
using UnityEngine.UI;
using VRMShaders;
using UniGLTF;
using UnityEngine.Networking;
using System.Threading.Tasks;
using UniVRM10;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Application = UnityEngine.Application;

public class FileManager
{
    /// <summary>
    /// Win32 lookups used by FindAndCloseWindow: FindWindow returns a top-level window handle by
    /// title, and SendMessage delivers a message and waits until that window has handled it.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    [DllImport("user32.dll")]
    private static extern int SendMessage(IntPtr hWnd, uint msg, int wParam, int lParam);
    /// <summary>
    /// Picks the Unity folder that the path-building switch in each save, load and ReadImage method
    /// starts from.
    /// </summary>
    public enum MySaveAndReadPath
    {
        dataPath,
        streamingAssetsPath,
        persistentDataPath,
    }

    /// <summary>
    /// 打开本机已有的文件
    /// </summary>
    public static byte[] binary;

    /// <summary>
    /// 用户交互VRM加载里使用，用于记录VRM导入后的执行
    /// </summary>
    public static Action openVrmFileCallback;
    /// <summary>
    /// Root of the model most recently loaded by OpenExistVrmFileWithPath; it is set before
    /// openVrmFileCallback runs, so the callback can read it.
    /// </summary>
    public static GameObject vrmObj;

    /// <summary>
    /// 加载一个已存在的文件
    /// </summary>
    /// <param name="strPath">传出路径,一个已存在的文件</param>
    /// <param name="fileSuffix">对话框提供用户讲过滤器之一设为当前，我自己参考写格式即可（设置过滤器）</param>
    /// <returns></returns>
    public static byte[] OpenExistFile(out string strPath, string fileSuffix)
    {
        // Stays "" when the user cancels, which sends the method to the null return at the end.
        strPath = "";
        //保持线程运行
        bool threadRunning = false;
        //删除弹窗
        Thread thread = new Thread(new ThreadStart(() =>
        {
            while (threadRunning)
            {
                FindAndCloseWindow();
            }
        }));
        thread.IsBackground = true;
        // The flag is raised before Start, otherwise the new thread could test it while still
        // false and exit at once; it is a captured local, so both threads share the same variable.
        threadRunning = true;
        thread.Start();

        // ShowDialog is modal and blocks this thread until the user closes the dialog, while the
        // closer thread keeps polling.
        using (OpenFileDialog ofd = new OpenFileDialog())
        {
            ofd.Filter = fileSuffix;
            if (ofd.ShowDialog() == DialogResult.OK)//OnOK
            {
                strPath = ofd.FileName;
                // The chosen path is shown in a message box, which also blocks until dismissed,
                // before the file is read.
                MessageBox.Show(strPath);
            }
        }

        if (!string.IsNullOrEmpty(strPath))
        {
            try
            {
                using FileStream fileStream = File.Open(strPath, FileMode.Open, FileAccess.Read);
                fileStream.Seek(0, SeekOrigin.Begin);
                // The buffer is sized to the whole file and filled in one Read, so the caller gets
                // the contents as raw bytes.
                byte[] bytes = new byte[fileStream.Length];
                fileStream.Read(bytes, 0, (int)fileStream.Length);
                fileStream.Close();
                fileStream.Dispose();
                return bytes;
            }
            finally
            {
                // The closer thread is stopped on both paths, success and cancel, and when the read
                // fails, so it never outlives the dialog.
                threadRunning = false;
                thread.Abort();
            }
        }
        // Cancel path: nothing was chosen, so the closer is stopped here and null tells the caller
        // no file was read.
        threadRunning = false;
        thread.Abort();
        return null;
    }

    //关闭标题为“Oops”的弹窗
    public static void FindAndCloseWindow()
    {
        // Standard Win32 values: WM_SYSCOMMAND carrying SC_CLOSE asks the window to close as if
        // its system-menu Close were chosen.
        int WM_SYSCOMMAND = 0x0112;
        // FindWindow with a null class matches any window class and returns only the first window
        // titled exactly "Oops"; further ones are closed on later passes of the polling loop.
        int SC_CLOSE = 0xF060;

        // 窗口标题
        string pattern = "Oops";

        // 找到该标题的窗口句柄
        IntPtr hWnd = FindWindow(null, pattern);
        // 如果找到了目标窗口，关闭它
        if (hWnd != IntPtr.Zero)
        {
            // 发送 WM_SYSCOMMAND 消息（SC_CLOSE）来关闭窗口
            SendMessage(hWnd, (uint)WM_SYSCOMMAND, SC_CLOSE, 0);
        }
    }

    /// <summary>
    /// 泛型以二进制形式存储某个类对象（保存)
    /// </summary>
    /// <typeparam name="T">被保存序列化的类泛型类型</typeparam>
    /// <param name="t">要保存的泛型类对象</param>
    /// <param name="saveName">存储的文件的名称</param>
    public static void SaveGenericityToBinaryFile<T>(T t, string saveName, MySaveAndReadPath mySaveAndReadPath)
    {
        // Example: saveName "settings" with persistentDataPath gives
        // Application.persistentDataPath + "/settings.fun"; the load methods build the same path
        // from the same name and enum value.
        string path = "";
        switch (mySaveAndReadPath)
        {
            case MySaveAndReadPath.dataPath:
                path = Application.dataPath + "/" + saveName + ".fun"; break;
            case MySaveAndReadPath.streamingAssetsPath:
                path = Application.streamingAssetsPath + "/" + saveName + ".fun"; break;
            case MySaveAndReadPath.persistentDataPath:
                path = Application.persistentDataPath + "/" + saveName + ".fun"; break;
        }

        using FileStream fs = new FileStream(path, FileMode.OpenOrCreate);
        BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8);
        // BinaryWriter.Write(string) stores a 7-bit-encoded length prefix and then the UTF-8 bytes
        // of the JSON text, which is exactly what BinaryReader.ReadString in the loaders expects.
        bw.Write(JsonConvert.SerializeObject(t));
        // Flush moves the writer's buffered bytes into the stream before it is closed; the writer
        // itself is not disposed.
        bw.Flush();
        fs.Close();
    }

    /// <summary>
    /// 泛型从二进制形式读取结果（读取）
    /// </summary>
    /// <typeparam name="T">泛型的类型</typeparam>
    /// <param name="fileName">读取的文件名（不含后缀）</param>
    /// <returns></returns>
    public static T LoadFromBinaryFileToGenericity<T>(string fileName, MySaveAndReadPath mySaveAndReadPath)
    {
        string path = "";
        switch (mySaveAndReadPath)
        {
            case MySaveAndReadPath.dataPath:
                path = Application.dataPath + "/" + fileName + ".fun"; break;
            case MySaveAndReadPath.streamingAssetsPath:
                path = Application.streamingAssetsPath + "/" + fileName + ".fun"; break;
            case MySaveAndReadPath.persistentDataPath:
                path = Application.persistentDataPath + "/" + fileName + ".fun"; break;
        }

        // A missing file is not an error: the method returns default(T), which is null for
        // reference types and zeroed for structs.
        if (File.Exists(path))
        {
            using FileStream fs = new FileStream(path, FileMode.Open);
            BinaryReader br = new BinaryReader(fs, Encoding.UTF8);
            // Reads exactly one length-prefixed string, so the file must come from
            // SaveGenericityToBinaryFile; anything after that string is ignored.
            T t = JsonConvert.DeserializeObject<T>(br.ReadString());
            fs.Close();
            return t;
        }
        return default(T);
    }

    /// <summary>
    /// 字符串以二进制形式存储(保存）
    /// </summary>
    /// <param name="saveContent">要保存的字符串</param>
    /// <param name="fileName">存储的文件的名称</param>
    public static void SaveStringToBinaryFile(string saveContent, string fileName, MySaveAndReadPath mySaveAndReadPath)
    {
        string path = "";
        switch (mySaveAndReadPath)
        {
            case MySaveAndReadPath.dataPath:
                path = Application.dataPath + "/" + fileName + ".fun"; break;
            case MySaveAndReadPath.streamingAssetsPath:
                path = Application.streamingAssetsPath + "/" + fileName + ".fun"; break;
            case MySaveAndReadPath.persistentDataPath:
                path = Application.persistentDataPath + "/" + fileName + ".fun"; break;
        }

        using FileStream fs = new FileStream(path, FileMode.OpenOrCreate);
        BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8);
        // Same layout as the generic save minus the JSON step, so LoadFromBinaryFileToString can
        // also read a generic save and returns its raw JSON text.
        bw.Write(saveContent);
        bw.Flush();
        fs.Close();
    }

    /// <summary>
    /// 读取以二进制形式存储的string文件（读取）
    /// </summary>
    /// <param name="fileName">读取的文件名（不含后缀）</param>
    /// <returns></returns>
    public static string LoadFromBinaryFileToString(string fileName, MySaveAndReadPath mySaveAndReadPath)
    {
        string path = "";
        switch (mySaveAndReadPath)
        {
            case MySaveAndReadPath.dataPath:
                path = Application.dataPath + "/" + fileName + ".fun"; break;
            case MySaveAndReadPath.streamingAssetsPath:
                path = Application.streamingAssetsPath + "/" + fileName + ".fun"; break;
            case MySaveAndReadPath.persistentDataPath:
                path = Application.persistentDataPath + "/" + fileName + ".fun"; break;
        }

        if (File.Exists(path))
        {
            using FileStream fs = new FileStream(path, FileMode.Open);
            BinaryReader br = new BinaryReader(fs, Encoding.UTF8);
            string words = br.ReadString();
            fs.Close();
            return words;
        }
        // A missing file gives null, which tells it apart from a saved empty string, which reads
        // back as "".
        return null;
    }

    /// <summary>
    /// 通过FileStream来读取文件变成byte[]之后再传到image中  文件内容转换到image 读取磁盘的图片用来显示
    /// </summary>
    public static void ReadImage(Image image, string name, MySaveAndReadPath mySaveAndReadPath)
    {
        string path = "";
        switch (mySaveAndReadPath)
        {
            case MySaveAndReadPath.dataPath:
                // The base folder gets no trailing separator, so name must start with one:
                // "/icons/a.png" with persistentDataPath reads Application.persistentDataPath +
                // "/icons/a.png".
                path = Application.dataPath; break;
            case MySaveAndReadPath.streamingAssetsPath:
                path = Application.streamingAssetsPath; break;
            case MySaveAndReadPath.persistentDataPath:
                path = Application.persistentDataPath; break;
        }

        // If the file is missing, the image keeps its current sprite and nothing is loaded.
        if (File.Exists(path + name))
        {
            FileStream fs = File.Open(path + name, FileMode.Open, FileAccess.Read);
            fs.Seek(0, SeekOrigin.Begin);
            // The bytes pass through the static binary field only for this decode; it is reset to
            // null below on both paths.
            binary = new byte[fs.Length];
            fs.Read(binary, 0, (int)fs.Length);
            fs.Close();
            fs.Dispose();
            // The 1x1 size is a placeholder; LoadImage resizes the texture to the decoded PNG or
            // JPG dimensions.
            Texture2D texture2D = new Texture2D(1, 1);
            texture2D.LoadImage(binary);
            // The sprite spans the whole texture with its pivot at the centre.
            Sprite sprite = Sprite.Create(texture2D, new Rect(0, 0, texture2D.width, texture2D.height), new Vector2(0.5f, 0.5f));

            image.sprite = sprite;
        }
        binary = null;
    }

    /// <summary>
    /// 通过Sprite得到sprite的byte[]
    /// </summary>
    /// <param name="sprite"></param>
    /// <returns></returns>
    public static byte[] ReturnByteFromSprite(Sprite sprite)
    {
        Texture2D texture = sprite.texture;
        // Encodes the sprite's whole backing texture, not only its rect, and needs that texture to
        // be CPU-readable.
        byte[] bytes = texture.EncodeToPNG();
        return bytes;
    }

    /// <summary>
    /// 将 RenderTexture 转换为 Texture2D
    /// </summary>
    public static Texture2D RenderTextureToTexture2D(RenderTexture renderTexture, bool updateMipmaps, bool makeNoLongerReadable)
    {
        // ReadPixels copies from whatever RenderTexture is active, so it is made active first and
        // cleared afterwards.
        RenderTexture.active = renderTexture;
        Debug.Log(renderTexture == null);
        // Sized to match the render texture so the read covers it pixel for pixel from the
        // bottom-left origin.
        Texture2D texture2D = new Texture2D(renderTexture.width, renderTexture.height);

        texture2D.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);

        // Apply uploads the pixels to the GPU; with makeNoLongerReadable true the CPU copy is
        // dropped, so GetPixels or EncodeToPNG on the result no longer work.
        texture2D.Apply(updateMipmaps, makeNoLongerReadable);
        RenderTexture.active = null;

        return texture2D;
    }

    #region Sprite转视频流或byte[]

    /// <summary>
    /// 从byte[]还原Sprite
    /// </summary>
    /// <param name="bytes"></param>
    /// <returns></returns>
    public static Sprite ReturnSpriteFromByte(byte[] bytes)
    {
        // Same placeholder-then-LoadImage decode as ReadImage, for bytes already in memory.
        Texture2D texture2D = new Texture2D(1, 1);
        texture2D.LoadImage(bytes);
        Sprite sprite = Sprite.Create(texture2D, new Rect(0, 0, texture2D.width, texture2D.height), new Vector2(0.5f, 0.5f));
        return sprite;
    }

    /// <summary>
    /// 从路径还原图片为Sprite
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static Sprite ReturnSpriteFromPath(string path)
    {
        // A null or empty path returns null without touching the disk; a path to a missing file
        // throws from File.ReadAllBytes instead.
        if (!string.IsNullOrEmpty(path))
        {
            byte[] bytes = File.ReadAllBytes(path);
            return ReturnSpriteFromByte(bytes);
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// 图片转视频流
    /// </summary>
    /// <param name="texture2D"></param>
    /// <returns></returns>
    public static MemoryStream Texture2DToStream(Texture2D texture2D)
    {
        // The stream wraps the PNG-encoded bytes and starts at position 0, ready to be read.
        byte[] bytes = texture2D.EncodeToPNG();
        MemoryStream memoryStream = new MemoryStream(bytes);
        return memoryStream;
    }
    #endregion

    #region Texture2D转换
    /// <summary>
    /// 通过bytes数据还原成Texture2D
    /// </summary>
    /// <param name="bytes"></param>
    /// <returns></returns>
    public static Texture2D ReturnTexture2DFromByte(byte[] bytes)
    {
        Texture2D texture2D = new Texture2D(1, 1);
        texture2D.LoadImage(bytes);
        return texture2D;
    }
    /// <summary>
    /// 从路径还原图片为Texture2D
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static Texture2D ReturnTexture2DFromPath(string path)
    {
        // Same null-or-empty guard as ReturnSpriteFromPath.
        if (!string.IsNullOrEmpty(path))
        {
            byte[] bytes = File.ReadAllBytes(path);
            return ReturnTexture2DFromByte(bytes);
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// 转RGB
    /// </summary>
    /// <param name="sourceTexture"></param>
    /// <param name="textureFormat"></param>
    /// <returns></returns>
    public static Texture2D ConvertToRGB(Texture2D sourceTexture, TextureFormat textureFormat)
    {
        // The copy goes through GetPixels and SetPixels, so the source must be readable; the
        // result has no mipmaps and is uploaded by Apply.
        Texture2D rgbTexture = new Texture2D(sourceTexture.width, sourceTexture.height, textureFormat, false);
        Color[] pixels = sourceTexture.GetPixels();
        rgbTexture.SetPixels(pixels);
        rgbTexture.Apply();
        return rgbTexture;
    }

    /// <summary>
    /// 重设Texture2D大小
    /// </summary>
    /// <param name="sourctTexture2D"></param>
    /// <param name="newWidth"></param>
    /// <param name="newHeight"></param>
    /// <returns></returns>
    public static Texture2D ResizeTexture2D(Texture2D sourctTexture2D, int newWidth, int newHeight, int depth)
    {
        // 创建一个新的 RenderTexture 作为渲染目标
        RenderTexture renderTexture = new RenderTexture(newWidth, newHeight, depth);
        // The depth argument sets the depth-buffer bits of the temporary render target.
        renderTexture.Create();
        
        // 将 sourceTexture 绘制到新的 RenderTexture 上，实现调整尺寸的过程
        RenderTexture.active = renderTexture; // 设置当前渲染目标为新的 RenderTexture
        // Blit scales the source to the target size on the GPU, for example 1024x512 into 256x128.
        Graphics.Blit(sourctTexture2D, renderTexture); // 将原始 Texture 绘制到新的 RenderTexture 上

        // 从 RenderTexture 中读取像素数据到新的 Texture2D 中
        Texture2D resizedTexture = new Texture2D(newWidth, newHeight);
        // Reads from the render texture made active above, so this must run before active is
        // cleared.
        resizedTexture.ReadPixels(new Rect(0, 0, newWidth, newHeight), 0, 0);
        resizedTexture.Apply();

        RenderTexture.active = null; // 重置当前渲染目标
        // Release frees the GPU memory and Destroy the object, so the temporary target does not
        // pile up across calls.
        renderTexture.Release(); // 释放 RenderTexture 资源
        UnityEngine.Object.Destroy(renderTexture); // 销毁 RenderTexture 对象

        // 返回调整尺寸后的 Texture2D 对象
        return resizedTexture;
    }
    #endregion

    /// <summary>
    /// 读取文件转换为bytes数组
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static byte[] GetBytesFromFile(string path)
    {
        // Throws if the file does not exist; no fallback is applied.
        return File.ReadAllBytes(path);
    }

    /// <summary>
    /// 删除或添加OpenVrmFileCallback回调
    /// </summary>
    /// <param name="action"></param>
    /// <param name="isAdd"></param>
    public static void AddOrRemoveOpenVrmFileCallback(Action action, bool isAdd = true)
    {
        // Adding replaces any earlier callback rather than combining with it; removing clears it
        // whatever action is passed.
        if (isAdd)
            openVrmFileCallback = action;
        else
            openVrmFileCallback = null;
    }

    /// <summary>
    /// 打开本地VRM文件
    /// </summary>
    /// <param name="path"></param>
    public static async void OpenExistVrmFileWithPath(string path)
    {
        // An empty path does nothing: no load, no vrmObj change and no callback.
        if (!string.IsNullOrEmpty(path))
        {
            Vrm10Instance vrm10Instance = await Vrm10.LoadPathAsync(path, true, ControlRigGenerationOption.Generate, true, null, null, null, null, System.Threading.CancellationToken.None);
            vrmObj = vrm10Instance.gameObject;
            // The callback fires only after the load completes; if LoadPathAsync throws, this line
            // is never reached.
            openVrmFileCallback?.Invoke();
        }
    }

    /// <summary>
    /// <para>以文件选择框方式打开本地文件</para>
    /// <para>不推荐该打开文件方式,始终会出现确认是否获取管理员界面</para>
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="defExt"></param>
    /// <returns></returns>
    public static string FileOpenDialogReturnPath(string filter, string defExt)
    {
        // The object is marshaled to comdlg32 as OPENFILENAME, so structSize must carry its native
        // size before the call.
        FileOpenDialog ofd = new FileOpenDialog();
        try
        {
            ofd.structSize = Marshal.SizeOf(ofd);
            ofd.filter = filter;
            // The dialog writes the chosen path into this 256-character buffer and the title into
            // the 64-character one; maxFile and maxFileTitle tell it those capacities.
            ofd.file = new string(new char[256]);
            ofd.maxFile = ofd.file.Length;
            ofd.fileTitle = new string(new char[64]);
            ofd.maxFileTitle = ofd.fileTitle.Length;
            ofd.initialDir = UnityEngine.Application.dataPath;
            ofd.title = "Open File Dialog";
            ofd.defExt = defExt;
            ofd.flags = 530952;

            DialogShow.GetOpenFileName(ofd);
            return ofd.file;
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
        finally
        {
            // Dispose only suppresses finalization, so ofd.file is still readable after it.
            ofd.Dispose();
        }

        // Reached only when an exception was caught above; it returns whatever ofd.file held at
        // that point.
        return ofd.file;
    }

    #region 异步方式
    /// <summary>
    /// 创建可用于监听操作的实例，用于控制任务取消
    /// </summary>
    private static CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

    /// <summary>
    /// 使用async修饰符，配合Task任务多线程方式打开选择文件弹窗确认页面，多线程开启任务，在调用方法上应新加await修饰符
    /// </summary>
    /// <returns></returns>
    public static async Task<GameObject> OpenExistVRMFileWithPath()
    {
        // The dialog runs on its own STA thread, as file dialogs need, so it does not freeze Unity's
        // main thread.
        TaskCompletionSource<string> picked = new TaskCompletionSource<string>();
        // The filter " |*.vrm" uses WinForms "description|pattern" syntax with a blank
        // description, so only .vrm files are listed.
        Thread dialogThread = new Thread(() => picked.SetResult(ShowOpenFileDialog(cancellationTokenSource.Token, " |*.vrm"))) { IsBackground = true };
        // SetApartmentState only takes effect before Start, so the order of these two lines
        // matters.
        dialogThread.SetApartmentState(ApartmentState.STA);
        dialogThread.Start();
        // ShowOpenFileDialog catches its own exceptions and returns a string, so SetResult runs
        // and this await completes even after a failure.
        string vrmPath = await picked.Task;
        // Empty means cancelled or failed: null is returned and, unlike OpenExistVrmFileWithPath,
        // neither vrmObj nor the callback is touched.
        if (!string.IsNullOrEmpty(vrmPath))
        {
            Vrm10Instance vrm10Instance = await Vrm10.LoadPathAsync(vrmPath, true, ControlRigGenerationOption.Generate, true, null, null, null, null, System.Threading.CancellationToken.None);
            return vrm10Instance.gameObject;
        }
        return null;
    }
    /// <summary>
    /// Shows the file dialog with the same "Oops" closer as OpenExistFile; if anything fails,
    /// including cancellation, the error is logged and the path is "" (or whatever was picked
    /// before the failure).
    /// </summary>
    private static string ShowOpenFileDialog(CancellationToken cancellationToken, string fileSuffix)
    {
        // Starts as "" so a cancel before the dialog, or a dialog closed without OK, yields an
        // empty path.
        string outPutPath = "";

        try
        {
            // 检查是否已被取消，如果是则抛出 OperationCanceledException
            cancellationToken.ThrowIfCancellationRequested();

            // Same closer thread as OpenExistFile, with the flag raised before Start for the same
            // reason.
            bool threadRunning = false;
            Thread thread = new Thread(new ThreadStart(() =>
            {
                while (threadRunning)
                {
                    FindAndCloseWindow();
                }
            }))
            { IsBackground = true };
            threadRunning = true;
            thread.Start();

            try
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Filter = fileSuffix;
                    // Only OK stores the path; Cancel leaves outPutPath empty.
                    if (ofd.ShowDialog() == DialogResult.OK)//OnOK
                    {
                        outPutPath = ofd.FileName;
                    }
                }
            }
            finally
            {
                threadRunning = false;
                // The closer thread is stopped before the second cancel check, and when the dialog
                // fails, so neither leaves it running.
                thread.Abort();
            }

            // 检查是否已被取消，如果是则抛出 OperationCanceledException
            cancellationToken.ThrowIfCancellationRequested();

            return outPutPath;
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }

        // Reached after a caught exception; a cancel found by the second check still returns the
        // picked path, since outPutPath was set before it.
        return outPutPath;
    }
    #endregion
}
