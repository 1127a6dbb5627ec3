/*
 * Runs batches of downloads with a cap on concurrent transfers, either as UnityWebRequest
 * coroutines or as OSS object reads on thread pool tasks. Callers queue URL and save path pairs
 * with RegisterTask, then call an ExecuteRequest overload. It starts tasks until the queue is
 * empty or connectionCount reaches maxConnection, and hands each task its per-task callbacks. The
 * end callback fires only from an ExecuteRequest call that leaves connectionCount at zero. The VRM
 * helpers match the per-task end callback signature and turn downloaded bytes into avatar objects
 * for two separate subscriber lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Aliyun.OSS;
using UniGLTF;
using UnityEngine;
using UnityEngine.Networking;
using UniVRM10;
using VRMShaders;

public class DownloadController : MonoBehaviour {
    /// <summary>
    /// 通过UnityWebRequest正在发送的回调方法
    /// </summary>
    public Action<UnityWebRequest, int> actionBySendingWithUwr;
    /// <summary>
    /// 通过Oss正在发送的回调方法
    /// </summary>
    public Action<OssObject, int> actionBySendingWithOss;
    /// <summary>
    /// 通过UnityWebRequest每个任务完成后的回调方法
    /// </summary>
    public Action<UnityWebRequest, int> actionByOnceEndWithUwr;
    /// <summary>
    /// 通过Oss每个任务完成后的回调方法
    /// </summary>
    public Action<OssObject, int> actionByOnceEndWithOss;
    /// <summary>
    /// 所有任务完成后的回调方法
    /// </summary>
    public Action actionByEnd;

    /// <summary>
    /// 协程下载任务集合
    /// </summary>
    public List<UnityWebRequestTask> unityWebRequestTaskList;
    /// <summary>
    /// 异步任务下载集合
    /// </summary>
    public List<OssClientTask> ossClientTaskList;
    /// <summary>
    /// 请求队列
    /// </summary>
    private Queue<string> requestURLQueue;
    /// <summary>
    /// 储存地址队列
    /// </summary>
    private Queue<string> savePathQueue;
    /// <summary>
    /// 正在连接数量
    /// </summary>
    [HideInInspector]
    public int connectionCount;
    /// <summary>
    /// 最大连接数
    /// </summary>
    [HideInInspector]
    public int maxConnection;
    /// <summary>
    /// 任务总数
    /// </summary>
    [HideInInspector]
    public int taskCount;

    /// <summary>
    /// Subscribers for avatars parsed by RuntimeDownloadAllVrm; the alone list below is fed only by
    /// RuntimeDownloadAloneVrm.
    /// </summary>
    private Action<GameObject, int> downloadAllAvatarCallback;
    private Action<GameObject, int> downloadAloneAvatarCallback;

    /// <summary>
    /// 添加删除下载过程中回调方法(UnityWebRequest方式)
    /// </summary>
    public void AddOrRemoveSendingActionWithUwr(Action<UnityWebRequest, int> action, bool isAdd = true) {
        if (isAdd) {
            // Adding the same delegate twice makes it run twice; removing one that was never added
            // changes nothing. This holds for every add-or-remove method here.
            actionBySendingWithUwr += action;
        } else {
            actionBySendingWithUwr -= action;
        }
    }
    
    /// <summary>
    /// 添加或删除下载过程中回调方法(OssClient方式)
    /// </summary>
    public void AddOrRemoveSendingActionWithOss(Action<OssObject, int> action, bool isAdd = true) {
        if (isAdd) {
            actionBySendingWithOss += action;
        } else {
            actionBySendingWithOss -= action;
        }
    }

    /// <summary>
    /// 添加或删除一次任务结束后的回调方法(UnityWebRequest方式)
    /// </summary>
    public void AddOrRemoveOnceEndActionWithUwr(Action<UnityWebRequest, int> action, bool isAdd = true) {
        if (isAdd) {
            actionByOnceEndWithUwr += action;
        } else {
            actionByOnceEndWithUwr -= action;
        }
    }
    
    /// <summary>
    /// 添加或删除一次任务结束后的回调方法(OssClient方式)
    /// </summary>
    public void AddOrRemoveOnceEndActionWithOss(Action<OssObject, int> action, bool isAdd = true) {
        if (isAdd) {
            actionByOnceEndWithOss += action;
        } else {
            actionByOnceEndWithOss -= action;
        }
    }

    /// <summary>
    /// 添加或删除所有任务结束后的回调方法(OssClient方式和UnityWebRequest方式通用)
    /// </summary>
    public void AddOrRemoveEndAction(Action action, bool isAdd = true) {
        if (isAdd) {
            actionByEnd += action;
        } else {
            actionByEnd -= action;
        }
    }

    private void Awake() {
        // Init runs here so the queues and lists exist before any RegisterTask call.
        Init();
    }

    /// <summary>
    /// 初始化数据
    /// </summary>
    public void Init() {
        // Calling Init later drops every subscriber, queued request and task reference, and zeroes
        // the counters.
        actionBySendingWithUwr = null;
        actionBySendingWithOss = null;
        actionByOnceEndWithUwr = null;
        actionByOnceEndWithOss = null;
        actionByEnd = null;

        unityWebRequestTaskList = new List<UnityWebRequestTask>();
        ossClientTaskList = new List<OssClientTask>();
        requestURLQueue = new Queue<string>();
        savePathQueue = new Queue<string>();
        connectionCount = maxConnection = taskCount = 0;
    }

    
    /// <summary>
    /// 注册下载任务
    /// </summary>
    public void RegisterTask(string requestURL, string savePath, int maxConnection) {
        requestURLQueue.Enqueue(requestURL);
        savePathQueue.Enqueue(savePath);
        // Each registration overwrites the cap, so the value from the last RegisterTask call
        // applies to the whole batch.
        this.maxConnection = maxConnection;
        taskCount++;
    }

    /// <summary>
    /// 执行下载请求(用UnityWebRequest下载)
    /// </summary>
    public void ExecuteRequest(Action<UnityWebRequest, int> actionBySending, Action<UnityWebRequest, int> actionByOnceEnd, bool useSave) {
        // With maxConnection zero nothing starts, and the end callback below can fire while
        // requests remain queued.
        while (requestURLQueue.Count > 0 && connectionCount < maxConnection) {
            connectionCount++;

            string requestURL = requestURLQueue.Dequeue();
            string savePath = savePathQueue.Dequeue();
            // Gives a one-based position within the registered batch. With three queued, the first
            // dequeue leaves two, giving 3 - 2 = 1, then 2 and 3.
            int taskNumber = taskCount - requestURLQueue.Count;
            UnityWebRequestTask unityWebRequestTask = new UnityWebRequestTask(requestURL, savePath, taskNumber, useSave, actionBySending, actionByOnceEnd);
            unityWebRequestTaskList.Add(unityWebRequestTask);

            StartCoroutine(unityWebRequestTask.Start());
        }

        // True only when no task is counted as running. Because the loop above increments for
        // every start, this needs the queue empty or the cap at zero.
        if (connectionCount == 0) {
            actionByEnd?.Invoke();
            // Cleared so the end subscribers run once; they must be added again for the next
            // batch.
            actionByEnd = null;
            
            for (int i = 0; i < unityWebRequestTaskList.Count; i++) {
                // Entries are set to null rather than removed, so the list keeps its length and
                // later tasks are appended after the nulls.
                unityWebRequestTaskList[i] = null;
            }
        }
    }

    /// <summary>
    /// 执行下载请求(用Oss下载)
    /// </summary>
    public void ExecuteRequest(Action<OssObject, int> actionBySending, Action<OssObject, int> actionByOnceEnd, bool useSave, EventHandler<StreamTransferProgressArgs> args) {
        while (requestURLQueue.Count > 0 && connectionCount < maxConnection) {
            connectionCount++;
            
            // Credentials are read from the game controller's netData for every task, so netData
            // must be loaded before this call. Each task builds its own client from them.
            string endPoint = GameController.GetInstance().netData.endPoint;
            string accessKeyId = GameController.GetInstance().netData.accessKeyId;
            string accessKeySecret = GameController.GetInstance().netData.accessKeySecret;
            string requestURL = requestURLQueue.Dequeue();
            string savePath = savePathQueue.Dequeue();
            int taskNumber = taskCount - requestURLQueue.Count;
            OssClientTask ossClientTask = new OssClientTask(endPoint, accessKeyId, accessKeySecret, "example-bucket", requestURL, args, savePath, taskNumber, useSave, actionBySending, actionByOnceEnd);
            ossClientTaskList.Add(ossClientTask);
            
            // Not awaited: the download runs on a thread pool task, so this loop continues at once
            // and the per-task callbacks run off Unity's main thread.
            ossClientTask.StartInTask();
        }

        if (connectionCount == 0) {
            actionByEnd?.Invoke();
            actionByEnd = null;
            
            for (int i = 0; i < ossClientTaskList.Count; i++) {
                ossClientTaskList[i] = null;
            }
        }
    }


    public void AddOrRemoveAvatarDownloadCallbackFunc(Action<GameObject, int> func, bool isAdd) {
        if (isAdd) {
            downloadAllAvatarCallback += func;
        } else {
            downloadAllAvatarCallback -= func;
        }
    }

    public void ActionByOnceEndDownloadForAllPlayersAvatar(UnityWebRequest unityWebRequest, int taskNumber) {
        // Starts the parse without awaiting it, so this returns before the avatar exists and the
        // subscribers are called later.
        RuntimeDownloadAllVrm(unityWebRequest, taskNumber);
    }
    

    /// <summary>
    /// Parses the downloaded bytes as a VRM model and hands the resulting GameObject and its
    /// taskNumber to the all-players subscribers. Errors are logged, as on the single-player path.
    /// </summary>
    public async Task RuntimeDownloadAllVrm(UnityWebRequest unityWebRequest, int taskNumber) {
        try {
            IAwaitCaller awaitCaller = new RuntimeOnlyAwaitCaller();
            // Parses the bytes held by the request's download handler, so the request must still
            // hold its data when this runs.
            GameObject vrmObj = (await Vrm10.LoadBytesAsync(unityWebRequest.downloadHandler.data, true, ControlRigGenerationOption.Generate, true, awaitCaller)).gameObject;

            downloadAllAvatarCallback?.Invoke(vrmObj, taskNumber);
        } catch (Exception e) {
            Debug.LogError(e);
        }
    }
    
    
    public void AddOrRemoveAvatarDownloadCallbackFunc1(Action<GameObject, int> func, bool isAdd) {
        if (isAdd) {
            downloadAloneAvatarCallback += func;
        } else {
            downloadAloneAvatarCallback -= func;
        }
    }

    public void ActionByOnceEndDownloadForAlonePlayerAvatar(UnityWebRequest unityWebRequest, int taskNumber) {
        RuntimeDownloadAloneVrm(unityWebRequest, taskNumber);
    }
    

    /// <summary>
    /// Performs the same parse as RuntimeDownloadAllVrm, but the result goes only to the
    /// alone-player subscribers.
    /// </summary>
    public async Task RuntimeDownloadAloneVrm(UnityWebRequest unityWebRequest, int taskNumber) {
        try {
            IAwaitCaller awaitCaller = new RuntimeOnlyAwaitCaller();
            GameObject vrmObj = (await Vrm10.LoadBytesAsync(unityWebRequest.downloadHandler.data, true, ControlRigGenerationOption.Generate, true, awaitCaller)).gameObject;

            downloadAloneAvatarCallback?.Invoke(vrmObj, taskNumber);
        } catch (Exception e) {
            Debug.LogError(e);
        }
    }
}
