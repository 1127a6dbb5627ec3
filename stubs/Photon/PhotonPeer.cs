// Stand-in for ExitGames.Client.Photon (the Photon client library): an in-process peer and server.
// Peers connected to the same address and application name in this process share one room. Connect
// reports StatusCode.Connect at the next Service; OpCustom is answered with an OperationResponse of
// the same code and parameters at the sender's next Service, and the other peers of the room get
// them as EventData at their next Service; Disconnect reports StatusCode.Disconnect likewise.
// Listeners use the game's own EventData and OperationResponse.
using System;
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public enum ConnectionProtocol { Udp }

    public enum DebugLevel { ERROR }

    public enum StatusCode { Connect = 1024, Disconnect = 1025, TimeoutDisconnect = 1040, DisconnectByServerTimeout = 1041 }

    public interface IPhotonPeerListener
    {
        void DebugReturn(DebugLevel level, string message);
        void OnOperationResponse(OperationResponse operationResponse);
        void OnStatusChanged(StatusCode statusCode);
        void OnEvent(EventData eventData);
    }

    public partial class PhotonPeer
    {
        static readonly Dictionary<string, List<PhotonPeer>> rooms = new Dictionary<string, List<PhotonPeer>>();

        readonly IPhotonPeerListener listener;
        readonly Queue<Action> incoming = new Queue<Action>();
        string room;

        public PhotonPeer(IPhotonPeerListener listener, ConnectionProtocol protocolType)
        {
            this.listener = listener;
        }

        public bool Connect(string serverAddress, string applicationName)
        {
            lock (rooms)
            {
                if (room != null) return false;
                room = serverAddress + "/" + applicationName;
                if (!rooms.TryGetValue(room, out var peers)) rooms[room] = peers = new List<PhotonPeer>();
                peers.Add(this);
            }
            Deliver(() => listener.OnStatusChanged(StatusCode.Connect));
            return true;
        }

        public void Disconnect()
        {
            lock (rooms)
            {
                if (room == null) return;
                rooms[room].Remove(this);
                room = null;
            }
            Deliver(() => listener.OnStatusChanged(StatusCode.Disconnect));
        }

        /// <summary>The parameters are copied at once, as the real peer serializes them on the call.</summary>
        public bool OpCustom(byte customOpCode, Dictionary<byte, object> customOpParameters, bool sendReliable)
        {
            List<PhotonPeer> others;
            lock (rooms)
            {
                if (room == null)
                {
                    Deliver(() => listener.DebugReturn(DebugLevel.ERROR, "OpCustom " + customOpCode + " while not connected"));
                    return false;
                }
                others = rooms[room].FindAll(p => p != this);
            }
            Dictionary<byte, object> answer = Copy(customOpParameters);
            Deliver(() => listener.OnOperationResponse(new OperationResponse(customOpCode, answer)));
            foreach (PhotonPeer other in others)
            {
                Dictionary<byte, object> parameters = Copy(customOpParameters);
                other.Deliver(() => other.listener.OnEvent(new EventData(customOpCode, parameters)));
            }
            return true;
        }

        /// <summary>Calls the listener for everything that arrived since the last call, on the caller's thread.</summary>
        public void Service()
        {
            while (true)
            {
                Action next;
                lock (incoming)
                {
                    if (incoming.Count == 0) return;
                    next = incoming.Dequeue();
                }
                next();
            }
        }

        void Deliver(Action call)
        {
            lock (incoming) incoming.Enqueue(call);
        }

        static Dictionary<byte, object> Copy(Dictionary<byte, object> parameters)
        {
            return parameters == null ? null : new Dictionary<byte, object>(parameters);
        }
    }
}
