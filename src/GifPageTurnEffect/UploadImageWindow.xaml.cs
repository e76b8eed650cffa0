/*
 * Reads the whole GIF stream into memory and sends it as the body of an upload. The escaped user
 * name, password and upload number go in the query. When the WebClient completes, txtResult shows
 * either the reply decoded as UTF-8 or the error's message.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace GifPageTurnEffect
{
    /// <summary>
    /// Sends a saved GIF with the account to the gallery, and shows the service's answer: the address of the
    /// kept GIF, or the refusal.
    /// </summary>
    public partial class UploadImageWindow : ChildWindow
    {
        public UploadImageWindow(int nUploadNumber, Stream stream, string strUserName, string strPassword)
        {
            InitializeComponent();

            // Read fills the array from the stream's current position, so the stream is expected
            // to be at its start.
            byte[] arrBytes = new byte[stream.Length];
            stream.Read(arrBytes, 0, arrBytes.Length);

            // A null name or password is sent as an empty value, not left out.
            string strUpload = string.Format("?username={0}&password={1}&number={2}", Uri.EscapeDataString(strUserName ?? ""), Uri.EscapeDataString(strPassword ?? ""), nUploadNumber);

            WebClient wb = new WebClient();
            wb.UploadDataCompleted += new UploadDataCompletedEventHandler(webClient_UploadDataCompleted);
            wb.UploadDataAsync(new Uri("http://www.gifservice.example/social-galleries/index.php/upload2/" + strUpload, UriKind.Absolute), arrBytes);
        }

        void webClient_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            txtResult.Text = e.Error == null ? Encoding.UTF8.GetString(e.Result) : e.Error.Message;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
