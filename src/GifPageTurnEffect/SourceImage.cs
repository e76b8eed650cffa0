using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace GifPageTurnEffect
{
    /// <summary>
    /// A picture in the list: its file name (shown in the list), its file and its bitmap.
    /// </summary>
    public class SourceImage
    {
        public String Filename { get; set; }
        public Stream Src { get; set; }
        public WriteableBitmap Wb { get; set; }
    }
}
