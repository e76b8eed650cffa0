/*
 * Sends the typed user name and password as a query to the sign-in address and reads the whole
 * reply as text once the WebClient completes. Only the exact reply "success" saves the account to
 * Data.txt in isolated storage; any other reply, or a failed request, is a failure. In both cases
 * strValue and _bIsNeedResetLogin are set before MessageBoxChange is raised, so its handler can
 * read them.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Windows;
using System.Windows.Controls;

using GifPageTurnEffect.Resources;

namespace GifPageTurnEffect
{
    /// <summary>
    /// Signs in at the address that MainPage.Connect uses. Right credentials are saved as Data.txt, in the form
    /// that MainPage.Loading reads, and close the window with DialogResult true; wrong ones close it with false.
    /// Either way MessageBoxChange tells MainPage the message (strValue) and whether to ask again.
    /// </summary>
    public partial class Login : ChildWindow
    {
        public event EventHandler<EventArgs> MessageBoxChange;
        public bool _bIsNeedResetLogin = true;
        public String strValue = "";

        public Login()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Escaping keeps a '&' or '=' in either value from splitting the query; for example,
            // "a&b" is sent as "a%26b".
            string strLogin = string.Format("?username={0}&password={1}", Uri.EscapeDataString(txtUserName.Text), Uri.EscapeDataString(txtPassword.Password));

            WebClient wb = new WebClient();
            wb.OpenReadCompleted += new OpenReadCompletedEventHandler(webClient_OpenReadCompleted);
            wb.OpenReadAsync(new Uri("http://www.gifservice.example/social-galleries/index.php/login2/" + strLogin, UriKind.Absolute));
        }

        void webClient_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            Strings strings = (App.Current as App)._ResourcesStrings;

            string message = null;
            // On a failed request, e.Result is not read, so message stays null and the failure
            // branch is taken.
            if (e.Error == null)
                using (StreamReader sr = new StreamReader(e.Result)) message = sr.ReadToEnd();

            // The comparison is exact and case-sensitive, so "Success" or "success\n" counts as a
            // failure.
            if (message == "success")
            {
                // FileMode.Create replaces any earlier Data.txt, so only the last successful
                // sign-in is kept.
                using (IsolatedStorageFile appStore = IsolatedStorageFile.GetUserStoreForApplication())
                using (StreamWriter writer = new StreamWriter(new IsolatedStorageFileStream("Data.txt", FileMode.Create, appStore)))
                {
                    writer.Write("username=" + txtUserName.Text + ";password=" + txtPassword.Password + ";");
                }
                _bIsNeedResetLogin = false;
                strValue = strings.strLoginSuccess;
                this.DialogResult = true;
            }
            else
            {
                _bIsNeedResetLogin = true;
                strValue = strings.strLoginFailed;
                this.DialogResult = false;
            }

            // This is raised after DialogResult is set, so the window is already closing when
            // MainPage gets the message.
            if (MessageBoxChange != null)
                MessageBoxChange(this, EventArgs.Empty);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
