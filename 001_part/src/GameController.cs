/*
 * Persistent singleton that holds the client's shared state: the code tables read from Lua, the
 * NetData connection settings and the voice channel settings. After an update download,
 * UpdateDownloadCallback loads NetData from its bundle, starts Lua and runs the code table script.
 * It then calls InitCodeCollections, which creates the Photon controller or the plain network
 * controller depending on netData. OnThreadCallService can pump the Photon peer from a background
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

public class GameController : SingletonMonobehaviour<GameController> {
    /// <summary>
    /// 指令码集合
    /// </summary>
    public Dictionary<string, byte> operationCodeDict;
    /// <summary>
    /// 事件码集合
    /// </summary>
    public Dictionary<string, byte> eventCodeDict;
    /// <summary>
    /// 参数码集合
    /// </summary>
    public Dictionary<string, byte> parameterCodeDict;
    /// <summary>
    /// 返回码集合
    /// </summary>
    public Dictionary<string, short> returnCodeDict;

    /// <summary>
    /// 网络连接端口信息
    /// </summary>
    public NetData netData;

    /// <summary>
    /// Set at the end of UpdateDownloadCallback, once NetData and the code tables are in place.
    /// </summary>
    public bool checkedForUpdate;
    /// <summary>
    /// Keeps the OnThreadCallService loop running; setting it false ends the loop after at most one
    /// more 30 ms sleep.
    /// </summary>
    public bool isAlive;

    public AgoraController agoraController;

    /// <summary>
    /// 声网ID
    /// </summary>
    public string agoraAppId;
    /// <summary>
    /// 声网房间名
    /// </summary>
    public string agoraChannelName;
    /// <summary>
    /// 声网Token
    /// </summary>
    public string agoraToken;
    /// <summary>
    /// 声网Uid
    /// </summary>
    public int agoraUid;
    /// <summary>
    /// 声网屏幕共享Uid
    /// </summary>
    public int agoraScreenShareUid;

    protected override void Awake() {
        base.Awake();
        DontDestroyOnLoad(this.gameObject);
        //单例模式：第二次及之后生成该对象的时候需要删除
        if (GameController.GetInstance() != this) {
            Destroy(this.gameObject);
            return;
        }
    }

    private void Start() {
        // GameObject.Find returns null when no active object is named Canvas, and reading
        // transform then throws.
        Transform canvasTransform = GameObject.Find("Canvas").transform;
        // Passing worldPositionStays false keeps the panel's own layout relative to the canvas
        // rather than its world position.
        Instantiate(Resources.Load<GameObject>("DownloadPanel"), canvasTransform, false);
    }

    /// <summary>
    /// 初始化指令码集合和自定义码集合
    /// </summary>
    public void InitCodeCollections() {
        // These Lua globals exist only after the CodeCollections file has run, as
        // UpdateDownloadCallback arranges.
        operationCodeDict = SingletonMonobehaviour<LuaController>.GetInstance().Global.Get<Dictionary<string, byte>>("OperationCode");
        eventCodeDict = SingletonMonobehaviour<LuaController>.GetInstance().Global.Get<Dictionary<string, byte>>("EventCode");
        parameterCodeDict = SingletonMonobehaviour<LuaController>.GetInstance().Global.Get<Dictionary<string, byte>>("ParameterCode");
        returnCodeDict = SingletonMonobehaviour<LuaController>.GetInstance().Global.Get<Dictionary<string, short>>("ReturnCode");

        // All four tables must be present before any network controller is created.
        if (operationCodeDict != null && eventCodeDict != null && parameterCodeDict != null && returnCodeDict != null) {
            if (netData.isPhotonServer) {
                // A controller is created only if none exists. AddComponent runs its Awake, which
                // registers the singleton before Init is called on it.
                if (PhotonController.GetInstance() == null) {
                    new GameObject("PhotonController").AddComponent<PhotonController>();
                    PhotonController.GetInstance().Init();
                }
            } else {
                if (NetController.GetInstance() == null) {
                    new GameObject("NetController").AddComponent<NetController>();
                    NetController.GetInstance().Init();
                }
            }
        } else {
            Debug.Log("缺少下载文件");
        }
    }

    /// <summary>
    /// 有关更新下载的回调方法
    /// </summary>
    public void UpdateDownloadCallback() {
        //读取NetData数据，初始化Lua文件，生成指令码表
        Thread.Sleep(500);
        // NetData must be loaded first, because InitCodeCollections reads netData.isPhotonServer
        // and the created controller reads its server address.
        netData = SingletonMonobehaviour<AssetBundleController>.GetInstance().LoadRes<NetData>("netdata", "NetData");
        SingletonMonobehaviour<LuaController>.GetInstance().Init();
        SingletonMonobehaviour<LuaController>.GetInstance().DoLuaFile("CodeCollections");
        SingletonMonobehaviour<GameController>.GetInstance().InitCodeCollections();

        checkedForUpdate = true;
    }

    public void AgoraControllerJoinChannelCallback() {
        SingletonMonobehaviour<LuaController>.GetInstance().Global.Get<System.Action>("AgoraControllerJoinChannelCallback").Invoke();
    }

    public void OnThreadCallService() {
        Task.Run(() => {
            isAlive = true;
            while (isAlive) {
                // The null-conditional call lets the loop idle until a PhotonController exists.
                // Each OnThreadCallService call starts another loop sharing isAlive.
                PhotonController.GetInstance()?.CallService();
                Thread.Sleep(30);
            }
        });
    }
}
