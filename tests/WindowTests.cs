/*
 * Drives the application through a Session that takes text commands and returns the windows,
 * navigation and control text they produce, and checks the child windows that way. The sign-in
 * test follows one session from the tip through a failed and a successful login to a written GIF.
 * Other tests cover cancelling, uploading with stored credentials and the start-up markers that
 * open the advertisement.
 */
using System.IO;
using System.IO.IsolatedStorage;
using Xunit;

namespace GifPageTurnEffect.Tests
{
    /// <summary>The child windows: Login, UploadImageWindow and Advertisement.</summary>
    public class WindowTests
    {
        /// <summary>
        /// A 64 by 48 picture whose pixels all get the same value, made once and shared by every
        /// test here.
        /// </summary>
        private static readonly string Red = Session.Picture("red.png", 64, 48, (x, y) => 0xFF0000FFu);

        [Fact]
        public void SignInAsksUntilTheCredentialsAreRightThenSaves()
        {
            string gif = Path.Combine(Session.Folder, "signed.gif");
            using (var session = new Session())
            {
                session.Do("click btnAdd " + Red);
                Assert.Contains("StackMessageBox StackPanel: \nMessageBoxEx TextBox: Please sign in", session.Do("click btnGenerate " + gif + "\nshow"));
                // After the wait the output begins with the signup navigation and the Login
                // window, and the tip panel is collapsed.
                string tipGone = session.Do("wait 10.5\nshow");
                Assert.StartsWith("Navigate: http://www.gifservice.example/social-galleries/index.php/signup _blank\nwindow opened: Login\n", tipGone);
                Assert.Contains("StackMessageBox StackPanel (collapsed)", tipGone);

                Assert.Contains("MessageBoxEx TextBox: The user name or password is wrong", session.Do("type txtUserName ann\ntype txtPassword wrong\nclick OKButton\nshow"));
                // Dismissing the error message reopens Login, so the user can try again.
                Assert.Equal("window opened: Login\n", session.Do("click MessageBoxEx"));
                Assert.Contains("MessageBoxEx TextBox: You are signed in", session.Do("type txtUserName ann\ntype txtPassword secret\nclick OKButton\nshow"));
                // A good sign-in writes the credentials to Data.txt in the user's isolated store
                // as key=value pairs, each ending in a semicolon.
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                using (var reader = new StreamReader(store.OpenFile("Data.txt", FileMode.Open)))
                    Assert.Equal("username=ann;password=secret;", reader.ReadToEnd());

                // Once signed in, generating prints nothing and writes the GIF, which is expected
                // to hold 10 frames.
                Assert.Equal("", session.Do("click MessageBoxEx\nclick btnGenerate " + gif));
                Assert.Equal(10, Session.Frames(gif).Count);
            }
        }

        [Fact]
        public void CancelLeavesTheUserSignedOut()
        {
            using (var session = new Session())
            {
                session.Do("click btnAdd " + Red + "\nclick btnGenerate\nclick MessageBoxEx");
                Assert.Equal("window closed: Login\n", session.Do("click CancelButton"));
                // Cancel saved nothing, so the next Generate opens Login again.
                Assert.Equal("window opened: Login\n", session.Do("click btnGenerate"));
            }
        }

        [Fact]
        public void UploadSendsTheSavedGifOrShowsTheRefusal()
        {
            string gif = Path.Combine(Session.Folder, "upload.gif");
            // Credentials given to the Session let Generate go straight to upload without asking
            // for a sign-in.
            using (var session = new Session(credentials: "username=ann;password=secret;"))
            {
                string shown = session.Do("click btnAdd " + Red + "\ncheck chkIsUpLoad\nclick btnGenerate " + gif + "\nshow");
                Assert.StartsWith("window opened: UploadImageWindow\n", shown);
                // The third line of the output holds the result address, and its last path part
                // names the stored copy, which must match the saved GIF byte for byte.
                string address = shown.Split('\n')[2];
                Assert.StartsWith("txtResult TextBox: http://www.gifservice.example/uploads/ann-", address);
                string name = address.Substring(address.LastIndexOf('/') + 1);
                Assert.Equal(File.ReadAllBytes(gif), File.ReadAllBytes(Path.Combine(Session.Folder, "uploads", name)));

                // A wrong password makes the window show "refused" in its result box.
                new UploadImageWindow(7, new MemoryStream(File.ReadAllBytes(gif)), "ann", "wrong").Show();
                Assert.Contains("txtResult TextBox: refused", session.Do("show"));
            }
        }

        [Theory]
        [InlineData("ALROLOR2", "myoindex.php")]
        [InlineData("ALROLOR3", "myoindex2.php")]
        public void MarkersOpenTheAdvertisement(string marker, string banner)
        {
            using (var session = new Session(marker))
            {
                // Started holds what the application printed while starting with the given marker.
                Assert.Equal("window opened: Advertisement\n", session.Started);
                Assert.Contains("\nwebBrowserAd WebBrowser: http://www.gifservice.example/" + banner + "?pcode=", session.Do("show"));
            }
        }
    }
}
