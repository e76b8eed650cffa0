/*
 * Collects JPEG and PNG images, previews them and writes them out as an animated GIF through
 * NGif.AnimatedGifEncoder, optionally handing the result to an upload window. On load it fetches a
 * remote page, and adding and saving only work when that text contains the marker ALROLOR; further
 * markers toggle the two browser controls and open advertisement windows. Generate first reads
 * stored credentials from isolated storage and sends them to a login URL. Only a reply of exactly
 * "success" leads to saveGif; otherwise a tips message and then the Login dialog are shown. Images
 * live in the shared SrcImages collection, whose first item fixes the aspect ratio used by
 * ComputeImageSize and AdjustSaveBitmapSize.
 */
#region
using System;
using System.Windows;
using System.Windows.Controls;

using System.ComponentModel;

using System.Collections.ObjectModel;

using System.IO.IsolatedStorage;

using System.Windows.Media.Imaging;
using System.IO;

using System.Windows.Threading;

using System.Windows.Media;

using System.Net;

using System.Windows.Input;
using System.Windows.Browser;
#endregion 

namespace GifPageTurnEffect
{
    public partial class MainPage : UserControl,INotifyPropertyChanged
    {
        #region "Notify Property Changed Code"
        /// <summary>
        /// Backing delegate for PropertyChanged, raised by FirePropertyChanged; none of the
        /// property setters below raise it themselves.
        /// </summary>
        private PropertyChangedEventHandler _propertyChanged;

        //the Event is now the delegate
        public event PropertyChangedEventHandler PropertyChanged
        {
            // Lock-free subscribe: take a snapshot of the current delegate, build the combined one
            // and store it only if the field still holds the snapshot; if another thread changed
            // it meanwhile, CompareExchange returns a different value and the loop retries with
            // the fresh delegate.
            add
            {
                PropertyChangedEventHandler original;
                PropertyChangedEventHandler newValue;
                do
                {
                    original = _propertyChanged;
                    newValue = (PropertyChangedEventHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref _propertyChanged, newValue, original) != original);
            }
            // Same retry loop as add, built with Delegate.Remove; removing a handler that was
            // never added leaves the delegate unchanged.
            remove
            {
                PropertyChangedEventHandler original;
                PropertyChangedEventHandler newValue;
                do
                {
                    original = _propertyChanged;
                    newValue = (PropertyChangedEventHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref _propertyChanged, newValue, original) != original);
            }
        }

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        private void FirePropertyChanged(string property)
        {
            if (_propertyChanged != null)
                _propertyChanged(this, new PropertyChangedEventArgs(property));
        }
        #endregion 

        private String _strNameSuffix = "";
        /// <summary>
        /// Shared image list: frames are encoded in its order, and its first item decides the
        /// output aspect ratio.
        /// </summary>
        public ObservableCollection<SourceImage> _srcimages = new ObservableCollection<SourceImage>();
        private int _saveBitmapWidth;
        private int _saveBitmapHeight;
        /// <summary>
        /// Width divided by height of the first image, set in ComputeImageSize and reused by
        /// AdjustSaveBitmapSize to derive the height when the width is capped.
        /// </summary>
        private double _bitmapSizeRate;
        /// <summary>
        /// True once the fetched page contains ALROLOR; btnAdd_Click and saveGif return at once
        /// while it is false.
        /// </summary>
        private bool _IsFindTitle;
        private bool _isAlrolor0;
        private bool _isAlrolor1;
        private bool _isAlrolor2;
        private bool _isAlrolor3;
        /// <summary>
        /// Stays true until ShowLoginUI has opened the signup link once;
        /// loginWebClient_OpenReadCompleted uses it to choose between the tips message and the
        /// login dialog.
        /// </summary>
        private bool _bIsConnectHttp = true;

        // Controllable Properties
        private int _frame_rate; // frames/sec
        /// <summary>
        /// saveGif turns this into a frame delay of 1000/FrameRate milliseconds, so 5 gives 200 ms;
        /// a value of 0 throws in that integer division, which saveGif catches and shows as a
        /// message.
        /// </summary>
        public int FrameRate
        {
            get { return _frame_rate; }
            set { _frame_rate = value; }
        }

        private int _width;
        public int OutputWidth
        {
            get { return _width; }
            set { _width = value; }
        }
        private int _height;
        public int OutputHeight
        {
            get { return _height; }
            set { _height = value; }
        }
        private bool isFirstTimeToSave = true;
        private bool _loop;
        public bool Loop
        {
            get { return _loop; }
            set { _loop = value; }
        }
        private string _transparent_color;
        public string TransparentColor
        {
            get { return _transparent_color; }
            set { _transparent_color = value; }
        }
        private int _effect_number;
        public int EffectNumber
        {
            get { return _effect_number; }
            set { _effect_number = value; }
        }
        private int _repeat;
        /// <summary>
        /// Number of consecutive copies of each image added as frames; with 10 copies and a 200 ms
        /// delay, each image stays on screen for 2 seconds.
        /// </summary>
        public int Repeat
        {
            get { return _repeat; }
            set { _repeat = value; }
        }

        public ObservableCollection<SourceImage> SrcImages
        {
            get { return _srcimages; }
        }

        #region "UI Variable"
        String strUserName = "";
        String strPassword = "";

        /// <summary>
        /// Used as a one-shot timer: showMessageBox starts it and its tick stops it.
        /// </summary>
        DispatcherTimer _TimerShowMessage = new DispatcherTimer();

        /// <summary>
        /// Set after a failed login or after the login dialog closes without success; ShowLoginUI
        /// acts only while it is true.
        /// </summary>
        private bool _bIsNeedLogin = false;
        #endregion 

        /// <summary>
        /// The setters raise no notification, so each default is announced explicitly after
        /// DataContext points at this page, letting bindings read the initial values.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();
            DataContext = this;

            FrameRate = 5;
            OutputWidth = 160;
            OutputHeight = 120;
            Loop = true;
            TransparentColor = "FFFFFF";
            EffectNumber = 1;
            Repeat = 10;

            FirePropertyChanged("OutputWidth");
            FirePropertyChanged("OutputHeight");
            FirePropertyChanged("FrameRate");
            FirePropertyChanged("Loop");
            FirePropertyChanged("TransparentColor");
            FirePropertyChanged("EffectNumber");
            FirePropertyChanged("Repeat");

            this.Loaded += new RoutedEventHandler(MainPage_Loaded);
            
            // TimeSpan(days, hours, minutes, seconds), so the message stays for 10 seconds.
            _TimerShowMessage.Interval = new TimeSpan(0, 0, 0, 10);
            _TimerShowMessage.Tick += new EventHandler(_TimerShowMessage_Tick);
        }

        /// <summary>
        /// Stopping first makes each showMessageBox produce a single tick; it then hides the
        /// message and continues to the login UI, exactly as clicking the message border does.
        /// </summary>
        void _TimerShowMessage_Tick(object sender, EventArgs e)
        {
            _TimerShowMessage.Stop();
            StackMessageBox.Visibility = Visibility.Collapsed;
            ShowLoginUI();
        }


        /// <summary>
        /// The downloaded text feeds FindTitle; the two browser controls load independently, and
        /// their pages do not affect any flag.
        /// </summary>
        void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            WebClient wb = new WebClient();
            wb.OpenReadCompleted += new OpenReadCompletedEventHandler(webClient_OpenReadCompleted);

            wb.OpenReadAsync(new Uri("http://www.gifservice.example/myoindex.php", UriKind.Absolute));
            webBrowser1.Navigate(new Uri("http://www.gifservice.example/myoindex.php?pcode=gifpageturneffect"));
            webBrowser2.Navigate(new Uri("http://www.gifservice.example/myoindex2.php?pcode=gifpageturneffect"));
        }

        void webClient_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            // On a download error nothing happens, so _IsFindTitle stays false and adding and
            // saving stay disabled.
            if (e.Error == null)
            {
                StreamReader sr = new StreamReader(e.Result);
                string message = sr.ReadToEnd();
                sr.Close();

                FindTitle(message);
            }
        }

        /// <summary>
        /// Each marker is tested on the whole text independently, so several can apply: with both
        /// ALROLOR0 and ALROLOR1 the later check wins and the browsers end up visible, and ALROLOR2
        /// with ALROLOR3 opens two advertisement windows. Every numbered marker also contains
        /// ALROLOR, so any of them sets _IsFindTitle.
        /// </summary>
        private void FindTitle(string strmsg)
        {
            _IsFindTitle = strmsg.IndexOf("ALROLOR") >= 0;
             

            _isAlrolor0 = strmsg.IndexOf("ALROLOR0") >= 0;
            _isAlrolor1 = strmsg.IndexOf("ALROLOR1") >= 0;
            _isAlrolor2 = strmsg.IndexOf("ALROLOR2") >= 0;
            _isAlrolor3 = strmsg.IndexOf("ALROLOR3") >= 0;

            if (_isAlrolor0)
            {
                webBrowser1.Visibility = Visibility.Collapsed;
                webBrowser2.Visibility = Visibility.Collapsed;
            }

            if (_isAlrolor1)
            {
                webBrowser1.Visibility = Visibility.Visible;
                webBrowser2.Visibility = Visibility.Visible;
            }

            if (_isAlrolor2)
            {
                Advertisement adver = new Advertisement(false, this);
                adver.Show();
            }

            if (_isAlrolor3)
            {
                Advertisement adver = new Advertisement(true, this);
                adver.Show();
            }
        }


        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (!_IsFindTitle)  return;

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "JPEG files(*.jpg)|*.jpg|PNG files (*.png)|*.png";
            dlg.FilterIndex = 1;
            dlg.Multiselect = true;
            if (dlg.ShowDialog() == true)
            {
                foreach (FileInfo nextFiles in dlg.Files)
                {
                    // Each file is opened twice: this stream is decoded into the bitmap and
                    // disposed in finally, while the second stream, stored in Src, is closed in
                    // this file only by btnDeleteItem_Click.
                    Stream fileStream = nextFiles.OpenRead();
                    try
                    {
                        SourceImage srcImage = new SourceImage();
                        srcImage.Src = nextFiles.OpenRead();
                        srcImage.Filename = nextFiles.Name;

                        BitmapImage bmpImage = new BitmapImage();
                        bmpImage.SetSource(fileStream);
                        // The WriteableBitmap is what sizing, the preview and the encoder read
                        // later.
                        srcImage.Wb = new WriteableBitmap(bmpImage);

                        SrcImages.Add(srcImage);
                    }
                    finally
                    {
                        if (fileStream != null)
                            fileStream.Dispose();
                    }
                }
                FirePropertyChanged("SrcImages");
                // Sizing follows the first image in the list, so adding more images does not
                // change it; AddWhiteBackground then flattens every image, including ones added
                // earlier.
                ComputeImageSize();


                //add white background
                AddWhiteBackground();
            }
        }

        /// <summary>
        /// Accepts six hex digits (RRGGBB, alpha stays FF) or eight (AARRGGBB) once any '#' is
        /// removed. "FFFFFF" gives opaque white; "80FF0000" gives a=0x80, r=0xFF, g=0, b=0. Fewer
        /// than six digits make Substring throw and non-hex characters make byte.Parse throw, both
        /// caught in saveGif.
        /// </summary>
        private Color HexColor(string hex)
        {
            hex = hex.Replace("#", "");

            byte a = 0xFF;
            byte r = 0xFF;
            byte g = 0xFF;
            byte b = 0xFF;

            int start = 0;

            if (hex.Length == 8)
            {
                a = byte.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                start = 2;
            }

            r = byte.Parse(hex.Substring(start, 2), System.Globalization.NumberStyles.HexNumber);
            g = byte.Parse(hex.Substring(start + 2, 2), System.Globalization.NumberStyles.HexNumber);
            b = byte.Parse(hex.Substring(start + 4, 2), System.Globalization.NumberStyles.HexNumber);

            return Color.FromArgb(a, r, g, b);
        }

        /// <summary>
        /// Caps the width at 640 and derives the height from the first image's ratio: width 1000
        /// with ratio 1.6 becomes 640×400. Below 640 the user's width and height are kept as they
        /// are; either way the text boxes show the result.
        /// </summary>
        private void AdjustSaveBitmapSize()
        {
            #region "Compute Image Size"
            if (OutputWidth >= 640)
            {
                OutputWidth = 640;
                OutputHeight = (int)(640 / _bitmapSizeRate);
            }
            
            GifWidth.Text = OutputWidth.ToString();
            GifHeight.Text = OutputHeight.ToString();
            #endregion 
        }

        private void btnGenerate_Click(object sender, RoutedEventArgs e)
        {
            Loading();
        }

        /// <summary>
        /// Shows the selected image in an 800×600 preview, shrinking it to fit while keeping its
        /// aspect ratio and never enlarging it, then centering it.
        /// </summary>
        private void lbSrcImages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lbSrcImages != null && lbSrcImages.SelectedItem != null)
            {
                Double bmpWidth = ((SourceImage)lbSrcImages.SelectedItem).Wb.PixelWidth;
                Double bmpHeight = ((SourceImage)lbSrcImages.SelectedItem).Wb.PixelHeight;

                Image oldImage = new Image();
                oldImage.Source = ((SourceImage)lbSrcImages.SelectedItem).Wb;

                double w, h;
                // Wide images hit the width limit first: 1000×500 becomes 800×400 and is shifted
                // down by 100.
                if (bmpWidth >= 800 && bmpHeight <= 600)
                {
                    w = 800;
                    h = (int)(800 * bmpHeight / bmpWidth);
                }
                else if (bmpHeight >= 600 && bmpWidth <= 800)
                {
                    // Tall images hit the height limit: 400×1200 gives 600/3 = 200 wide, 600 high,
                    // shifted right by 300.
                    w = (int)(600 / (bmpHeight / bmpWidth));
                    h = 600;
                }
                else if (bmpWidth >= 800 && bmpHeight >= 600)
                {
                    // When both sides exceed the limits, comparing the ratio with 4:3 picks the
                    // limiting side: 1600×900 has ratio 1.78 ≥ 1.33, so it becomes 800×450 with a
                    // vertical offset of 75.
                    if (bmpWidth / bmpHeight >= 800.0 / 600)
                    {
                        w = 800;
                        h = (int)(800 * bmpHeight / bmpWidth);
                    }
                    else
                    {
                        h = 600;
                        w = (int)(600 * bmpWidth / bmpHeight);
                    }
                }
                else
                {
                    // Images within 800×600 keep their size; 400×300 is centered with offsets 200
                    // and 150.
                    w = (int)bmpWidth;
                    h = (int)bmpHeight;
                }
                TranslateTransform trans = new TranslateTransform();
                trans.X = (800 - w) / 2;
                trans.Y = (600 - h) / 2;

                oldImage.Width = w;
                oldImage.Height = h;

                // A fresh 800×600 bitmap holds the centered image; pixels outside it stay
                // transparent.
                WriteableBitmap bmp = new WriteableBitmap(800, 600);

                bmp.Render(oldImage, trans);
                bmp.Invalidate();

                imageShow.Source = bmp;
            }
        }


        /// <summary>
        /// Derives the output size from the first image only: 1024×768 gives ratio 1.333 and
        /// 640×480, while 320×240 is kept as is. Only the text boxes and saved fields change, and
        /// an empty list leaves everything untouched.
        /// </summary>
        private void ComputeImageSize()
        {
            if (_srcimages.Count == 0) return;

            #region "Compute Image Size"
            _bitmapSizeRate = (double)_srcimages[0].Wb.PixelWidth / _srcimages[0].Wb.PixelHeight;

            if (_srcimages[0].Wb.PixelWidth >= 640)
            {
                _saveBitmapWidth = 640;
                _saveBitmapHeight = (int)(640 / _bitmapSizeRate);
            }
            else
            {
                _saveBitmapWidth = _srcimages[0].Wb.PixelWidth;
                _saveBitmapHeight = _srcimages[0].Wb.PixelHeight;
            }

            GifWidth.Text = _saveBitmapWidth.ToString();
            GifHeight.Text = _saveBitmapHeight.ToString();
            #endregion 
        }


        /// <summary>
        /// Matches the selection by reference, closes that item's Src stream before removing it,
        /// then recomputes the size from the new first image and clears the preview.
        /// </summary>
        private void btnDeleteItem_Click(object sender, RoutedEventArgs e)
        {
            if (lbSrcImages.SelectedItem == null)
                return;

            for (int i = 0; i < _srcimages.Count; i++)
            {
                if (_srcimages[i] == (SourceImage)lbSrcImages.SelectedItem)
                {
                    _srcimages[i].Src.Close();
                    _srcimages.RemoveAt(i);
                    ComputeImageSize();
                    imageShow.Source = null;
                    return;
                }
            }
        }

        /// <summary>
        /// Renders each bitmap over a white canvas of the same pixel size, so transparent areas
        /// become white before encoding; each call reprocesses every image, including ones already
        /// flattened.
        /// </summary>
        private void AddWhiteBackground()
        {
            #region "fix no backgroud issue caused by drafting"
            for (int i = 0; i < _srcimages.Count; i ++ )
            {
                Canvas canvas = new Canvas();

                canvas.Background = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
                canvas.Width = _srcimages[i].Wb.PixelWidth;
                canvas.Height = _srcimages[i].Wb.PixelHeight;
                
                Image img = new Image();
                img.Source = _srcimages[i].Wb;
                img.Width = _srcimages[i].Wb.PixelWidth;
                img.Height = _srcimages[i].Wb.PixelHeight;
                // Capturing the canvas gives a bitmap that already holds the white background, and
                // the image is then drawn over it.
                WriteableBitmap bWriteableBitmap = new WriteableBitmap(canvas, null);
                bWriteableBitmap.Render(img, null);
                bWriteableBitmap.Invalidate();
                
                _srcimages[i].Wb = bWriteableBitmap;
            }
            #endregion 
        }

        private void Border_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _TimerShowMessage.Stop();
            StackMessageBox.Visibility = Visibility.Collapsed;
            ShowLoginUI();
        }

        /// <summary>
        /// Acts only when a login is needed; the first time it also opens the signup page in a new
        /// window through MyHyperlinkButton.ClickMe, then it shows a new Login dialog.
        /// </summary>
        private void ShowLoginUI()
        {
            if (_bIsNeedLogin)
            {
                if (_bIsConnectHttp)
                {
                    _bIsConnectHttp = false;
                    MyHyperlinkButton hyperlink = new MyHyperlinkButton();
                    hyperlink.NavigateUri = new Uri("http://www.gifservice.example/social-galleries/index.php/signup");
                    hyperlink.TargetName = "_blank";
                    hyperlink.ClickMe();
                }

                Login loginDialog = new Login();
                loginDialog.MessageBoxChange += new EventHandler<EventArgs>(loginDialog_MessageBoxChange);
                loginDialog.Show();
                loginDialog.Closed += new EventHandler(loginDialog_Closed);
            }
        }

        /// <summary>
        /// Login state and message text both come from the dialog that raised the event.
        /// </summary>
        private void loginDialog_MessageBoxChange(object sender, EventArgs e)
        {
            _bIsNeedLogin = (sender as Login)._bIsNeedResetLogin;
            showMessageBox((sender as Login).strValue);
        }

        /// <summary>
        /// Restarting the timer makes the box hide 10 seconds after the most recent message.
        /// </summary>
        private void showMessageBox(String strValue)
        {
            _TimerShowMessage.Start();
            StackMessageBox.Visibility = Visibility.Visible;
            MessageBoxEx.Text = strValue;
        }

        /// <summary>
        /// Both values are URL-escaped and null counts as empty; the reply is handled in
        /// loginWebClient_OpenReadCompleted.
        /// </summary>
        public void Connect(String strUserName,String strUserPassword)
        {
            string strLogin = string.Format("?username={0}&password={1}", Uri.EscapeDataString(strUserName ?? ""), Uri.EscapeDataString(strUserPassword ?? ""));
            string strLoginURL = "http://www.gifservice.example/social-galleries/index.php/login2/" + strLogin;

            WebClient wb = new WebClient();
            wb.OpenReadCompleted += new OpenReadCompletedEventHandler(loginWebClient_OpenReadCompleted);

            wb.OpenReadAsync(new Uri(strLoginURL, UriKind.Absolute));
        }

        /// <summary>
        /// Only a body equal to "success" leads to saveGif. Otherwise the first failure shows the
        /// tips message, whose timer or a click later opens the login UI; once the signup link has
        /// been opened, failures go straight to ShowLoginUI. Download errors are ignored.
        /// </summary>
        void loginWebClient_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                StreamReader sr = new StreamReader(e.Result);
                String message = sr.ReadToEnd();
                sr.Close();
                
                if (message == "success")  saveGif();
                else 
                {
                    _bIsNeedLogin = true;

                    if (_bIsConnectHttp)
                    {
                        String strMessage = ((App.Current as App)._ResourcesStrings).strLoginTips;
                        showMessageBox(strMessage);
                    }
                    else
                    {
                        ShowLoginUI();
                    }
                }
            }
        }

        /// <summary>
        /// Only a dialog closed with DialogResult true clears the login requirement.
        /// </summary>
        void loginDialog_Closed(object sender, EventArgs args)
        {
            if ((sender as Login).DialogResult == true)
            {
                _bIsNeedLogin = false;
            }
            else
            {
                _bIsNeedLogin = true;
            }
        }


        /// <summary>
        /// Reads stored credentials from Data.txt, and every path that does not throw ends in
        /// exactly one Connect call. When the text is 9 characters or shorter, or a separator is
        /// missing, Connect gets whatever strUserName and strPassword already hold, which start out
        /// empty.
        /// </summary>
        private void Loading()
        {
            using (IsolatedStorageFile appStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                IsolatedStorageFileStream AppData = new IsolatedStorageFileStream("Data.txt", System.IO.FileMode.OpenOrCreate, appStore);

                StreamReader stream = new StreamReader(AppData);
                String message = stream.ReadToEnd();

                if (message.Length <= 9)
                {
                    Connect(strUserName, strPassword);
                    AppData.Dispose();
                    AppData.Close();
                    appStore.Dispose();
                    return;
                }

                // Expected layout: a 9-character prefix, the username, ';', another 9-character
                // prefix, the password, ';'. For "AAAAAAAAAbob;BBBBBBBBBpw1;", num is 12 and the
                // username is "bob"; the rest is "BBBBBBBBBpw1;", num2 is 12 and the password is
                // "pw1".
                int num = message.IndexOf(';');
                if (num == -1)
                {
                    Connect(strUserName, strPassword);
                    AppData.Dispose();
                    AppData.Close();
                    appStore.Dispose();
                    return;
                }

                //username
                strUserName = message.Substring(9, num - 9);
                //password
                string password = message.Substring(num + 1);
                // If the second ';' is missing, the username has already been updated but the
                // password keeps its previous value.
                int num2 = password.IndexOf(';');
                if (num2 == -1)
                {
                    Connect(strUserName, strPassword);
                    AppData.Dispose();
                    AppData.Close();
                    appStore.Dispose();
                    return;
                }
                strPassword = password.Substring(9, num2 - 9);

                AppData.Dispose();
                AppData.Close();
                appStore.Dispose();
            }

            Connect(strUserName, strPassword);
        }



        private void saveGif()
        {
            #region "注释"
            // Both checks run before any dialog, so nothing is shown without the marker or without
            // images.
            if (!_IsFindTitle) return;// if no title return

            if (lbSrcImages.Items.Count == 0) return;// no images return
            #endregion 
            

            SaveFileDialog dlg = new SaveFileDialog();
            dlg.DefaultExt = ".gif";
            dlg.Filter = "GIF files (*.gif)|*.gif";
            dlg.FilterIndex = 1;

            Stream stream = null;
            Stream s = null;

            bool? result = dlg.ShowDialog();

            if (result == true)
            {
                #region "Compute Image Size"
                // Caps the size before the encoder reads OutputWidth and OutputHeight.
                AdjustSaveBitmapSize();
                #endregion

                try
                {
                    // creates the encoder
                    NGif.AnimatedGifEncoder e = new NGif.AnimatedGifEncoder(this);
                    // retrievies a stream to a file
                    s = dlg.OpenFile();
                    // starts the encoding process
                    e.Start(s);
                    // sets the transparent color
                    e.SetTransparent(HexColor(TransparentColor));
                    // sets the repeat count. 0: infinite loop
                    e.SetRepeat(Loop ? 0 : 1);
                    // sets the time between frames
                    e.SetDelay(1000/FrameRate);
                    // sets the size of the output image
                    e.SetSize(OutputWidth, OutputHeight);


                    e.SetEffect(EffectNumber);
                    #region "replacing"
                    // Frames follow list order, each image repeated Repeat times in a row: 3
                    // images with Repeat 10 give 30 frames.
                    foreach (SourceImage srcImg in SrcImages)
                    {
                        for (int i = 0; i < Repeat; i++)
                        {
                            e.AddFrame(srcImg.Wb);
                        }
                    }
                    #endregion 
                    // stops the encoding process when done
                    e.Finish();

                    #region "fix Memory fragmentation issue!"
                    // After Finish, the whole written file is read back from the start into
                    // memory, so the upload works from its own copy of the encoded bytes.
                    long iLength = s.Length;
                    byte[] arrBytes = new byte[iLength];

                    s.Seek(0, System.IO.SeekOrigin.Begin);
                    s.Read(arrBytes, 0, (int)iLength);

                    stream = new MemoryStream(arrBytes, 0, (int)iLength);

                    s.Close();
                    #endregion 
                }
                catch (Exception ex)
                {
                    // Any failure, such as a bad color string or a zero frame rate, leaves stream
                    // null, so no upload follows.
                    if (s != null) s.Close();
                    MessageBox.Show(ex.Message);
                }
            }
            // Reached even when the save dialog was cancelled; stream is then null and nothing is
            // uploaded.
            if (chkIsUpLoad.IsChecked == true)
            {
                // The current second, 0 to 59, is passed along as the upload number.
                int nUploadNumber = System.DateTime.Now.Second;
                if (stream != null)
                {
                    if (stream.Length > 0)
                    {
                        UploadImageWindow uploadWindow = new UploadImageWindow(nUploadNumber, stream, strUserName, strPassword);
                        uploadWindow.Show();
                    }
                }
            }
        }
    }
}
