/*
 * Owns the Photon peer connection and routes what it receives to Lua. Init connects over UDP using
 * the address from GameController.netData and binds the two Lua response handlers. After that,
 * each Service call, whether from Update or from GameController's background loop, dispatches
 * incoming events and operation responses to those handlers. Request and event objects register in
 * dictionaries keyed by their byte codes.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class PhotonController : SingletonMonobehaviour<PhotonController>, IPhotonPeerListener {
    /// <summary>
    /// Photon网络调用类
    /// </summary>
    public PhotonPeer photonPeer;

    /// <summary>
    /// 事件的回调方法
    /// </summary>
    private Action<EventData> eventResponseInLua;

    /// <summary>
    /// 指令的回调方法
    /// </summary>
    private Action<OperationResponse> operationResponseInLua;

    /// <summary>
    /// 指令集合
    /// </summary>
    public Dictionary<byte,BaseRequest> requestDict = new Dictionary<byte, BaseRequest>();

    /// <summary>
    /// 接收事件集合
    /// </summary>
    public Dictionary<byte,BaseEvent> eventDict = new Dictionary<byte, BaseEvent>();

    /// <summary>
    /// 当前连接状态
    /// </summary>
    public StatusCode currentStatus;

    protected override void Awake() {
        base.Awake();
        DontDestroyOnLoad(this.gameObject);
        //单例模式：第二次及之后生成该对象的时候需要删除
        if (PhotonController.GetInstance() != this) {
            Destroy(this.gameObject);
            return;
        }
    }

    /// <summary>
    /// 初始化Photon数据
    /// </summary>
    public void Init() {
        //使用Udp协议
        photonPeer = new PhotonPeer(this, ConnectionProtocol.Udp);
        //连接服务器，第一个参数为服务器Ip和端口号，第二个参数为应用程序名称
        photonPeer.Connect(GameController.GetInstance().netData.serverIpAddress + ":" + GameController.GetInstance().netData.serverPort, GameController.GetInstance().netData.appName);
        
        //调用EventController.lua，给回调方法赋值
        SingletonMonobehaviour<LuaController>.GetInstance().DoLuaFile("Controller/EventController");
        // EventController.lua must define EventResponseInLua; if it does not, this field stays
        // null and OnEvent throws on the first event.
        eventResponseInLua = SingletonMonobehaviour<LuaController>.GetInstance().Global.Get<Action<EventData>>("EventResponseInLua");
        
        //调用RequestController.lua，给回调方法赋值
        SingletonMonobehaviour<LuaController>.GetInstance().DoLuaFile("Controller/RequestController");
        // The same holds for OperationResponseInLua and OnOperationResponse.
        operationResponseInLua = SingletonMonobehaviour<LuaController>.GetInstance().Global.Get<Action<OperationResponse>>("OperationResponseInLua");
    }
    
    /// <summary>
    /// Update uses photonPeer, so Init must run before the first frame after this component is
    /// added; InitCodeCollections calls it right after AddComponent.
    /// </summary>
    void Update() {
        //相当于客户端的心跳包，告诉服务器端自己的状态
        photonPeer.Service();
    }

    void OnDestroy() {
        photonPeer.Disconnect();
    }

    /// <summary>
    /// 这几个方法相当于Photon提供订阅模式的回调方法
    /// </summary>
    public void DebugReturn(DebugLevel level, string message) {
        Debug.Log(level.ToString() + message);
    }

    public void OnStatusChanged(StatusCode statusCode) {
        // Only these three statuses are stored; any other change leaves currentStatus at its
        // previous value.
        if (statusCode == StatusCode.DisconnectByServerTimeout || statusCode == StatusCode.TimeoutDisconnect || statusCode == StatusCode.Connect) {
            currentStatus = statusCode;
        }
    }
    
    public void CallService() {
        // Lets GameController's background loop pump the peer; the listener callbacks below then
        // run on that worker thread.
        photonPeer.Service();
    }

    /// <summary>
    /// 通知客户端的同步数据
    /// </summary>
    /// <param name="eventData"></param>
    public void OnEvent(EventData eventData) {
        // Runs inside Service. eventDict is not consulted, so every event goes to the Lua handler.
        eventResponseInLua(eventData);
    }
    
    /// <summary>
    /// 服务器自己的请求对象
    /// </summary>
    /// <param name="operationResponse"></param>
    public void OnOperationResponse(OperationResponse operationResponse) {
        operationResponseInLua(operationResponse);
    }

    /// <summary>
    /// 将BaseRequest类型的对象添加到集合中
    /// </summary>
    /// <param name="baseRequest"></param>
    public void AddRequest(BaseRequest baseRequest) {
        // Dictionary.Add throws if a request with the same operation code is already registered,
        // so remove the old one before replacing it.
        requestDict.Add(baseRequest.operationCode, baseRequest);
    }
    
    /// <summary>
    /// 将BaseRequest类型的对象从集合中移除
    /// </summary>
    /// <param name="baseRequest"></param>
    public void RemoveRequest(BaseRequest baseRequest) {
        // Removes by code, so it also removes another request registered under the same code. An
        // absent code is ignored.
        requestDict.Remove(baseRequest.operationCode);
    }

    /// <summary>
    /// 将BaseEvent类型的对象添加到集合中
    /// </summary>
    /// <param name="baseEvent"></param>
    public void AddEvent(BaseEvent baseEvent) {
        // Follows the same rule as AddRequest, keyed by event code: a duplicate code throws.
        eventDict.Add(baseEvent.eventCode, baseEvent);
    }
    
    /// <summary>
    /// 将BaseEvent类型的对象从集合中移除
    /// </summary>
    /// <param name="baseEvent"></param>
    public void RemoveEvent(BaseEvent baseEvent) {
        eventDict.Remove(baseEvent.eventCode);
    }
}
