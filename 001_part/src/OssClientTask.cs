/*
 * Downloads one object from an OSS bucket and exposes the result as an awaitable byte array. The
 * constructor only stores settings and builds a client. Start runs the download inside a
 * coroutine, and StartInTask runs it on a thread pool task. Both paths call actionBySending once
 * the object is fetched, optionally write it to savePath, call actionByOnceEnd and complete
 * completionSource, so awaiting the task yields the bytes.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Aliyun.OSS;
using Aliyun.OSS.Common;
using UnityEngine;

/**OssClient下载*/
public class OssClientTask : BaseDownload<OssObject, int>, IAwaitable<byte[]> {
    private OssClient ossClient;
    private OssObject ossObject;
    private string bucketName;
    private string targetFileName;

    private EventHandler<StreamTransferProgressArgs> streamTransferProgress;

    /// <summary>
    /// 构造方法
    /// </summary>
    /// <param name="endPoint">访问域名</param>
    /// <param name="accessKeyID">访问ID</param>
    /// <param name="accessKeySecret">访问密钥</param>
    /// <param name="bucketName">储存名</param>
    /// <param name="targetFileName">目标对象路径</param>
    /// <param name="streamTransferProgress">进度条回调方法</param>
    /// <param name="savePath">保存路径</param>
    /// <param name="taskNumber">任务数</param>
    /// <param name="useSave">是否保存</param>
    /// <param name="actionBySending">下载过程的回调方法</param>
    /// <param name="actionByOnceEnd">结束的回调方法</param>
    public OssClientTask(string endPoint, string accessKeyID, string accessKeySecret, string bucketName, string targetFileName, EventHandler<StreamTransferProgressArgs> streamTransferProgress, string savePath, int taskNumber, bool useSave, Action<OssObject, int> actionBySending, Action<OssObject, int> actionByOnceEnd) {
        // Each task owns its own client, built from the given endpoint and keys.
        ossClient = new OssClient(endPoint, accessKeyID, accessKeySecret);
        
        this.taskNumber = taskNumber;
        this.bucketName = bucketName;
        this.targetFileName = targetFileName;
        this.streamTransferProgress = streamTransferProgress;
        this.savePath = savePath;
        Debug.Log(savePath);
        this.useSave = useSave;
        this.actionBySending = actionBySending;
        this.actionByOnceEnd = actionByOnceEnd;
    }

    /// <summary>
    /// 等待异步构造
    /// </summary>
    public TaskAwaiter<byte[]> GetAwaiter() {
        // Lets callers write await on the task itself; the awaiter completes when either start
        // path sets completionSource.
        return completionSource.Task.GetAwaiter();
    }

    /// <summary>
    /// 开始协程
    /// </summary>
    public override IEnumerator Start() {
        GetObjectRequest request = new GetObjectRequest(bucketName, targetFileName);
        request.StreamTransferProgress += streamTransferProgress;
        // GetObject blocks until the object is fetched, so the frame waits here. Unity treats the
        // yielded object as a one-frame wait. Unlike StartInTask, nothing here catches exceptions.
        yield return ossObject = ossClient.GetObject(request);
        
        actionBySending?.Invoke(ossObject, taskNumber);
        if (useSave) {
            SaveFromOssObject(ossObject, savePath);
        }
        actionByOnceEnd?.Invoke(ossObject, taskNumber);
        // TrySetResult ignores a second completion, so a later completion from the other start
        // path does not throw.
        completionSource.TrySetResult(DownloadedBytes());
    }

    /// <summary>
    /// 开始异步封装
    /// </summary>
    public override async Task StartInTask() {
        await Task.Run(() => {
            byte[] bytes = null;
            try {
                GetObjectRequest request = new GetObjectRequest(bucketName, targetFileName);
                request.StreamTransferProgress += streamTransferProgress;
                ossObject = ossClient.GetObject(request);
                
                actionBySending?.Invoke(ossObject, taskNumber);
                if (useSave) {
                    SaveFromOssObject(ossObject, savePath);
                }
                bytes = DownloadedBytes();
            } catch (OssException exception) {
                Debug.LogError("Download failed, " + exception);
            } catch (Exception exception) {
                Debug.LogError("Download failed, " + exception);
            } finally {
                // Runs on both success and failure. After a failure, ossObject may be null or left
                // from an earlier run, and the awaited result is null.
                actionByOnceEnd?.Invoke(ossObject, taskNumber);
                completionSource.TrySetResult(bytes);
            }
        });
    }

    /// <summary>
    /// The downloaded bytes: the saved file with useSave, else the object's content.
    /// </summary>
    private byte[] DownloadedBytes() {
        // With useSave, SaveFromOssObject has already consumed and disposed the content stream, so
        // the bytes are read back from the saved file.
        return useSave ? File.ReadAllBytes(savePath) : new BinaryReader(ossObject.Content).ReadBytes((int)ossObject.Content.Length);
    }

    private void SaveFromOssObject(OssObject result, string savePath) {
        using (Stream requestStream = result.Content) {
            // FileMode.Create truncates any existing file at savePath.
            using (FileStream fileStream = System.IO.File.Open(savePath, System.IO.FileMode.Create)) {
                // The buffer is sized to the whole content, and each later read asks for at most
                // the count of the previous read. With a length of 0, the first read returns 0 and
                // an empty file is left.
                int bytesRead = (int)requestStream.Length;
                var buffer = new byte[bytesRead];

                do {
                    bytesRead = requestStream.Read(buffer, 0, bytesRead);
                    fileStream.Write(buffer, 0, bytesRead);
                } while (bytesRead != 0);
            }
        }
    }
}
