/*
 * Static helpers that upload text, a local file or a stream to an OSS bucket through one shared
 * OssClient, which Init builds from an endpoint and key pair. Each upload reports errors through
 * callbacks instead of throwing: an OssException goes to ossException and any other exception goes
 * to exception. callBack runs last in every case, whether the upload succeeded or failed. The
 * TaskFor variants run the file upload on a thread-pool thread, and the progress overloads attach
 * a handler to a PutObjectRequest.
 */
using Aliyun.OSS;
using Aliyun.OSS.Common;
using Aliyun.OSS.Model;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

public class OssUploader
{
    /// <summary>
    /// Shared by every upload. Until Init runs it is null, and an upload then fails with a
    /// NullReferenceException that ends up in the exception callback.
    /// </summary>
    private static OssClient ossClient;

    public static void Init(string endPoint, string accessKeyID, string accessKeySecret)
    {
        // Calling Init again replaces the client for all later uploads.
        ossClient = new OssClient(endPoint, accessKeyID, accessKeySecret);
    }

    /// <summary>
    /// 上传一段文本
    /// </summary>
    /// <param name="bucketName"></param>
    /// <param name="generatedFileName"></param>
    /// <param name="text"></param>
    /// <param name="callBack"></param>
    /// <param name="ossException"></param>
    /// <param name="exception"></param>
    public static void TextUploadByOSS(string bucketName,
        string generatedFileName,
        string text,
        Action callBack,
        Action<OssException> ossException,
        Action<Exception> exception)
    {
        try
        {
            // The text is encoded as UTF-8; a null text throws inside the try and so also ends up
            // in the exception callback.
            using (var content = new MemoryStream(Encoding.UTF8.GetBytes(text)))
            {
                // The PutObject result is disposed at once and nothing from it is returned.
                ossClient.PutObject(bucketName, generatedFileName, content).Dispose();
            }
        }
        catch (OssException ex)
        {
            ossException?.Invoke(ex);
        }
        catch (Exception ex)
        {
            exception?.Invoke(ex);
        }
        finally
        {
            // Runs after either error callback, so it signals completion, not success.
            callBack?.Invoke();
        }
    }

    /// <summary>
    /// 在任务中上传文件至Oss
    /// </summary>
    /// <param name="bucketName">bucket名</param>
    /// <param name="generatedFileName">上传到oss生成的文件名</param>
    /// <param name="localPath">文件本地路径</param>
    /// <returns></returns>
    public static Task TaskForUploadByOSS(string bucketName,
        string generatedFileName,
        string localPath,
        Action callBack,
        Action<OssException> ossException,
        Action<Exception> exception)
    {
        // The upload and all its callbacks run on a thread-pool thread, not on the caller's
        // thread; upload errors reach the callbacks, not the returned task.
        return Task.Run(() =>
        {
            ObjectUploadByOSS(bucketName, generatedFileName, localPath, callBack, ossException, exception);
        });
    }

    /// <summary>
    /// 在任务中上传文件至Oss
    /// </summary>
    /// <param name="bucketName">bucket名</param>
    /// <param name="generatedFileName">上传到oss生成的文件名</param>
    /// <param name="localPath">文件本地路径</param>
    /// <returns></returns>
    public static Task TaskForUploadByOSS(string bucketName,
        string generatedFileName,
        string localPath,
        Action callBack,
        Action<OssException> ossException,
        Action<Exception> exception,
        EventHandler<StreamTransferProgressArgs> getUploadByOSSProcess)
    {
        return Task.Run(() =>
        {
            ObjectUploadByOSS(bucketName, generatedFileName, localPath, callBack, ossException, exception, getUploadByOSSProcess);
        });
    }


    /// <summary>
    /// 用本地文件上传文件至Oss
    /// </summary>
    /// <param name="bucketName">bucket名</param>
    /// <param name="generatedFileName">上传到oss生成的文件名</param>
    /// <param name="localPath">文件本地路径</param>
    public static void ObjectUploadByOSS(string bucketName, 
        string generatedFileName, 
        string localPath,
        Action callBack,
        Action<OssException> ossException,
        Action<Exception> exception)
    {
        try
        {
            ossClient.PutObject(bucketName, generatedFileName, localPath);
        }
        catch (OssException ex)
        {
            // Shows a modal Windows Forms box with the exception text; Show blocks until the box
            // is dismissed, so ossException and callBack run only after that.
            MessageBox.Show(ex.ToString());
            ossException?.Invoke(ex);
        }
        catch (Exception ex)
        {
            exception?.Invoke(ex);
        }
        finally
        {
            callBack?.Invoke();
        }
    }

    /// <summary>
    /// 从流中上传文件至Oss
    /// </summary>
    public static void ObjectUploadFromStreamByOSS(string bucketName,
        string generatedFileName,
        Stream stream,
        Action callBack,
        Action<OssException> ossException,
        Action<Exception> exception)
    {
        try
        {
            // The stream is neither rewound nor disposed here; the caller keeps ownership of it.
            ossClient.PutObject(bucketName, generatedFileName, stream);
        }
        catch (OssException ex)
        {
            MessageBox.Show(ex.ToString());
            ossException?.Invoke(ex);
        }
        catch (Exception ex)
        {
            exception?.Invoke(ex);
        }
        finally
        {
            callBack?.Invoke();
        }
    }

    /// <summary>
    /// 用本地文件上传文件至Oss
    /// </summary>
    /// <param name="bucketName">bucket名</param>
    /// <param name="generatedFileName">上传到oss生成的文件名</param>
    /// <param name="localPath">文件本地路径</param>
    public static void ObjectUploadByOSS(string bucketName,
        string generatedFileName,
        string localPath,
        Action callBack,
        Action<OssException> ossException,
        Action<Exception> exception,
        EventHandler<StreamTransferProgressArgs> getUploadByOSSProcess)
    {
        try
        {
            // FileMode.Open throws for a missing file, which ends up in the exception callback;
            // the using block closes the file once PutObject returns.
            using (var fs = File.Open(localPath, FileMode.Open))
            {
                var request = new PutObjectRequest(bucketName, generatedFileName, fs);
                // The progress handler is attached to this request only, so it sees just this
                // upload's transfer events.
                request.StreamTransferProgress += getUploadByOSSProcess;
                ossClient.PutObject(request);
                
            }
        }
        catch (OssException ex)
        {
            // Unlike the path-only overload, this one shows no message box for an OssException.
            ossException?.Invoke(ex);
        }
        catch (Exception ex)
        {
            exception?.Invoke(ex);
        }
        finally
        {
            callBack?.Invoke();
        }
    }

}
