using System.Drawing;

namespace version_downloader_win.Properties {
    // Placeholder for the designer's Resources.resx: the form's background image is blank.
    internal static class Resources {
        internal static Bitmap Updating_ImageP {
            get {
                return new Bitmap(933, 356);
            }
        }
    }
}
