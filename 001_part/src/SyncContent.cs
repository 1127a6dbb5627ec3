using UnityEngine;
using UnityEngine.Pool;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading;

// 手动定制线程类，实现循环同步数据
public class SyncContent : MonoBehaviour
{
    /// <summary>
    /// Other code writes these JSON strings. The thread sends each non-empty value and then clears
    /// it unless a newer one was written meanwhile, so a value goes out once.
    /// </summary>
    public string syncPositionDataJsonStr = "";
    public string syncAnimationdataJsonStr = "";
    private CommonRequest syncPositionRequest;
    private CommonRequest syncAnimationRequest;
    public int sleepTime = 0;
    private bool isAlive;


    // 在前端自定义模块调用这个方法强制将同步数据定义在你想要的生命周期内的某个位置
    public void OnMyStart()
    {
        syncPositionRequest = new CommonRequest()
        {
            operationCodeName = "OpCode_SyncPosition"
        };
        syncAnimationRequest = new CommonRequest()
        {
            operationCodeName = "OpCode_SyncAnimation"
        };
        syncPositionRequest.MyAwake(); // 注册自定义命令码
        syncAnimationRequest.MyAwake();
        isAlive = true;

        // One background thread sends position, then animation, on every pass. It stops after
        // OnDestroy sets isAlive to false.
        Thread thread = new Thread(() =>
        {
            while (isAlive)
            {
                SyncPosition();
                SyncAnimation();
                Thread.Sleep(sleepTime);
            }
        })
        {
            IsBackground = true
        };
        thread.Start();
    }

    private void OnDestroy()
    {
        isAlive = false;
    }

    // 同步位置
    private void SyncPosition()
    {
        string json = syncPositionDataJsonStr;
        if (string.IsNullOrEmpty(json))
        {
            return;
        }
        // parameterCodeDict must contain "SyncPositionData", or the lookup throws on the
        // background thread.
        Dictionary<byte, object> data = new Dictionary<byte, object>() { { SingletonMonobehaviour<GameController>.GetInstance().parameterCodeDict["SyncPositionData"], json } };
        syncPositionRequest.DefaultRequest(data);
        // Cleared only if no newer value was written during the send.
        Interlocked.CompareExchange(ref syncPositionDataJsonStr, "", json);
    }

    // 同步动画
    private void SyncAnimation()
    {
        string json = syncAnimationdataJsonStr;
        if (string.IsNullOrEmpty(json))
        {
            return;
        }
        // parameterCodeDict must contain "SyncAnimationData" as well.
        Dictionary<byte, object> data = new Dictionary<byte, object>() { { SingletonMonobehaviour<GameController>.GetInstance().parameterCodeDict["SyncAnimationData"], json } };
        syncAnimationRequest.DefaultRequest(data);
        // Cleared only if no newer value was written during the send.
        Interlocked.CompareExchange(ref syncAnimationdataJsonStr, "", json);
    }
}
