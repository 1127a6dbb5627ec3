/*
 * Runs one TCP connection to the server and moves messages between it and Lua handlers. Init opens
 * the socket and starts an asynchronous connect, and ConnectCallback then starts a receive loop.
 * In that loop ReceiveCallback and OnReceiveData cut framed messages out of readBuff and queue
 * them under a lock. Update drains that queue on the main thread, passing events and responses to
 * Lua and ping replies to OnPongResponse. Outgoing requests wait in writeQueue: a new send starts
 * only when the queue was empty, and SendCallback carries on with the rest. Socket callbacks
 * report failure by setting isConnectionError, which Update turns into onClose.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using UnityEngine;

/// <summary>
/// Message pushed by the server. Its public properties become the JSON body, with Parameters keyed
/// by byte codes.
/// </summary>
public class EventData : MessageTranslator {
    #region Fields
    public byte EventCode { get; set; }
    public Dictionary<byte, object> Parameters { get; set; }

    public EventData() { }
    public EventData(byte eventCode, Dictionary<byte, object> parameters)
    {
        this.EventCode = eventCode;
        this.Parameters = parameters;
    }
    public EventData(byte eventCode)
    {
        this.EventCode = eventCode;
    }
    #endregion
}
/// <summary>
/// Message built by SendOperationRequest. OperationCode and Parameters form its JSON body.
/// </summary>
public class OperationRequest : MessageTranslator {
    #region Fields
    public byte OperationCode { get; set; }
    public Dictionary<byte, object> Parameters { get; set; }
    public OperationRequest() { }
    public OperationRequest(byte operationCode, Dictionary<byte, object> parameters)
    {
        this.OperationCode = operationCode;
        this.Parameters = parameters;
    }
    public OperationRequest(byte operationCode)
    {
        this.OperationCode = operationCode;
    }
    #endregion
}
/// <summary>
/// Reply to a request. A reply whose OperationCode is the ping code is handled in C# and not passed
/// to Lua; ReturnCode is set by no constructor here.
/// </summary>
public class OperationResponse : MessageTranslator {
    #region Fields
    public byte OperationCode { get; set; }
    public short ReturnCode { get; set; }
    public Dictionary<byte, object> Parameters { get; set; }
    public OperationResponse() { }
    public OperationResponse(byte operationCode, Dictionary<byte, object> parameters)
    {
        this.OperationCode = operationCode;
        this.Parameters = parameters;
    }
    public OperationResponse(byte operationCode)
    {
        this.OperationCode = operationCode;
    }
    #endregion
}

public class NetController : SingletonMonobehaviour<NetController> {
    public Socket socket;
    public ByteArray readBuff;
    public Queue<ByteArray> writeQueue;
    /// <summary>
    /// Filled by OnReceiveData on the socket's callback thread and drained by MsgUpdate on the main
    /// thread. Both of them lock the list itself.
    /// </summary>
    List<MessageTranslator> messageTranslatorList = new List<MessageTranslator>();
    int msgCount = 0;
    /// <summary>
    /// Caps how many queued messages MsgUpdate dispatches per frame; the rest wait for later
    /// frames.
    /// </summary>
    int MAX_MESSAGE_FIRE = 10;
    public bool isConnectiing = false;
    public bool isClosing = false;
    public float lastPingTime = 0;
    public float lastPongTime = 0;
    #region Interface With Lua
    Action<EventData> eventResponseInLua;
    Action<OperationResponse> operationResponseInLua;
    #endregion
    #region
    /// <summary>
    /// Set by socket callbacks and by Close. Update raises onClose on the main thread and clears
    /// the flag, so one onClose follows each time the flag is seen set.
    /// </summary>
    bool isConnectionError = false;
    #endregion
    public Action onClose;
    #region Ping
    public bool isUsePing = true;
    /// <summary>
    /// Seconds, compared with Time.time. With 30, a ping goes out every 30 s and the link closes
    /// after 300 s without a pong.
    /// </summary>
    public int pingInterval = 30;
    #endregion
    
    #region Request
    public Dictionary<byte, BaseRequest> requestDict = new Dictionary<byte, BaseRequest>();
    private CommonRequest pingRequest;
    #endregion
    #region Event
    public Dictionary<byte, BaseEvent> eventDict = new Dictionary<byte, BaseEvent>();
    #endregion

    /// <summary>
    /// The first instance survives scene loads, and any later copy destroys its own GameObject.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        DontDestroyOnLoad(this.gameObject);
        if(SingletonMonobehaviour<NetController>.GetInstance() != this)
        {
            GameObject.Destroy(this.gameObject);
            return;
        }
    }
    /// <summary>
    /// Builds the ping request once, by its operation code name, for PingUpdate to reuse.
    /// </summary>
    void Start() {
        pingRequest = new CommonRequest()
        {
            operationCodeName = "OpCode_Ping"
        };
        pingRequest.MyAwake();
    }
    private void Update()
    {
        MsgUpdate();
        PingUpdate();
        // Socket callbacks only set the flag, so onClose handlers run here on the main thread.
        if(isConnectionError){
            onClose?.Invoke();
            isConnectionError = false;
        }
    }
    /// <summary>
    /// Does nothing while connected or connecting. Otherwise it replaces the socket, the buffers
    /// and the inbound queue, so anything left from an earlier connection is dropped.
    /// </summary>
    public void Init()
    {
        if(socket != null && socket.Connected)
        return;
        if(isConnectiing)
        return;
        
        messageTranslatorList = new List<MessageTranslator>();
        msgCount = 0;
        isClosing = false;
        socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        readBuff = new ByteArray(1024);
        writeQueue = new Queue<ByteArray>();
        isConnectiing = false;
        // Backdating both times makes the first PingUpdate send a ping at once (dropped if the
        // connect has not finished; the next goes out pingInterval later), and keeps the pong
        // timeout from firing before the server replies.
        lastPingTime = Time.time - pingInterval;
        lastPongTime = Time.time - pingInterval;

        socket.NoDelay = true;
        isConnectiing = true;
        isConnectionError = false;
        NetData netData = SingletonMonobehaviour<AssetBundleController>.GetInstance().LoadRes<NetData>("netdata", "NetData");
        // Returns at once; ConnectCallback runs when the attempt ends.
        socket.BeginConnect(netData.serverIpAddress, netData.serverPort, ConnectCallback, socket);
        #region Interface With Lua
        // Runs the two Lua controller scripts and fetches the global functions that OnEvent and
        // OnOperationResponse call.
        SingletonMonobehaviour<LuaController>.GetInstance().DoLuaFile("Controller/EventController");
        eventResponseInLua = SingletonMonobehaviour<LuaController>.GetInstance().Global.Get<System.Action<EventData>>("EventResponseInLua");
        SingletonMonobehaviour<LuaController>.GetInstance().DoLuaFile("Controller/RequestController");
        operationResponseInLua = SingletonMonobehaviour<LuaController>.GetInstance().Global.Get<System.Action<OperationResponse>>("OperationResponseInLua");
        #endregion
    }
    /// <summary>
    /// On success, the first receive fills readBuff from writeIndex for Remain bytes. A failed
    /// connect only sets the flags and leaves Update to raise onClose.
    /// </summary>
    void ConnectCallback(IAsyncResult asyncResult)
    {
        try{
            Socket socket = (Socket)asyncResult.AsyncState;
            socket.EndConnect(asyncResult);
            Debug.Log("Socket Connect Successed.");
            isConnectiing = false;
            socket.BeginReceive(readBuff.bytes, readBuff.writeIndex, readBuff.Remain, 0, ReceiveCallback, socket);
        }
        catch(SocketException ex)
        {
            Debug.Log("Socket Connect failed "+ex.ToString());
            isConnectiing = false;
            isConnectionError = true;
        }
    }
    /// <summary>
    /// Pending writes put the close off: isClosing blocks new sends, and SendCallback closes the
    /// socket once the queue is empty.
    /// </summary>
    public void Close()
    {
        if(socket == null || !socket.Connected)
        return;
        if(isConnectiing)
        return;
        //还有数据发送
        if(writeQueue.Count > 0)
        {
            isClosing = true;
        }
        else{
            Debug.Log("Close");
            socket.Close();
            // Setting the flag makes Update invoke onClose for a close asked for here as well.
            isConnectionError = true;
        }
    }
    /// <summary>
    /// Runs on the socket's callback thread. Each call takes in what arrived, parses any complete
    /// frames and starts the next receive. An ObjectDisposedException, as from a socket closed
    /// while a receive is pending, ends the loop without setting the error flag.
    /// </summary>
    void ReceiveCallback(IAsyncResult asyncResult)
    {
        try{
            Socket socket = (Socket)asyncResult.AsyncState;
            int count = socket.EndReceive(asyncResult);
            // Zero bytes read means the peer has closed its side.
            if(count == 0)
            {
                Close();
                return;
            }
            readBuff.writeIndex += count;
            OnReceiveData();
            // With fewer than 8 free bytes, the buffer is compacted and doubled (for example 1024
            // to 2048) before more data is asked for.
            if(readBuff.Remain < 8){
                readBuff.MoveBytes();
                readBuff.ReSize(readBuff.Length * 2);
            }
            socket.BeginReceive(readBuff.bytes, readBuff.writeIndex, readBuff.Remain, 0, ReceiveCallback, socket);
        }
        catch(SocketException ex)
        {
            Debug.LogWarning("Socket Receive failed "+ex.ToString());
            isConnectionError = true;
        }
        catch(ObjectDisposedException)
        {
        }
    }
    /// <summary>
    /// Frame layout is a 2-byte little-endian length, then a name frame from EncodeName, then the
    /// JSON body. The length covers the name frame plus the body. For the 16-byte name
    /// "OperationRequest" and a 40-byte body, bodyLength is 58, nameCount is 18 and bodyCount is
    /// 40.
    /// </summary>
    public void OnReceiveData()
    {
        try{
            if(readBuff.Length <= 2)
            return;
            int readIndex = readBuff.readIndex;
            byte[] bytes = readBuff.bytes;
            ushort bodyLength = (ushort)((bytes[readIndex+1] << 8) | bytes[readIndex]);
            // Waits for the whole frame; the bytes stay in readBuff until a later receive
            // completes it.
            if(readBuff.Length < bodyLength + 2)
            return;
            readBuff.readIndex += 2;
            int nameCount;
            string protoName = MessageTranslator.DecodeName(readBuff.bytes, readBuff.readIndex, out nameCount);
            if(protoName == ""){
                Debug.Log("OnReceiveData MsgBase.DecodeName failed.");
                return;
            }
            readBuff.readIndex += nameCount;
            int bodyCount = bodyLength - nameCount;
            MessageTranslator messageTranslator = MessageTranslator.Decode(protoName, readBuff.bytes, readBuff.readIndex, bodyCount);
            readBuff.readIndex += bodyCount;
            readBuff.CheckAndMoveBytes();
            lock(messageTranslatorList){
                messageTranslatorList.Add(messageTranslator);
                msgCount ++;
            }
            //处理粘包
            if(readBuff.Length > 2){
                // Recurses while more than two bytes remain. An incomplete next frame returns at
                // the length check and waits for more data.
                OnReceiveData();
            }
        }
        catch(SocketException ex)
        {
            Debug.LogWarning("On Rective Data failed "+ ex.ToString());
            isConnectionError = true;
        }
    }
    /// <summary>
    /// Drops the request without notice when not connected or when a close is pending.
    /// </summary>
    public void SendOperationRequest(byte opCode, Dictionary<byte, object> data)
    {
        if(socket == null || !socket.Connected || isClosing)
        return;
        try{
            string protoName = "OperationRequest";
            OperationRequest operationRequest = new OperationRequest(opCode, data);
            byte[] nameBytes = MessageTranslator.EncodeName(protoName);
            byte[] bodyBytes = MessageTranslator.Encode(operationRequest);
            // Same layout as OnReceiveData reads: the name frame is 18 bytes, so a 40-byte body
            // gives len 58 and sends 60 bytes.
            int len = nameBytes.Length + bodyBytes.Length;
            byte[] sendBytes = new byte[2 + len];
            sendBytes[0] = (byte)(len % 256);
            sendBytes[1] = (byte)(len / 256);
            Array.Copy(nameBytes, 0, sendBytes, 2, nameBytes.Length);
            Array.Copy(bodyBytes, 0, sendBytes, 2 + nameBytes.Length, bodyBytes.Length);
            ByteArray ba = new ByteArray(sendBytes);
            int count = 0;
            lock(writeQueue){
                writeQueue.Enqueue(ba);
                count = writeQueue.Count;
            }
            // A count of 1 means no send was in flight, so this call starts one. Otherwise
            // SendCallback reaches this entry after the ones ahead of it.
            if(count == 1){
                socket.BeginSend(sendBytes, 0, sendBytes.Length, 0, SendCallback, socket);
            }
        }
        catch(SocketException ex)
        {
            Debug.LogWarning(ex.ToString());
            lock(writeQueue){
                writeQueue.Clear();
            }
            isConnectionError = true;
        }
    }
    /// <summary>
    /// Handles partial sends. The head entry's readIndex moves on by the bytes sent and the rest is
    /// sent again until nothing is left; then the entry is dequeued and the next one starts. If the
    /// queue empties while a close is pending, the socket is closed here.
    /// </summary>
    public void SendCallback(IAsyncResult asyncResult)
    {
        try{
            // A socket that is no longer connected ends the send chain and leaves the queue as it
            // is.
            if(!(asyncResult.AsyncState is Socket socket) || !socket.Connected)
            return;
            int count = socket.EndSend(asyncResult);
            ByteArray ba = null;
            lock(writeQueue){
                if(writeQueue.Count > 0){
                    ba = writeQueue.Peek();
                }
            }
            if(ba != null){
                ba.readIndex += count;
                //写完整个包
                if(ba.Length == 0){
                    lock(writeQueue){
                        writeQueue.Dequeue();
                        ba = writeQueue.Count > 0 ? writeQueue.Peek() : null; 
                    }
                }
                if(ba != null){
                    socket.BeginSend(ba.bytes, ba.readIndex, ba.Length, 0, SendCallback, socket);
                }
                else if(isClosing){
                    socket.Close();
                    isConnectionError = true;
                }
            }
        }
        catch(SocketException ex)
        {
            Debug.LogWarning(ex.ToString());
            isConnectionError = true;
        }
        catch(Exception ex){
            Debug.LogError($"[NetController.SendCallback] Unexpected exception: {ex}");
            isConnectionError = true;
        }
    }
    public void MsgUpdate()
    {
        // msgCount is read here without the lock, so the queue check below is the real guard.
        if(msgCount == 0)
        return;
        // Takes the oldest entries first. A null entry, as Decode returns for an unknown name, is
        // removed and stops this frame's loop.
        for(int i = 0;i < MAX_MESSAGE_FIRE;i ++){
            MessageTranslator messageTranslator = null;
            lock(messageTranslatorList){
                if(messageTranslatorList.Count > 0){
                    messageTranslator = messageTranslatorList[0];
                    messageTranslatorList.RemoveAt(0);
                    msgCount --;
                }
            }
            if(messageTranslator == null)
            break;
            // Entries of any other type, such as a received OperationRequest, are removed without
            // being handled.
            if(messageTranslator is EventData eventData)
            OnEvent(eventData);
            else if(messageTranslator is OperationResponse operationResponse)
            OnOperationResponse(operationResponse);
        }
    }
    void PingUpdate()
    {
        if(!isUsePing)
        return;
        if(Time.time - lastPingTime > pingInterval){
            Dictionary<byte, object> requestParams = new Dictionary<byte, object>();
            // The ping carries one parameter whose key comes from GameController's parameter code
            // table.
            requestParams.Add(SingletonMonobehaviour<GameController>.GetInstance().parameterCodeDict["Ping"], "Ping_VirtualMuseum");
            pingRequest.DefaultRequest(requestParams);
            lastPingTime = Time.time;
        }
        // No pong for ten ping intervals (300 s by default) closes the connection. Close ignores a
        // socket that is not connected or is still connecting.
        if(Time.time - lastPongTime > pingInterval * 10){
            Close();
        }
    }

    void OnPongResponse()
    {
        lastPongTime = Time.time;
        Debug.Log("Pong");
    }
    public void OnEvent(EventData eventData){
        // A disconnect event closes the link but is still passed on to Lua.
        if(eventData.EventCode == SingletonMonobehaviour<GameController>.GetInstance().eventCodeDict["EventCode_OnDisconnect"])
        {
            Close();
        }
        eventResponseInLua.Invoke(eventData);
    }
    public void OnOperationResponse(OperationResponse operationResponse){
        
        // Ping replies refresh lastPongTime and never reach Lua.
        if(operationResponse.OperationCode == SingletonMonobehaviour<GameController>.GetInstance().operationCodeDict["OpCode_Ping"])
        {
            OnPongResponse();
            return;
        }
        operationResponseInLua.Invoke(operationResponse);
    }
    /// <summary>
    /// Dictionary.Add throws if a request with the same operation code is already registered.
    /// Removing a code that isn't there does nothing.
    /// </summary>
    public void AddRequest(BaseRequest baseRequest)
    {
        requestDict.Add(baseRequest.operationCode, baseRequest);
    }
    public void RemoveRequest(BaseRequest baseRequest)
    {
        requestDict.Remove(baseRequest.operationCode);
    }
    /// <summary>
    /// Same rules as requests, keyed by event code.
    /// </summary>
    public void AddEvent(BaseEvent baseEvent)
    {
        eventDict.Add(baseEvent.eventCode, baseEvent);
    }
    public void RemoveEvent(BaseEvent baseEvent)
    {
        eventDict.Remove(baseEvent.eventCode);
    }
}
