/*
 * Opens a zip and hands out its entries, keeping the archive open in a field because the entries
 * need it. Each read disposes the previous archive first, so older entries stop working after the
 * next read or after DisposeZipArchive.
 */
using System.Collections.ObjectModel;
using System.IO.Compression;

namespace version_downloader_win {
    public class MyCompression {
        private ZipArchive zipArchive;

        public ZipArchiveEntry ReadSpecifiedArchiveEntry(string zipPath, string entryName) {
            DisposeZipArchive();
            zipArchive = ZipFile.OpenRead(zipPath);
            return zipArchive.GetEntry(entryName);
        }

        public ReadOnlyCollection<ZipArchiveEntry> ReadAllArchiveEntry(string zipPath) {
            DisposeZipArchive();
            zipArchive = ZipFile.OpenRead(zipPath);
            return zipArchive.Entries;
        }

        public void DisposeZipArchive() {
            if (zipArchive != null) {
                zipArchive.Dispose();
                zipArchive = null;
            }
        }
    }
}
