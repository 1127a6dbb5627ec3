/*
 * Downloads one URL with a GET request and exposes the bytes as an awaitable result. Start drives
 * the download as a coroutine and StartInTask as an async method. Both call actionBySending each
 * frame until the request is done, then call actionByOnceEnd, complete the awaited result and
 * dispose the request. Only one of them may run, and only once, since the request is disposed at
 * the end.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine.Networking;

/// <summary>
/// 在线路径获取Task类
/// </summary>
public class UnityWebRequestTask : BaseDownload<UnityWebRequest, int>, IAwaitable<byte[]>
{
    private UnityWebRequest uwr;

    public UnityWebRequestTask(string URL, string savePath, int taskNumber, bool useSave, Action<UnityWebRequest, int> actionBySending, Action<UnityWebRequest, int> actionByOnceEnd)
    {
        this.uwr = UnityWebRequest.Get(URL);
        this.savePath = savePath;
        this.useSave = useSave;
        this.taskNumber = taskNumber;
        this.actionBySending = actionBySending;
        this.actionByOnceEnd = actionByOnceEnd;
    }

    /// <summary>
    /// Awaiting this instance waits until Start or StartInTask has finished the request.
    /// </summary>
    public TaskAwaiter<byte[]> GetAwaiter() => completionSource.Task.GetAwaiter();

    public override IEnumerator Start()
    {
        if (useSave)
        {
            // Replacing the handler writes the body to savePath instead of memory, so the result
            // has to be read back from that file.
            uwr.downloadHandler = new DownloadHandlerFile(savePath);
        }

        var operation = uwr.SendWebRequest();

        while (!uwr.isDone)
        {
            actionBySending?.Invoke(uwr, taskNumber);
            yield return null;
        }

        if (uwr.isDone)
        {
            actionByOnceEnd?.Invoke(uwr, taskNumber);
            // With useSave, a request with no error yields the file's bytes and one with an error
            // yields null; without useSave, the result is the bytes from the buffer handler that
            // Get attaches.
            completionSource.TrySetResult(useSave ? (uwr.error == null ? System.IO.File.ReadAllBytes(savePath) : null) : uwr.downloadHandler.data);
            uwr.Dispose();
        }
    }

    /// <summary>
    /// Same sequence as Start, as a Task on the calling (main) thread: each await comes back to it a frame later.
    /// </summary>
    public override async Task StartInTask()
    {
        //开始任务
        if (useSave)
        {
            uwr.downloadHandler = new DownloadHandlerFile(savePath);
        }

        var operation = uwr.SendWebRequest();

        while (!uwr.isDone)
        {
            actionBySending?.Invoke(uwr, taskNumber);
            await Task.Yield();
        }

        if (uwr.isDone)
        {
            actionByOnceEnd?.Invoke(uwr, taskNumber);
            completionSource.TrySetResult(useSave ? (uwr.error == null ? System.IO.File.ReadAllBytes(savePath) : null) : uwr.downloadHandler.data);
            uwr.Dispose();
        }
    }
}
