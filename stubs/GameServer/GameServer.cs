// Stand-in for the game server that NetController talks to. It listens on 127.0.0.1 at the port
// given as its argument (0 picks a free one) and reads and writes frames as NetController does:
// a 2-byte little-endian length of the rest, the name (2-byte little-endian length, UTF-8), then
// the JSON body. Each OperationRequest is answered with an OperationResponse of the same code and
// parameters, and the same code and parameters go as EventData to every other connected client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public class Server
    {
        readonly TcpListener listener;
        readonly List<NetworkStream> clients = new List<NetworkStream>();

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public Server(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public static void Main(string[] args)
        {
            Server server = new Server(args.Length > 0 ? int.Parse(args[0]) : 0);
            server.Start();
            Console.WriteLine("GameServer listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        client.NoDelay = true;
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (NetworkStream stream in clients) stream.Close();
                clients.Clear();
            }
        }

        void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            lock (clients) clients.Add(stream);
            try
            {
                while (true)
                {
                    byte[] frame = ReadExactly(stream, ReadLength(stream));
                    int nameLength = frame[0] | (frame[1] << 8);
                    string name = Encoding.UTF8.GetString(frame, 2, nameLength);
                    if (name != "OperationRequest") continue;
                    JObject request = JObject.Parse(Encoding.UTF8.GetString(frame, 2 + nameLength, frame.Length - 2 - nameLength));
                    JObject response = new JObject { ["OperationCode"] = request["OperationCode"], ["ReturnCode"] = 0, ["Parameters"] = request["Parameters"] };
                    JObject eventData = new JObject { ["EventCode"] = request["OperationCode"], ["Parameters"] = request["Parameters"] };
                    Send(stream, "OperationResponse", response);
                    NetworkStream[] others;
                    lock (clients) others = clients.FindAll(c => c != stream).ToArray();
                    foreach (NetworkStream other in others) Send(other, "EventData", eventData);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                lock (clients) clients.Remove(stream);
                client.Close();
            }
        }

        static int ReadLength(Stream stream)
        {
            byte[] header = ReadExactly(stream, 2);
            return header[0] | (header[1] << 8);
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            for (int done = 0; done < count;)
            {
                int read = stream.Read(bytes, done, count - done);
                if (read == 0) throw new IOException("closed");
                done += read;
            }
            return bytes;
        }

        static void Send(NetworkStream stream, string name, JObject body)
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
            int length = 2 + nameBytes.Length + bodyBytes.Length;
            MemoryStream frame = new MemoryStream();
            frame.Write(new[] { (byte)(length % 256), (byte)(length / 256), (byte)(nameBytes.Length % 256), (byte)(nameBytes.Length / 256) }, 0, 4);
            frame.Write(nameBytes, 0, nameBytes.Length);
            frame.Write(bodyBytes, 0, bodyBytes.Length);
            try
            {
                lock (stream) stream.Write(frame.GetBuffer(), 0, (int)frame.Length);
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }
}
