using System;
using System.Windows;
using System.Windows.Controls;

namespace GifPageTurnEffect
{
    /// <summary>
    /// The vendor's banner page in a window: the first of MainPage's two banners, or with bIsSecond the second.
    /// </summary>
    public partial class Advertisement : ChildWindow
    {
        public Advertisement(bool bIsSecond, MainPage mainPage)
        {
            InitializeComponent();

            string strPage = bIsSecond ? "myoindex2.php" : "myoindex.php";
            webBrowserAd.Navigate(new Uri("http://www.gifservice.example/" + strPage + "?pcode=gifpageturneffect"));
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
