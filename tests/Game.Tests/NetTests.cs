/*
 * The tests build a scene by writing an asset bundle manifest, a netdata bundle and three Lua
 * scripts into a fresh temporary data folder, then run GameController's start-up step. After that,
 * NetController or PhotonController is reached through GetInstance. The TCP tests play the server
 * themselves: Frame builds length-prefixed frames for the client, and ReadRequest parses what the
 * client sends. The Photon tests use a second PhotonPeer (Watcher) that sees the game's requests
 * as events. Lua globals (Answers, Events, LastAnswer, LastEvent) show what reached Lua, and
 * frames are pumped with Player.Frame or Player.RunUntil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using UnityEngine;
using Xunit;

// TCP connection (NetController over the game server stand-in or a raw listener), Photon connection,
// requests and sync senders, GameController.OnThreadCallService.
public class NetTests
{
    // The scene after the update check (bundles with NetData, Lua files), then GameController's own start-up.
    static GameController Join(int port, bool photon)
    {
        // Each call starts from Player.Reset and a data path with a new GUID, so files written by
        // one test cannot be read by another.
        Player.Reset();
        Application.SetDataPath(Path.Combine(Path.GetTempPath(), "NetTests" + Guid.NewGuid().ToString("N")));
        // CodeCollections.lua sets the codes the asserts rely on: OpCode_Chat 2 and OpCode_Ping 1,
        // ParameterCode Text 4 (the key used by Text) and Ping 1, and EventCode_OnDisconnect 9.
        // The two controller scripts count each call and keep its argument.
        var files = new Dictionary<string, string>
        {
            ["StandaloneWindows"] = "{'AssetBundleManifest': {'type': 'AssetBundleManifest'}}",
            ["netdata"] = "{'NetData': {'type': 'NetData', 'serverIpAddress': '127.0.0.1', 'serverPort': " + port + ", 'appName': 'Museum', 'isPhotonServer': " + (photon ? "true" : "false") + "}}",
            ["Lua/CodeCollections.lua"] = "OperationCode = {OpCode_Ping = 1, OpCode_Chat = 2, OpCode_SyncPosition = 3, OpCode_SyncAnimation = 4, OpCode_Sync = 5}\n" +
                "EventCode = {EventCode_OnDisconnect = 9}\nParameterCode = {Ping = 1, SyncPositionData = 2, SyncAnimationData = 3, Text = 4}\nReturnCode = {Ok = 0}",
            ["Lua/Controller/EventController.lua"] = "Events = 0\nfunction EventResponseInLua(e) Events = Events + 1; LastEvent = e end",
            ["Lua/Controller/RequestController.lua"] = "Answers = 0\nfunction OperationResponseInLua(r) Answers = Answers + 1; LastAnswer = r end",
        };
        foreach (var file in files)
        {
            string path = Path.Combine(Application.streamingAssetsPath, file.Key);
            // Keys such as "Lua/Controller/EventController.lua" have subfolders, and
            // File.WriteAllText does not create missing folders.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file.Value);
        }
        // The AssetBundleController and LuaController objects are created before the
        // GameController, so they already exist when UpdateDownloadCallback runs.
        new GameObject("AssetBundleController").AddComponent<AssetBundleController>();
        new GameObject("LuaController").AddComponent<LuaController>();
        var game = new GameObject("GameController").AddComponent<GameController>();
        game.enabled = false; // its Start shows the download panel, not used here
        // The start-up continues by calling the callback directly, as if the update check had just
        // finished.
        game.UpdateDownloadCallback();
        return game;
    }

    /// <summary>
    /// Reads a global from the Lua state, such as the counters and the last argument stored by the
    /// two controller scripts.
    /// </summary>
    static T Lua<T>(string name) => LuaController.GetInstance().Global.Get<T>(name);

    /// <summary>
    /// MyAwake registers the request under its code, which is looked up through the Lua tables, so
    /// Join must have run first.
    /// </summary>
    static CommonRequest Request(string codeName)
    {
        var request = new CommonRequest { operationCodeName = codeName };
        request.MyAwake();
        return request;
    }

    /// <summary>
    /// The prefix is two bytes, low byte first, and counts the name and body but not itself. For
    /// example, 300 bytes give 44 and 1. This matches ReadUInt16 in ReadRequest, so only lengths
    /// below 65536 fit.
    /// </summary>
    static byte[] Frame(string name, byte[] body)
    {
        byte[] all = MessageTranslator.EncodeName(name).Concat(body).ToArray();
        return new[] { (byte)(all.Length % 256), (byte)(all.Length / 256) }.Concat(all).ToArray();
    }

    /// <summary>
    /// Code 4 is ParameterCode.Text in the Lua tables, and the Lua handlers are read back through
    /// the same key.
    /// </summary>
    static Dictionary<byte, object> Text(object text) => new Dictionary<byte, object> { { 4, text } };

    static byte[] Event(byte code, string text = "") => Frame("EventData", MessageTranslator.Encode(new EventData(code, Text(text))));

    // One frame as the server reads it; EndOfStreamException once the client has closed.
    static OperationRequest ReadRequest(NetworkStream stream)
    {
        // The reader is never disposed, because disposing a BinaryReader closes its stream.
        // ReadUInt16 throws EndOfStreamException once the client has closed and nothing is left.
        var reader = new BinaryReader(stream);
        byte[] frame = reader.ReadBytes(reader.ReadUInt16());
        // nameCount is the number of bytes the encoded name takes, and the body is decoded from
        // the bytes after it.
        string name = MessageTranslator.DecodeName(frame, 0, out int nameCount);
        return (OperationRequest)MessageTranslator.Decode(name, frame, nameCount, frame.Length - nameCount);
    }

    // True once onClose has run on this, the main, thread.
    static Func<bool> ClosedOnMainThread(NetController net)
    {
        // Managed thread ids are positive, so a value of 0 means onClose has not run yet.
        // Assigning onClose replaces any earlier handler, so the check must be created again after
        // Init.
        int main = Thread.CurrentThread.ManagedThreadId, on = 0;
        net.onClose = () => on = Thread.CurrentThread.ManagedThreadId;
        return () => on == main;
    }

    [Fact]
    public void TcpRequestReachesGameServerAndAnswersAndEventsReachLua()
    {
        // The server is built with port 0, and the game connects to whatever server.Port reports.
        var server = new GameServer.Server(0);
        server.Start();
        try
        {
            Join(server.Port, false);
            NetController net = NetController.GetInstance();
            // The wait lasts up to 5000 ms and ends once isConnectiing turns false.
            Assert.True(SpinWait.SpinUntil(() => !net.isConnectiing, 5000));
            // start is taken before the ping wait, so any pong handled from now on sets
            // lastPongTime to at least this value.
            float start = Time.time;
            Func<bool> closed = ClosedOnMainThread(net);
            // The first ping goes out at once; its answer sets lastPongTime and never reaches Lua.
            Assert.True(Player.RunUntil(() => net.lastPongTime >= start, 5));

            Request("OpCode_Chat").DefaultRequest(Text("hello"));
            // The server answers the chat with the same text, which Lua stores as LastAnswer.
            Assert.True(Player.RunUntil(() => Lua<int>("Answers") == 1, 5));
            Assert.Equal("hello", Lua<OperationResponse>("LastAnswer").Parameters[4]);

            // Another client's request comes to this one as an event.
            using (var other = new TcpClient("127.0.0.1", server.Port))
            {
                // A code 7 request from a second client is expected to arrive at the game as an
                // event carrying the same text.
                byte[] request = Frame("OperationRequest", MessageTranslator.Encode(new OperationRequest(7, Text("hi"))));
                other.GetStream().Write(request, 0, request.Length);
                Assert.True(Player.RunUntil(() => Lua<int>("Events") == 1, 5));
            }
            Assert.Equal("hi", Lua<EventData>("LastEvent").Parameters[4]);

            // Stopping the server must make the game close, and onClose must run on the main
            // thread. The Stop in finally covers a failed assert.
            server.Stop();
            Assert.True(Player.RunUntil(closed, 5));
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void TcpFramesArriveSplitOrTogetherPingsRecurAndMissingPongsClose()
    {
        // A plain listener lets the test act as the server and control exactly which bytes the
        // client receives and when.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Join(((IPEndPoint)listener.LocalEndpoint).Port, false);
        NetController net = NetController.GetInstance();
        Func<bool> closed = ClosedOnMainThread(net);
        Assert.True(SpinWait.SpinUntil(() => !net.isConnectiing, 5000));
        using (TcpClient client = listener.AcceptTcpClient())
        {
            NetworkStream stream = client.GetStream();
            // The first bytes to arrive are the ping that goes out right after connecting.
            Assert.True(Player.RunUntil(() => client.Available > 0, 5));
            OperationRequest ping = ReadRequest(stream);
            Assert.Equal((byte)1, ping.OperationCode);
            Assert.Equal("Ping_VirtualMuseum", ping.Parameters[1]);

            // Twelve frames and part of a thirteenth, larger than the read buffer, in one write, the rest
            // later; once all twelve are queued (only the part is left unread), one frame dispatches ten.
            byte[] big = Event(32, new string('y', 3000));
            // Codes 20 to 31 give twelve small events, followed by the 3000-character event. All
            // bytes except the last 5 are written at once.
            byte[] all = Enumerable.Range(20, 12).SelectMany(code => Event((byte)code)).Concat(big).ToArray();
            stream.Write(all, 0, all.Length - 5);
            // Once readBuff holds only the unfinished frame, all twelve complete frames have been
            // taken out of it.
            Assert.True(SpinWait.SpinUntil(() => net.readBuff.Length == big.Length - 5, 5000));
            Player.Frame();
            Assert.Equal(10, Lua<int>("Events"));
            stream.Write(all, all.Length - 5, 5);
            // Writing the last 5 bytes completes the big frame, so the total becomes 12 plus 1.
            Assert.True(Player.RunUntil(() => Lua<int>("Events") == 13, 5));
            Assert.Equal(3000, ((string)Lua<EventData>("LastEvent").Parameters[4]).Length);

            float sent = net.lastPingTime;
            // The pong echoes the ping's parameters under code 1. It moves lastPongTime forward
            // while Answers stays 0.
            byte[] pong = Frame("OperationResponse", MessageTranslator.Encode(new OperationResponse(1, ping.Parameters)));
            stream.Write(pong, 0, pong.Length);
            Assert.True(Player.RunUntil(() => net.lastPongTime > sent, 5));
            Assert.Equal(0, Lua<int>("Answers"));

            // With an interval of 1, the next ping should follow the last one within about 0.95 to
            // 2 seconds.
            net.pingInterval = 1;
            Assert.True(Player.RunUntil(() => client.Available > 0, 5));
            Assert.Equal((byte)1, ReadRequest(stream).OperationCode);
            Assert.InRange(net.lastPingTime - sent, 0.95f, 2f);

            net.lastPongTime = Time.time - 10.5f; // ten intervals without a pong
            Assert.True(Player.RunUntil(closed, 5));
            // Reading until the stream ends first drains any frames sent before the close.
            Assert.Throws<EndOfStreamException>((Action)(() => { while (true) ReadRequest(stream); }));
        }
        listener.Stop();
    }

    [Fact]
    public void TcpCloseSendsQueuedRequestsFirstAndDisconnectEventClosesButReachesLua()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Join(((IPEndPoint)listener.LocalEndpoint).Port, false);
        NetController net = NetController.GetInstance();
        // Pings are turned off, so only the 50 chat frames arrive and the count is exact.
        net.isUsePing = false;
        CommonRequest chat = Request("OpCode_Chat");
        Func<bool> closed = ClosedOnMainThread(net);
        using (TcpClient client = listener.AcceptTcpClient())
        {
            Assert.True(SpinWait.SpinUntil(() => !net.isConnectiing, 5000));
            // These are 50 frames of about 2000 characters each, and Close is called straight
            // after. The test expects every one, in order, before the socket ends.
            for (int i = 0; i < 50; i++) chat.DefaultRequest(Text(new string('x', 2000) + i));
            net.Close();
            var got = new List<object>();
            Assert.Throws<EndOfStreamException>((Action)(() => { while (true) got.Add(ReadRequest(client.GetStream()).Parameters[4]); }));
            Assert.Equal(50, got.Count);
            Assert.EndsWith("49", (string)got[49]);
            Assert.True(Player.RunUntil(closed, 5));
        }

        // Init makes the same NetController connect to the listener again, and a new onClose has
        // to be set.
        net.Init();
        closed = ClosedOnMainThread(net);
        using (TcpClient client = listener.AcceptTcpClient())
        {
            // Code 9 is EventCode_OnDisconnect. It still reaches Lua as LastEvent, and the game
            // closes the socket, so Read returns 0.
            byte[] bye = Event(9);
            client.GetStream().Write(bye, 0, bye.Length);
            Assert.True(Player.RunUntil(closed, 5));
            Assert.Equal(9, Lua<EventData>("LastEvent").EventCode);
            Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
        }
        listener.Stop();
    }

    [Fact]
    public void TcpRequestsWhileConnectingOrAfterCloseAreDroppedAndLaterOnesStillGoOut()
    {
        // A listener whose accept queue is full holds the game's connect back until room is made.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start(1);
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Two connections fill the accept queue, so the game's connect attempt waits.
        var fillers = new[] { new TcpClient("127.0.0.1", port), new TcpClient("127.0.0.1", port) };
        Join(port, false);
        NetController net = NetController.GetInstance();
        CommonRequest chat = Request("OpCode_Chat");
        // This is sent while the connection is still pending. The first frame the listener reads
        // is "later", so this one was dropped.
        chat.DefaultRequest(Text("early"));
        Assert.True(net.isConnectiing);
        // Accepting and closing each filler makes room, so the game's connect is the next one
        // accepted.
        foreach (TcpClient filler in fillers) { listener.AcceptTcpClient().Close(); filler.Close(); }
        using (TcpClient client = listener.AcceptTcpClient())
        {
            NetworkStream stream = client.GetStream();
            // With a timeout, a missing frame makes ReadRequest fail instead of blocking forever.
            stream.ReadTimeout = 5000;
            Assert.True(SpinWait.SpinUntil(() => !net.isConnectiing, 5000));
            chat.DefaultRequest(Text("later"));
            Assert.Equal("later", ReadRequest(stream).Parameters[4]);
            net.Close();
            // A request made after Close is dropped, so the next read reaches the end of the
            // stream.
            chat.DefaultRequest(Text("closed"));
            Assert.Throws<EndOfStreamException>(() => ReadRequest(stream));
        }
        listener.Stop();
    }

    /// <summary>
    /// Only events are kept; the other listener calls are ignored.
    /// </summary>
    class Peer : IPhotonPeerListener
    {
        public readonly List<EventData> events = new List<EventData>();
        public void DebugReturn(DebugLevel level, string message) { }
        public void OnOperationResponse(OperationResponse response) { }
        public void OnStatusChanged(StatusCode statusCode) { }
        public void OnEvent(EventData eventData) => events.Add(eventData);
    }

    // Another peer in the same Photon room, which sees what the game sends as events.
    static (PhotonPeer peer, Peer seen) Watcher(GameController game)
    {
        var seen = new Peer();
        // It connects over UDP to the address, port and app name the game read from NetData.
        // Events appear in seen only when peer.Service runs.
        var peer = new PhotonPeer(seen, ConnectionProtocol.Udp);
        peer.Connect(game.netData.serverIpAddress + ":" + game.netData.serverPort, game.netData.appName);
        return (peer, seen);
    }

    [Fact]
    public void PhotonControllerConnectsAndPassesAnswersAndEventsToLua()
    {
        // Port 5055 with isPhotonServer true makes the start-up use PhotonController. One frame is
        // enough to reach StatusCode.Connect.
        GameController game = Join(5055, true);
        PhotonController photon = PhotonController.GetInstance();
        Player.Frame();
        Assert.Equal(StatusCode.Connect, photon.currentStatus);
        var (peer, seen) = Watcher(game);

        Request("OpCode_Chat").DefaultRequest(Text("hello"));
        Player.Frame();
        Assert.Equal("hello", Lua<OperationResponse>("LastAnswer").Parameters[4]);
        peer.Service();
        // The chat request, code 2, reaches the other peer as an event with code 2.
        Assert.Equal((byte)2, Assert.Single(seen.events).EventCode);

        // A reliable operation with code 7 from the other peer reaches the game's Lua as
        // LastEvent.
        peer.OpCustom(7, Text("hi"), true);
        Player.Frame();
        Assert.Equal("hi", Lua<EventData>("LastEvent").Parameters[4]);

        peer.Disconnect();
        photon.photonPeer.Disconnect();
        Player.Frame();
        // After both disconnects and a frame, currentStatus still reads Connect, so the timeout
        // codes are passed to OnStatusChanged by hand.
        Assert.Equal(StatusCode.Connect, photon.currentStatus);
        foreach (StatusCode timeout in new[] { StatusCode.TimeoutDisconnect, StatusCode.DisconnectByServerTimeout })
        {
            photon.OnStatusChanged(timeout); // the stand-in has no timeouts to report
            Assert.Equal(timeout, photon.currentStatus);
        }
    }

    [Fact]
    public void ServiceThreadPassesPhotonAnswersToLuaUntilIsAliveCleared()
    {
        GameController game = Join(5055, true);
        PhotonController photon = PhotonController.GetInstance();
        CommonRequest chat = Request("OpCode_Chat");
        chat.DefaultRequest(Text("hello"));
        // No Player.Frame runs in this test, so the answer can only reach Lua through the thread
        // that OnThreadCallService starts.
        game.OnThreadCallService(); // no frame runs in this test
        Assert.True(SpinWait.SpinUntil(() => photon.currentStatus == StatusCode.Connect, 5000));
        Thread.Sleep(100);
        Assert.Equal("hello", Lua<OperationResponse>("LastAnswer").Parameters[4]);
        // Once isAlive is cleared, the service thread stops passing answers. The second chat's
        // answer never arrives and Answers stays 1.
        game.isAlive = false;
        Thread.Sleep(100);
        chat.DefaultRequest(Text("again"));
        Thread.Sleep(200);
        Assert.Equal(1, Lua<int>("Answers"));
        photon.photonPeer.Disconnect();
    }

    [Fact]
    public void RequestsRegisterOncePerCodeAndSyncSendersSendNewestDataOnce()
    {
        GameController game = Join(5055, true);
        var (peer, seen) = Watcher(game);
        // Services the watcher so that queued events reach seen, then checks whether at least n
        // have arrived.
        Func<int, bool> seenCount = n => { peer.Service(); return seen.events.Count >= n; };

        // Two requests share code 2, and requestDict keeps the first one. "NoSuchCode" is not in
        // the Lua table, so the operationCode set beforehand, 77, is used.
        CommonRequest first = Request("OpCode_Chat"), second = Request("OpCode_Chat");
        var unknown = new CommonRequest { operationCodeName = "NoSuchCode", operationCode = 77 };
        unknown.MyAwake();
        Assert.Same(first, PhotonController.GetInstance().requestDict[2]);
        Assert.Same(unknown, PhotonController.GetInstance().requestDict[77]);
        // With isPhotonServer false, MyAwake registers in the requestDict of the NetController
        // just added, so second is found there. The flag is then set back.
        game.netData.isPhotonServer = false;
        var tcp = new GameObject("NetController").AddComponent<NetController>();
        second.MyAwake();
        Assert.Same(second, tcp.requestDict[2]);
        game.netData.isPhotonServer = true;

        var sync = new GameObject("Sync").AddComponent<SyncContent>();
        sync.syncPositionDataJsonStr = "pos";
        sync.syncAnimationdataJsonStr = "anim";
        // Position goes out as event 3 with parameter 2, and animation as event 4 with parameter
        // 3. Each is sent once, and no third event follows while the data stays the same.
        sync.OnMyStart();
        Assert.True(Player.RunUntil(() => seenCount(2), 5));
        Thread.Sleep(100);
        Assert.False(seenCount(3));
        Assert.Contains(seen.events, e => e.EventCode == 3 && (string)e.Parameters[2] == "pos");
        Assert.Contains(seen.events, e => e.EventCode == 4 && (string)e.Parameters[3] == "anim");
        UnityEngine.Object.Destroy(sync.gameObject);
        Player.Frame();
        Thread.Sleep(50);
        // The object is already destroyed, so the changed position is never sent.
        sync.syncPositionDataJsonStr = "late";
        Thread.Sleep(100);
        Assert.False(seenCount(3));

        var generic = new GameObject("Generic").AddComponent<GenericSyncRequest>();
        generic.operationCodeName = "OpCode_Sync";
        generic.sleepTime = 5; // its thread never ends
        var mine = Text("old");
        // The two SetSyncData calls are followed by a change to the dictionary. The test expects
        // the single event to carry "new", the value at the last SetSyncData.
        generic.SetSyncData(mine);
        mine[4] = "new";
        generic.SetSyncData(mine);
        mine[4] = "changed later";
        generic.OnMyStart();
        Assert.True(Player.RunUntil(() => seenCount(3), 5));
        Thread.Sleep(100);
        Assert.False(seenCount(4));
        // Index 2 is the first event after the two from SyncContent.
        Assert.Equal((byte)5, seen.events[2].EventCode);
        Assert.Equal("new", seen.events[2].Parameters[4]);
        peer.Disconnect();
    }
}
