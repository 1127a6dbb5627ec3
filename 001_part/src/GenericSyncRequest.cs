/*
 * Sends data from a background thread, always the newest dictionary handed to SetSyncData.
 * SetSyncData copies the caller's entries into a pooled dictionary under dataLock and publishes it
 * in syncData. The thread takes and nulls syncData under the same lock, sends it through a
 * CommonRequest and then returns it to the pool. Only the value waiting at each pass is sent, so
 * earlier values replaced in between never go out. OnMyStart must run before SetSyncData, because
 * it creates the request and starts the thread.
 */
using UnityEngine;
using UnityEngine.Pool;
using System.Collections.Generic;
using System.Threading;

// 通用的数据同步请求脚本，只能用于同属性同方法数据同步的情形，并且只能用于 params byte[] parameter 层 Dictionary<byte, object>格式数据为基础格式的情形。
public class GenericSyncRequest : MonoBehaviour
{
    public string operationCodeName;
    private readonly object dataLock = new object();
    /// <summary>
    /// Dictionaries are cleared on release. Collection checking is on, and the pool retains at most
    /// 10000 idle dictionaries.
    /// </summary>
    private readonly ObjectPool<Dictionary<byte, object>> dataPool = new ObjectPool<Dictionary<byte, object>>(() => new Dictionary<byte, object>(), null, dict => dict.Clear(), null, true, defaultCapacity: 10, maxSize: 10000);
    private Dictionary<byte, object> syncData = null;
    private CommonRequest syncRequest;
    private bool isAlive;
    /// <summary>
    /// Pause in milliseconds between passes; at 0 the thread just yields the rest of its time
    /// slice.
    /// </summary>
    public int sleepTime = 0;

    // 在前端自定义模块调用这个方法强制将同步数据对象定义在生命周期内的某个位置
    public void OnMyStart()
    {
        syncRequest = new CommonRequest()
        {
            operationCodeName = operationCodeName
        };
        syncRequest.MyAwake(); // 注册自定义命令码
        isAlive = true;

        Thread readSyncDataThread = new Thread(SyncData)
        {
            IsBackground = true
        };
        readSyncDataThread.Start();
    }

    // 外部调用，用于设置需要同步的数据
    public void SetSyncData(Dictionary<byte, object> data)
    {
        lock (dataLock)
        {
            Dictionary<byte, object> pooledData = dataPool.Get();
            foreach (var kvp in data)
            {
                pooledData[kvp.Key] = kvp.Value;
            }
            syncData = pooledData;
        }
    }

    // 实际执行线程持续调用同步方法
    private void SyncData()
    {
        while (isAlive)
        {
            Dictionary<byte, object> data = null;
            lock (dataLock)
            {
                if (syncData != null)
                {
                    data = syncData;
                    syncData = null;
                }
            }
            if (data != null)
            {
                syncRequest.DefaultRequest(data);
                // The pool clears the dictionary on release, so the send must not keep a reference
                // to it. The pool is not thread-safe, so it is used under the lock.
                lock (dataLock)
                {
                    dataPool.Release(data);
                }
            }
            Thread.Sleep(sleepTime);
        }
    }
}
