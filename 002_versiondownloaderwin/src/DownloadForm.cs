/*
 * Shows a borderless, draggable update window that downloads a zip from a configured URL, extracts
 * it into the application's data folder and then starts the game executable. Control runs through
 * events: OnShown starts the download, the download thread's start and progress events drive the
 * progress bar, and its done event triggers extraction. Extraction first reads compression.json
 * from the archive into a name-to-path map. It then copies each entry to the mapped path, launches
 * the executable, deletes the zip and exits the process.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Collections.Generic;
using Label = System.Windows.Forms.Label;

namespace version_downloader_win {
    public class DownloadForm : Form {
        private string projectRoot;
        /// <summary>
        /// Parent of the updater's own folder; every extracted file is written below it.
        /// </summary>
        private string xxx_Data;
        private string downloadFilePath;
        private string downloadFileName = "LastVersion";
        private DownloadThread downloadThread;
        private MyCompression myCompression;
        private Dictionary<string, string> compressonDict;
        private Point mousePosition;
        private bool isMouseDown;

        private ProgressBar progressBar;
        private System.ComponentModel.IContainer components = null;

        public DownloadForm() {
            InitializeComponent();
            InitUI();

            // Example: a base directory of C:\App\Data\Updater\ gives xxx_Data C:\App\Data and
            // projectRoot C:\App\.
            downloadFilePath = AppDomain.CurrentDomain.BaseDirectory;
            DirectoryInfo dir = new DirectoryInfo(downloadFilePath);
            xxx_Data = dir.Parent.FullName;

            DirectoryInfo dir2 = new DirectoryInfo(xxx_Data);
            projectRoot = dir2.Parent.FullName + @"\";

            // The same name, LastVersion.zip, is used for the remote URL, the local target and the
            // archive path read after download.
            String url = Properties.Settings.Default.DownloadUrl + downloadFileName + @".zip";
            String target = downloadFilePath + downloadFileName + @".zip";
            String tempPath = @"./" + downloadFileName + @".zip";
            downloadThread = new DownloadThread(url, target, tempPath, downloadFileName + ".zip");
            myCompression = new MyCompression();
        }
        
        private void InitUI() {
            MouseDown += OnMouseDown;
            MouseUp += OnMouseUp;
            MouseMove += OnMouseMove;
        }


        protected void OnMouseDown(object sender, MouseEventArgs mouseEventArgs) {
            mousePosition = Cursor.Position;
            isMouseDown = true;
        }
        
        protected void OnMouseUp(object sender, MouseEventArgs mouseEventArgs) {
            isMouseDown = false;
            Focus();
        }

        protected void OnMouseMove(object sender, MouseEventArgs mouseEventArgs) {
            if (isMouseDown) {
                var currentPosition = Cursor.Position;
                // Moves the form by the cursor's change since the last event. For example, a move
                // from (100,100) to (110,95) shifts the window by +10 and -5.
                Location = new Point(Location.X + (currentPosition.X - mousePosition.X),
                    Location.Y + (currentPosition.Y - mousePosition.Y));

                // Resets the reference point so the next move adds only the new delta.
                mousePosition = Cursor.Position;
            }
        }
        
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);

            StartDownload();
        }

        public void UpdateProgressMaxValue(int maxValue) {
            progressBar.Maximum = maxValue;
        }

        public void UpdateProgressCurrentValue(int currentValue) {
            progressBar.Value = currentValue;
        }

        #region Methods

        private void OnDownloadStart() {
            // Invoke runs the update on the UI thread, so this event can be raised from another
            // thread; the file length is cast to int for the bar's Maximum.
            this.Invoke(new Action<int>(UpdateProgressMaxValue), new object[]{(int)downloadThread.GetTargetFlieLength()});
        }

        private void OnDownloading(int currentDownloadSize) {
            this.Invoke(new Action<int>(UpdateProgressCurrentValue), new object[] {currentDownloadSize});
        }

        private void OnDownloadDone() {
            StartExtractContent();
        }

        private void OnDecompressStart() {
        }

        private void OnDecompressing(int progress) {
        }

        private void OnDecompressDone() {
            try {
                // Waits one second before launching the executable from projectRoot, then removes
                // the downloaded zip and ends this process.
                Thread.Sleep(1000);
                String path = Path.GetFullPath(projectRoot + "TallaRo.exe");
                System.Diagnostics.Process.Start(path);
                System.IO.File.Delete(downloadFilePath + downloadFileName + ".zip");
                Environment.Exit(0);
            }
            catch (Exception e) {
                // On failure the form stays open and shows the root folder and the exception.
                MessageBox.Show(projectRoot);
                MessageBox.Show(e + " Message05");
            }
        }
        
        #endregion
        
        #region PrepareDownload

        private void StartDownload() {
            downloadThread.dowloadStart += OnDownloadStart;
            downloadThread.downloading += OnDownloading;
            downloadThread.downloadDone += OnDownloadDone;
            downloadThread.Download();
        }
        
        private void StartExtractContent() {
            // The map is read from the LastVersion folder inside the zip; its archive is disposed
            // before the full pass reopens the zip.
            var archiveEntry = myCompression.ReadSpecifiedArchiveEntry(downloadFilePath + downloadFileName + ".zip", downloadFileName + @"/compression.json");
            using (var stream = archiveEntry.Open()) {
                StreamReader sr = new StreamReader(stream);
                string content = sr.ReadToEnd();
                // Keys are bare entry names and values are paths appended directly to xxx_Data, so
                // each value needs its own leading separator.
                compressonDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(content);
                myCompression.DisposeZipArchive();
            }

            StartExtractOneByOne(xxx_Data);
        }

        private Task StartExtractOneByOne(string xxx_Data) {
            try {
                Task task = Task.Run(() => {
                    var archiveEntryList = myCompression.ReadAllArchiveEntry(downloadFilePath + downloadFileName + ".zip");
                    for (int i = 0; i < archiveEntryList.Count; i++) {
                        // The map file itself is not extracted.
                        if (archiveEntryList[i].Name == "compression.json")
                        {
                        }
                        else if (string.IsNullOrEmpty(archiveEntryList[i].Name))
                        {
                            // Directory entries have an empty Name and are skipped.
                            continue;
                        }
                        else {
                            // A name missing from the map throws inside the task; Wait rethrows it
                            // and the catch below shows the message. Entries with the same name in
                            // different folders map to one destination.
                            string destinationFileName = xxx_Data + compressonDict[archiveEntryList[i].Name];
                            // Example: with xxx_Data C:\App\Data, a value of \..\x.dll resolves to
                            // C:\App\x.dll and is skipped.
                            if (!IsInsideFolder(xxx_Data, destinationFileName))
                                continue;
                            // Only the Managed subfolder is created here; any other target folder
                            // must already exist.
                            if (!Directory.Exists(xxx_Data + @"\Managed"))
                                Directory.CreateDirectory(xxx_Data + @"\Managed");
                            archiveEntryList[i].ExtractToFile(destinationFileName, true);
                        }
                    }
                    myCompression.DisposeZipArchive();
                    OnDecompressDone();
                });
                // Blocks until extraction finishes. On success OnDecompressDone exits the process
                // before this returns.
                task.Wait();
                return task;
            }
            catch (Exception) {
                MessageBox.Show("解凍出来ませんでした。 Message04");
            }

            return null;
        }

        private static bool IsInsideFolder(string baseFolder, string path) {
            // The trailing separator stops a sibling such as C:\App\DataX from matching
            // C:\App\Data; the comparison ignores case.
            string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        #endregion
        #region UI


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // progressBar
            // 
            this.progressBar.BackColor = System.Drawing.SystemColors.Control;
            this.progressBar.ForeColor = System.Drawing.Color.Cyan;
            this.progressBar.Location = new System.Drawing.Point(2, 270);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(933, 15);
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBar.TabIndex = 0;
            // 
            // DownloadForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.BackgroundImage = global::version_downloader_win.Properties.Resources.Updating_ImageP;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(933, 356);
            this.ControlBox = false;
            this.Controls.Add(this.progressBar);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "DownloadForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Downloading";
            this.ResumeLayout(false);

        }

        #endregion
        
        #endregion
    }
}
