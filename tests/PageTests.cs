/*
 * Checks MainPage through Session: each test starts the page with a chosen culture and service
 * setup, sends commands and reads the printed lines, which take the form name, type, colon, value.
 * Add takes pictures that Session.Picture writes into the shared folder, and previews are saved as
 * PNG and read back pixel by pixel in 0xRRGGBBAA form.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using StbImageSharp;
using Xunit;

namespace GifPageTurnEffect.Tests
{
    /// <summary>MainPage: the language, the error report, the service page, Add, Preview and Delete.</summary>
    public class PageTests
    {
        /// <summary>
        /// Shared by this class's tests: Wide is red on its left half and blue on its right, both
        /// opaque; Tall's top 100 rows are fully transparent and the rest opaque green.
        /// </summary>
        private static readonly string Wide = Session.Picture("wide.jpg", 800, 400, (x, y) => x < 400 ? 0xFF0000FFu : 0x0000FFFFu);
        private static readonly string Tall = Session.Picture("tall.png", 200, 300, (x, y) => y < 100 ? 0u : 0x00FF00FFu);

        [Theory]
        [InlineData("de-AT", "de-DE")]
        [InlineData("pt-BR", "pt-PT")]
        [InlineData("ru-RU", "ru-RU")]
        [InlineData("zh-CN", "zh-CN")]
        [InlineData("zh-HK", "zh-TW")]
        [InlineData("zh-SG", "en-US")]
        [InlineData("ja-JP", "en-US")]
        [InlineData("", "")]
        public void StartsInTheUsersLanguage(string culture, string uiCulture)
        {
            // Session sets both cultures to the given one, and the page's start-up then replaces
            // the UI culture that is read here; zh-SG and ja-JP fall back to en-US.
            using (new Session(service: false, culture: culture))
                Assert.Equal(uiCulture, CultureInfo.CurrentUICulture.Name);
        }

        [Fact]
        public void TextsComeInTheUsersLanguage()
        {
            // No Data.txt is written by default, so Generate asks for a sign-in, here in German
            // for de-CH.
            using (var session = new Session(culture: "de-CH"))
                Assert.Contains("MessageBoxEx TextBox: Bitte melden Sie sich an", session.Do("click btnGenerate\nshow"));
        }

        [Fact]
        public void AnErrorIsReportedToThePageEscaped()
        {
            string notes = Path.Combine(Session.Folder, "notes.txt");
            File.WriteAllText(notes, "no picture");
            using (var session = new Session())
            {
                string output = session.Do("click btnAdd " + notes);
                // The text file does not decode as a picture, and the page reports the error
                // through Eval as a thrown JavaScript Error.
                Assert.StartsWith("Eval: throw new Error(\"Unhandled Error in Silverlight Application unknown image type", output);
                // The stack trace's line breaks arrive as the two characters backslash and n, so
                // the whole report stays one line.
                Assert.Contains(@"\n   at ", output);
                Assert.EndsWith("\");\n", output);
                Assert.Single(output.Split('\n'), line => line.Length > 0);
            }
        }

        [Theory]
        [InlineData("ALROLOR0", false, true)]
        [InlineData("ALROLOR1", true, true)]
        [InlineData("no marker", false, false)]
        [InlineData(null, false, false)]
        public void TheServicePageSwitchesBannersAndAdd(string markers, bool banners, bool add)
        {
            // A null markers value starts no service; the other rows run the service with those
            // markers, and only ALROLOR1 shows the banners, while "no marker" also leaves Add
            // listing nothing.
            using (var session = new Session(markers, service: markers != null))
            {
                string shown = session.Do("click btnAdd " + Wide + "\nshow");
                Assert.Equal(banners, shown.Contains("webBrowser1 WebBrowser: http://www.gifservice.example/myoindex.php?pcode="));
                Assert.Equal(banners, shown.Contains("webBrowser2 WebBrowser: http://www.gifservice.example/myoindex2.php?pcode="));
                Assert.Contains(add ? "lbSrcImages ListBox: [wide.jpg] selected -1" : "lbSrcImages ListBox: [] selected -1", shown);
            }
        }

        [Fact]
        public void AddListsPicturesSizedByTheFirstWithTransparentPartsWhite()
        {
            string preview = Path.Combine(Session.Folder, "add.png");
            using (var session = new Session())
            {
                string shown = session.Do("click btnAdd " + Wide + " " + Tall + "\nshow\nselect lbSrcImages 1\nsave imageShow " + preview);
                // Add sizes the GIF by the first picture: 800x400 becomes 640x320, keeping its 2:1
                // ratio.
                Assert.Contains("lbSrcImages ListBox: [wide.jpg, tall.png] selected -1", shown);
                Assert.Contains("GifWidth TextBox: 640", shown);
                Assert.Contains("GifHeight TextBox: 320", shown);
            }
            ImageResult image = ImageResult.FromMemory(File.ReadAllBytes(preview), ColorComponents.RedGreenBlueAlpha);
            // Tall's transparent top shows as opaque white in the saved preview, while its lower
            // part stays green.
            Assert.Equal(0xFFFFFFFFu, Session.Pixel(image, 400, 200));
            Assert.Equal(0x00FF00FFu, Session.Pixel(image, 400, 300));
        }

        [Fact]
        public void PreviewFitsAndCentresThePicture()
        {
            string big = Session.Picture("big.png", 1000, 500, (x, y) => x < 500 ? 0xFF0000FFu : 0x0000FFFFu);
            string square = Session.Picture("square.png", 1000, 900, (x, y) => 0xFF0000FFu);
            string preview = Path.Combine(Session.Folder, "preview.png"), preview2 = Path.Combine(Session.Folder, "preview2.png");
            // The preview is 800x600, so the 1000x500 picture fits as 800x400, centred, and rows
            // 0-99 and 500-599 stay empty, as the checks below show.
            using (var session = new Session())
                Assert.Contains("imageShow Image: 800x600", session.Do("click btnAdd " + big + " " + square + "\nselect lbSrcImages 0\nsave imageShow " + preview + "\nshow\nselect lbSrcImages 1\nsave imageShow " + preview2));
            ImageResult image = ImageResult.FromMemory(File.ReadAllBytes(preview), ColorComponents.RedGreenBlueAlpha);
            Assert.Equal(0u, Session.Pixel(image, 400, 99));
            Assert.Equal(0xFF0000FFu, Session.Pixel(image, 0, 100));
            Assert.Equal(0x0000FFFFu, Session.Pixel(image, 799, 499));
            Assert.Equal(0u, Session.Pixel(image, 400, 500));
            image = ImageResult.FromMemory(File.ReadAllBytes(preview2), ColorComponents.RedGreenBlueAlpha);
            Assert.Equal(0u, Session.Pixel(image, 60, 300)); // fitted by its height, not cropped
            Assert.Equal(0xFF0000FFu, Session.Pixel(image, 400, 599));
        }

        [Fact]
        public void DeleteRemovesTheSelectedPicture()
        {
            using (var session = new Session())
            {
                // Deleting the first picture makes the remaining one the first, so the size
                // follows it at 200x300 and the preview is cleared.
                string shown = session.Do("click btnAdd " + Wide + " " + Tall + "\nselect lbSrcImages 0\nclick btnDeleteItem\nshow");
                Assert.Contains("lbSrcImages ListBox: [tall.png] selected -1", shown);
                Assert.Contains("GifWidth TextBox: 200", shown);
                Assert.Contains("GifHeight TextBox: 300", shown);
                Assert.Contains("imageShow Image: empty", shown);
                // A second Delete, with nothing selected, leaves the list as it is.
                Assert.Contains("lbSrcImages ListBox: [tall.png] selected -1", session.Do("click btnDeleteItem\nshow"));
            }
        }
    }
}
