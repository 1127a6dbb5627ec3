/*
 * Downloads one URL to a file on a background thread and reports through events that run on that
 * thread, not the caller's. Download starts the thread. DownloadFile streams the body into
 * tempPath and raises dowloadStart once headers arrive, downloading with the running byte count
 * after each chunk, and downloadDone after tempPath replaces target. GetTargetFlieLength gives the
 * Content-Length, or 0 if the header is absent, and means something only after dowloadStart.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace version_downloader_win {
    public class DownloadThread {
        public event Action dowloadStart;
        public event Action<int> downloading;
        public event Action downloadDone;

        private string url;
        private string target;
        private string tempPath;
        private string fileName;
        private long targetFileLength;

        public DownloadThread(string url, string target, string tempPath, string fileName) {
            this.url = url;
            this.target = target;
            this.tempPath = tempPath;
            this.fileName = fileName;
        }

        public long GetTargetFlieLength() {
            return targetFileLength;
        }

        public void Download() {
            Thread thread = new Thread(DownloadFile);
            thread.Name = fileName;
            thread.IsBackground = true;
            thread.Start();
        }

        private void DownloadFile() {
            using (var client = new HttpClient())
            using (var response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).Result) {
                response.EnsureSuccessStatusCode();
                targetFileLength = response.Content.Headers.ContentLength ?? 0;
                dowloadStart?.Invoke();

                using (var input = response.Content.ReadAsStreamAsync().Result)
                using (var output = File.Create(tempPath)) {
                    byte[] buffer = new byte[81920];
                    int total = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                        output.Write(buffer, 0, read);
                        total += read;
                        // Running total: reads of 81920 then 1000 bytes report 81920, then 82920.
                        downloading?.Invoke(total);
                    }
                }
            }

            // Equal paths mean the body was written in place; otherwise the old target is deleted
            // and the temp file takes its name.
            if (Path.GetFullPath(tempPath) != Path.GetFullPath(target)) {
                File.Delete(target);
                File.Move(tempPath, target);
            }
            downloadDone?.Invoke();
        }
    }
}
