// Stands in for the Aliyun OSS .NET SDK (Aliyun.OSS, Aliyun.OSS.Common, Aliyun.OSS.Model), which is not served.
// OssClient keeps each object as a file in a folder on this machine named by the endpoint:
// <endpoint>/<bucket>/<key>. The bucket is a folder that must exist; a missing bucket or object throws
// OssException. Transfers raise StreamTransferProgress on the request as the bytes are copied.
using System;
using System.IO;
using Aliyun.OSS.Common;
using Aliyun.OSS.Model;

namespace Aliyun.OSS
{
    public partial class OssClient
    {
        private readonly string endpoint;

        // This folder store checks no access keys.
        public OssClient(string endpoint, string accessKeyId, string accessKeySecret)
        {
            this.endpoint = endpoint;
        }

        public PutObjectResult PutObject(string bucketName, string key, Stream content)
        {
            return PutObject(new PutObjectRequest(bucketName, key, content));
        }

        public PutObjectResult PutObject(string bucketName, string key, string fileToUpload)
        {
            using (var stream = File.OpenRead(fileToUpload))
            {
                return PutObject(new PutObjectRequest(bucketName, key, stream));
            }
        }

        public PutObjectResult PutObject(PutObjectRequest request)
        {
            string path = ObjectPath(request.BucketName, request.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = File.Create(path))
            {
                long total = request.Content.CanSeek ? request.Content.Length - request.Content.Position : -1;
                Copy(request.Content, file, total, request.OnProgress);
            }
            // An empty result here; the SDK's PutObjectResult carries the ETag and the response
            // metadata.
            return new PutObjectResult();
        }

        public OssObject GetObject(GetObjectRequest request)
        {
            string path = ObjectPath(request.BucketName, request.Key);
            if (!File.Exists(path))
            {
                throw new OssException("NoSuchKey: the specified key does not exist: " + request.Key);
            }
            // Here the whole object is read into memory before GetObject returns; the SDK's
            // Content is the response stream, read as the caller goes.
            var content = new MemoryStream();
            using (var file = File.OpenRead(path))
            {
                Copy(file, content, file.Length, request.OnProgress);
            }
            content.Position = 0;
            return new OssObject { Content = content };
        }

        private string ObjectPath(string bucketName, string key)
        {
            string bucket = Path.Combine(endpoint, bucketName);
            if (!Directory.Exists(bucket))
            {
                throw new OssException("NoSuchBucket: the specified bucket does not exist: " + bucketName);
            }
            return Path.Combine(bucket, key);
        }

        private void Copy(Stream from, Stream to, long total, Action<object, StreamTransferProgressArgs> progress)
        {
            var buffer = new byte[8192];
            long transferred = 0;
            int read;
            while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                to.Write(buffer, 0, read);
                transferred += read;
                progress(this, new StreamTransferProgressArgs(transferred, total < 0 ? transferred : total));
            }
        }
    }

    public partial class PutObjectRequest
    {
        public string BucketName { get; }
        public string Key { get; }
        public Stream Content { get; }
        public event EventHandler<StreamTransferProgressArgs> StreamTransferProgress;

        public PutObjectRequest(string bucketName, string key, Stream content)
        {
            BucketName = bucketName;
            Key = key;
            Content = content;
        }

        internal void OnProgress(object sender, StreamTransferProgressArgs args) => StreamTransferProgress?.Invoke(sender, args);
    }

    public partial class GetObjectRequest
    {
        public string BucketName { get; }
        public string Key { get; }
        public event EventHandler<StreamTransferProgressArgs> StreamTransferProgress;

        public GetObjectRequest(string bucketName, string key)
        {
            BucketName = bucketName;
            Key = key;
        }

        internal void OnProgress(object sender, StreamTransferProgressArgs args) => StreamTransferProgress?.Invoke(sender, args);
    }

    public partial class OssObject
    {
        // The object's bytes, read from the store when GetObject ran.
        public Stream Content { get; internal set; }
    }

    public partial class StreamTransferProgressArgs : EventArgs
    {
        public long TransferredBytes { get; }
        public long TotalBytes { get; }

        public StreamTransferProgressArgs(long transferred, long total)
        {
            TransferredBytes = transferred;
            TotalBytes = total;
        }
    }
}

namespace Aliyun.OSS.Common
{
    public partial class OssException : Exception
    {
        /// <summary>
        /// Only a message here, with the error code inside its text; the SDK's OssException exposes
        /// ErrorCode and RequestId.
        /// </summary>
        public OssException(string message) : base(message)
        {
        }
    }
}

namespace Aliyun.OSS.Model
{
    // What PutObject answers; the game only disposes it. (Declared here so the namespace the uploader imports exists.)
    public partial class PutObjectResult : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
