using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using gifenc;

namespace NGif
{
    /// <summary>
    /// Writes an animated GIF89a: the logical screen with one global colour table, the loop extension, and
    /// for each frame a graphic control extension, an image descriptor and the LZW-coded palette indices.
    /// Colours are reduced to a fixed palette of 256: 8 levels of red, 8 of green and 4 of blue.
    /// </summary>
    public class AnimatedGifEncoder
    {
        private UserControl _control;
        private BaseEffect _effect;
        private Stream _out;
        private int _width;
        private int _height;
        private int _transparent = -1; // palette index, -1: none
        private int _repeat = -1; // -1: no loop extension, 0: for ever
        private int _delay; // hundredths of a second
        private bool _firstFrame = true;

        public AnimatedGifEncoder(UserControl uc)
        {
            _control = uc;
        }

        public void Start(Stream os)
        {
            _out = os;
            WriteString("GIF89a");
        }

        /// <summary>
        /// The palette entry nearest the colour is transparent in each frame.
        /// </summary>
        public void SetTransparent(Color c)
        {
            _transparent = PaletteIndex(c.R, c.G, c.B);
        }

        public void SetRepeat(int iter)
        {
            _repeat = iter;
        }

        public void SetDelay(int ms)
        {
            _delay = (int)Math.Round(ms / 10.0);
        }

        public void SetSize(int w, int h)
        {
            _width = w;
            _height = h;
        }

        public void SetEffect(int effect)
        {
            if (effect == 1)
                _effect = new PageTurnEffect(_control);
        }

        public void AddFrame(WriteableBitmap bmp)
        {
            if (_effect != null)
                bmp = _effect.ProcessFrame(bmp);

            if (_firstFrame)
            {
                WriteScreen();
                _firstFrame = false;
            }

            // graphic control extension; disposal 2 clears a frame before the next, so that the next one's
            // transparent parts do not show it
            _out.WriteByte(0x21);
            _out.WriteByte(0xF9);
            _out.WriteByte(4);
            _out.WriteByte((byte)(_transparent < 0 ? 0 : 2 << 2 | 1));
            WriteShort(_delay);
            _out.WriteByte((byte)Math.Max(_transparent, 0));
            _out.WriteByte(0);

            // image descriptor: the whole frame, no local colour table, not interlaced
            _out.WriteByte(0x2C);
            WriteShort(0);
            WriteShort(0);
            WriteShort(bmp.PixelWidth);
            WriteShort(bmp.PixelHeight);
            _out.WriteByte(0);

            byte[] indices = new byte[bmp.Pixels.Length];
            for (int i = 0; i < indices.Length; i++)
            {
                int pixel = bmp.Pixels[i];
                indices[i] = (byte)PaletteIndex(pixel >> 16 & 255, pixel >> 8 & 255, pixel & 255);
            }
            WritePixels(indices);
        }

        public bool Finish()
        {
            _out.WriteByte(0x3B);
            _out.Flush();
            return true;
        }

        private static int PaletteIndex(int r, int g, int b)
        {
            return (r * 7 + 127) / 255 << 5 | (g * 7 + 127) / 255 << 2 | (b * 3 + 127) / 255;
        }

        /// <summary>
        /// The logical screen descriptor, the global colour table and the loop extension.
        /// </summary>
        private void WriteScreen()
        {
            WriteShort(_width);
            WriteShort(_height);
            _out.WriteByte(0xF7); // global colour table of 256 entries, 8 bits a colour
            _out.WriteByte((byte)Math.Max(_transparent, 0)); // background colour index
            _out.WriteByte(0); // pixel aspect ratio
            for (int i = 0; i < 256; i++)
            {
                _out.WriteByte((byte)((i >> 5) * 255 / 7));
                _out.WriteByte((byte)((i >> 2 & 7) * 255 / 7));
                _out.WriteByte((byte)((i & 3) * 255 / 3));
            }

            if (_repeat >= 0)
            {
                _out.WriteByte(0x21);
                _out.WriteByte(0xFF);
                _out.WriteByte(11);
                WriteString("NETSCAPE2.0");
                _out.WriteByte(3);
                _out.WriteByte(1);
                WriteShort(_repeat);
                _out.WriteByte(0);
            }
        }

        /// <summary>
        /// LZW with 8-bit roots: codes start at 9 bits and grow up to 12; a full table is cleared. The decoder
        /// adds each entry one code later than this side does, so a code is one bit wider once the next free
        /// code is past the current width.
        /// </summary>
        private void WritePixels(byte[] indices)
        {
            const int clearCode = 256, endCode = 257;
            Dictionary<int, int> table = new Dictionary<int, int>();
            List<byte> block = new List<byte>();
            int codeSize = 9, nextCode = 258, bits = 0, bitCount = 0;

            Action<int> emit = code =>
            {
                bits |= code << bitCount;
                for (bitCount += codeSize; bitCount >= 8; bitCount -= 8, bits >>= 8)
                    block.Add((byte)bits);
            };
            Action grow = () =>
            {
                if (++nextCode > 1 << codeSize && codeSize < 12)
                    codeSize++;
            };

            _out.WriteByte(8); // minimum code size
            emit(clearCode);
            int prefix = indices[0];
            for (int i = 1; i < indices.Length; i++)
            {
                int key = prefix << 8 | indices[i];
                int code;
                if (table.TryGetValue(key, out code))
                {
                    prefix = code;
                    continue;
                }
                emit(prefix);
                if (nextCode == 4096)
                {
                    emit(clearCode);
                    table.Clear();
                    codeSize = 9;
                    nextCode = 258;
                }
                else
                {
                    table[key] = nextCode;
                    grow();
                }
                prefix = indices[i];
            }
            emit(prefix);
            grow();
            emit(endCode);
            if (bitCount > 0)
                block.Add((byte)bits);

            byte[] data = block.ToArray();
            for (int start = 0; start < data.Length; start += 255)
            {
                int count = Math.Min(255, data.Length - start);
                _out.WriteByte((byte)count);
                _out.Write(data, start, count);
            }
            _out.WriteByte(0);
        }

        private void WriteShort(int value)
        {
            _out.WriteByte((byte)(value & 0xFF));
            _out.WriteByte((byte)(value >> 8 & 0xFF));
        }

        private void WriteString(String s)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(s);
            _out.Write(bytes, 0, bytes.Length);
        }
    }
}
