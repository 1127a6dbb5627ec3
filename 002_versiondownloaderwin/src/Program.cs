/*
 * Starts the Windows Forms downloader: turns on visual styles, then runs DownloadForm's message
 * loop until it closes.
 */
using System;
using System.Windows.Forms;

namespace version_downloader_win {
    static class Program {
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new DownloadForm());
        }
    }
}
