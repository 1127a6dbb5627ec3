using Aliyun.OSS;
using System.Collections;
using System.Threading.Tasks;
using System;
using UnityEngine;
using UnityEngine.Networking;
using UniVRM10;

/**协程下载基类*/
public class BaseDownload<T1, T2> : IDispatchableTask {
    /// <summary>
    /// 任务下载数量
    /// </summary>
    public int taskNumber;
    /// <summary>
    /// 是否保存到本地
    /// </summary>
    public bool useSave;
    /// <summary>
    /// 保存路径
    /// </summary>
    public string savePath;
    /// <summary>
    /// 处理请求的状态信息
    /// </summary>
    public TaskCompletionSource<byte[]> completionSource = new TaskCompletionSource<byte[]>();

    /// <summary>
    /// 下载过程的回调
    /// </summary>
    public System.Action<T1, T2> actionBySending;
    /// <summary>
    /// 每个任务结束的回调
    /// </summary>
    public System.Action<T1, int> actionByOnceEnd;
    
    /// <summary>
    /// 协程开始方法
    /// </summary>
    public virtual IEnumerator Start() {
        // Default does nothing, so a subclass overrides only the entry point it uses.
        yield break;
    }
    
    /// <summary>
    /// 异步Task开始方法
    /// </summary>
    public virtual Task StartInTask() {
        // Default completes at once, for subclasses that only run as coroutines.
        return Task.CompletedTask;
    }
}
