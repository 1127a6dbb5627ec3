// Stand-in for UnityEngine.Networking: UnityWebRequest does a real HTTP GET through the framework on a worker
// thread; the body goes to its DownloadHandler (DownloadHandlerBuffer keeps it in memory, DownloadHandlerFile
// writes it to its path, creating the folder). As in the player, a request is done at a frame after the one
// that sent it.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        readonly string url;
        int sentFrame;
        long received, length = -1;
        volatile bool finished, disposed;

        UnityWebRequest(string url) { this.url = url; }

        public DownloadHandler downloadHandler { get; set; }
        public string error { get; private set; }
        public bool isDone => finished && Time.frameCount != sentFrame;
        public float downloadProgress => isDone ? 1f : length > 0 ? (float)received / length : 0f;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerBuffer() };

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            sentFrame = Time.frameCount;
            Task.Run(Receive);
            return new UnityWebRequestAsyncOperation(this);
        }

        void Receive()
        {
            // Every WebException without a response, including a failed host lookup, gets the one
            // connect message below, while Unity reports a failed lookup as "Cannot resolve
            // destination host".
            try
            {
                HttpWebResponse response;
                try { response = (HttpWebResponse)WebRequest.Create(url).GetResponse(); }
                catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
                using (response)
                using (Stream body = response.GetResponseStream())
                {
                    length = response.ContentLength;
                    downloadHandler?.Begin();
                    var buffer = new byte[8192];
                    int n;
                    while (!disposed && (n = body.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        downloadHandler?.Receive(buffer, n);
                        received += n;
                    }
                    if ((int)response.StatusCode >= 400) error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.StatusDescription;
                }
            }
            catch (Exception e) { error = e is WebException ? "Cannot connect to destination host" : e.Message; }
            finally
            {
                downloadHandler?.End();
                finished = true;
            }
        }

        public void Dispose()
        {
            disposed = true;
            downloadHandler?.Dispose();
        }
    }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly UnityWebRequest request;
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { this.request = request; }
        public override bool isDone => request.isDone;
    }

    public abstract partial class DownloadHandler : IDisposable
    {
        public virtual byte[] data => null;
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
        internal virtual void Begin() { }
        internal abstract void Receive(byte[] buffer, int count);
        internal virtual void End() { }
        public virtual void Dispose() => End();
    }

    public sealed partial class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream body = new MemoryStream();
        public override byte[] data { get { lock (body) return body.ToArray(); } }
        internal override void Receive(byte[] buffer, int count) { lock (body) body.Write(buffer, 0, count); }
    }

    public sealed partial class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        FileStream file;

        public DownloadHandlerFile(string path) { this.path = path; }

        internal override void Begin()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            file = File.Create(path);
        }
        internal override void Receive(byte[] buffer, int count) => file.Write(buffer, 0, count);
        internal override void End()
        {
            lock (this) { file?.Dispose(); file = null; }
        }
    }
}
