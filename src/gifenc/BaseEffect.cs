using System;
using System.Windows.Media.Imaging;

namespace gifenc
{
    /// <summary>
    /// An effect that the encoder runs on each frame: what ProcessFrame returns is written instead.
    /// </summary>
    public abstract class BaseEffect
    {
        public abstract WriteableBitmap ProcessFrame(WriteableBitmap bmp);
    }
}
