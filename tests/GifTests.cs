/*
 * Checks the GIF that the page's Generate writes by driving the page through Session commands and
 * decoding the file frame by frame with StbImageSharp, then checks the encoder alone on a bitmap
 * of many colours. Pictures come from Session.Picture and are compared through Session.Pixel, both
 * in 0xRRGGBBAA form, so 0xFF0000FF is opaque red and 0x0000FFFF opaque blue.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using StbImageSharp;
using Xunit;

namespace GifPageTurnEffect.Tests
{
    /// <summary>Generate, and the rules of the encoder that it rests on.</summary>
    public class GifTests
    {
        private const string SignedIn = "username=ann;password=secret;";

        [Fact]
        public void GenerateTurnsEachPictureOntoTheNextAndTheLastOntoTheFirst()
        {
            string red = Session.Picture("turn-red.png", 320, 240, (x, y) => 0xFF0000FFu);
            string blue = Session.Picture("turn-blue.png", 300, 240, (x, y) => 0x0000FFFFu);
            string gif = Path.Combine(Session.Folder, "turn.gif");
            using (var session = new Session(credentials: SignedIn))
                session.Do("click btnAdd " + red + " " + blue + "\nclick btnGenerate " + gif);

            var frames = Session.Frames(gif);
            // Two pictures make two turns of ten frames each, red onto blue and then blue back
            // onto red; every frame takes the first picture's 320x240.
            Assert.Equal(20, frames.Count);
            Assert.All(frames, f => Assert.Equal((320, 240), (f.Width, f.Height)));
            byte[] bytes = File.ReadAllBytes(gif);
            string text = Encoding.Latin1.GetString(bytes);
            // Finds the first graphic control extension; bytes 4 and 5 after its start hold the
            // delay, low byte first, in hundredths of a second, so 200 ms reads as 20.
            int control = text.IndexOf("\x21\xF9\x04");
            Assert.Equal(20, bytes[control + 4] | bytes[control + 5] << 8); // the frame rate's delay: 1000 / 5 ms
            Assert.Contains("NETSCAPE2.0\x03\x01\0\0", text); // loops for ever
            Assert.Equal(0xFF0000FFu, Session.Pixel(frames[0], 300, 120));
            Assert.Equal(0xFF0000FFu, Session.Pixel(frames[5], 10, 120)); // the left page is not yet covered
            Assert.Equal(0x0000FFFFu, Session.Pixel(frames[5], 150, 120)); // the back comes down from the spine
            Assert.Equal(0x0000FFFFu, Session.Pixel(frames[5], 300, 120)); // the front is over
            Assert.Equal(0x0000FFFFu, Session.Pixel(frames[9], 10, 120));
            // The 300-wide blue picture in a 320-wide frame leaves 20 columns uncovered, and x=5
            // is one of them.
            Assert.Equal(0x000000FFu, Session.Pixel(frames[10], 5, 120)); // narrower than the output: fitted, black beside it
            Assert.Equal(0xFF0000FFu, Session.Pixel(frames[19], 100, 120));
            Assert.Equal(0xFF0000FFu, Session.Pixel(frames[19], 300, 120));
        }

        [Fact]
        public void OnePictureTurnsOntoAWhitePage()
        {
            string red = Session.Picture("one.png", 100, 80, (x, y) => 0xFF0000FFu);
            string gif = Path.Combine(Session.Folder, "one.gif");
            using (var session = new Session(credentials: SignedIn))
                session.Do("click btnAdd " + red + "\nclick btnGenerate " + gif);

            var frames = Session.Frames(gif);
            Assert.Equal(10, frames.Count);
            Assert.Equal(0xFF0000FFu, Session.Pixel(frames[0], 90, 40));
            // Masks the alpha byte: the white page is the encoder's transparent colour, so it
            // decodes with alpha 0.
            Assert.Equal(0u, Session.Pixel(frames[9], 10, 40) & 0xFF); // white, so transparent
            Assert.Equal(0u, Session.Pixel(frames[9], 90, 40) & 0xFF);
        }

        [Fact]
        public void AFrameRateOfZeroEndsInAMessage()
        {
            string red = Session.Picture("zero.png", 40, 30, (x, y) => 0xFF0000FFu);
            // The whole output is one message box line carrying .NET's DivideByZeroException text.
            using (var session = new Session(credentials: SignedIn))
                Assert.Equal("MessageBox: Attempted to divide by zero.\n", session.Do("click btnAdd " + red + "\ntype GifFrameRate 0\nclick btnGenerate " + Path.Combine(Session.Folder, "zero.gif")));
        }

        [Fact]
        public void LzwCodesReadBackAndWhiteIsTransparent()
        {
            var random = new Random(1);
            var bitmap = new WriteableBitmap(300, 200);
            for (int i = 0; i < bitmap.Pixels.Length; i++)
            {
                // The index maps to 3-3-2 levels: 182 gives levels 5, 5, 2, that is R=182, G=182,
                // B=170; 255 gives white, so the last 20000 of the 60000 pixels form one white
                // run.
                int index = i < 40000 ? random.Next(256) : 255; // noise fills the code table; a run needs long codes
                bitmap.Pixels[i] = unchecked((int)0xFF000000) | (index >> 5) * 255 / 7 << 16 | (index >> 2 & 7) * 255 / 7 << 8 | (index & 3) * 255 / 3;
            }
            var stream = new MemoryStream();
            var encoder = new NGif.AnimatedGifEncoder(null);
            encoder.Start(stream);
            encoder.SetTransparent(Colors.White);
            encoder.SetSize(300, 200);
            encoder.AddFrame(bitmap);
            encoder.Finish();

            stream.Position = 0;
            ImageResult frame = ImageResult.AnimatedGifFramesFromStream(stream, ColorComponents.RedGreenBlueAlpha).Single();
            for (int i = 0; i < bitmap.Pixels.Length; i++)
            {
                // White decodes as all zero, transparent; any other pixel drops its alpha byte and
                // gains opaque 0xFF, so 0xFF123456 is expected as 0x123456FF.
                uint expected = (uint)bitmap.Pixels[i] == 0xFFFFFFFF ? 0u : (uint)bitmap.Pixels[i] << 8 | 0xFF;
                Assert.Equal(expected, Session.Pixel(frame, i % 300, i / 300));
            }
        }
    }
}
