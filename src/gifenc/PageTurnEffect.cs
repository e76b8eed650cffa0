/*
 * Produces the frames of a page-turn animation over the main page's pictures, one page turn per
 * picture, for a caller that asks for each frame through ProcessFrame. The constructor first fits
 * every source picture into the output size on a black background. It then builds a PageTurn on a
 * shared canvas with two spreads: the current picture split into left and right halves, and the
 * next picture. ProcessFrame advances the turn by an equal step for Repeat frames, then rebuilds
 * the canvas for the next pair, wrapping from the last picture back to the first. The fitted
 * copies, the current index, the turn position and the frame counter are the state shared between
 * ProcessFrame and the canvas-building helpers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using System.Windows.Browser;

namespace gifenc
{
    public class PageTurnEffect : BaseEffect
    {
        private Random rand = new Random(DateTime.Now.Millisecond);
        private PageTurn _ptf;
        private Canvas _PageTurnCanvas;
        public WriteableBitmap _wtAnimated;
        /// <summary>
        /// Turn position passed to PageTurn.TurnPage, stepped up from 0 by _Dvalue and restarted at
        /// 0 for each new canvas.
        /// </summary>
        private double _percent;
        /// <summary>
        /// After InitCanvas, this is the index in _saveImages of the picture in the second spread,
        /// the page being turned to; ProcessFrame compares it with the last index to choose between
        /// advancing and wrapping.
        /// </summary>
        private int iShowImageindex;
        private int _pageturnCanvasWidth = 160;
        private int _pageturnCanvasHeight = 120;

        private GifPageTurnEffect.MainPage _mainpage;
        private ObservableCollection<GifPageTurnEffect.SourceImage> _SourceImages = new ObservableCollection<GifPageTurnEffect.SourceImage>();
        private ObservableCollection<GifPageTurnEffect.SourceImage> _saveImages = new ObservableCollection<GifPageTurnEffect.SourceImage>();
        /// <summary>
        /// Frames already returned for the current canvas; when it reaches _repeat the canvas is
        /// rebuilt.
        /// </summary>
        private int _showTimes;
        private int _repeat;
        /// <summary>
        /// Turn distance per frame. Example: width 160 and Repeat 20 give 8, so one turn walks 0,
        /// 8, ..., 152 over 20 frames.
        /// </summary>
        private double _Dvalue;

        public PageTurnEffect(UserControl uc)
        {
            // The cast throws InvalidCastException unless the control is a MainPage, whose
            // pictures, Repeat and output size drive everything below.
            _mainpage = (GifPageTurnEffect.MainPage)uc;
            _SourceImages = _mainpage.SrcImages;
            _repeat = _mainpage.Repeat;

            // Must run after _repeat is set, since it divides by it, and before InitCanvas, which
            // indexes the fitted copies it fills.
            ComputeImageSize();

            _pageturnCanvasWidth = _mainpage.OutputWidth;
            _pageturnCanvasHeight = _mainpage.OutputHeight;

            _PageTurnCanvas = new Canvas();
            _PageTurnCanvas.Width = _mainpage.OutputWidth;
            _PageTurnCanvas.Height = _mainpage.OutputHeight;
        
            ClearAllCanvas();
            InitCanvas(false);
        }

        /// <summary>
        /// process the every frame animated
        /// </summary>
        /// <param name="bmp"></param>
        /// <returns></returns>
        public override WriteableBitmap ProcessFrame(WriteableBitmap bmp)
        {
            // The incoming bitmap is not read; every frame is rendered by TurnPage. Until Repeat
            // frames have been shown, each call advances the turn by one step.
            if (_showTimes < _repeat)
            {
                bmp = _ptf.TurnPage(_percent);
                _percent += _Dvalue;
                if (_percent > _pageturnCanvasWidth)
                {
                    _percent = 0;
                }
                _showTimes++;
                return bmp;
            }
            else
            {
                // A full turn is done, so the canvas is rebuilt and its first frame returned,
                // counting as frame one of the next turn.
                _showTimes = 0;
                // More pictures follow, so the picture just turned to becomes the front spread and
                // the one after it the back.
                if (iShowImageindex < _saveImages.Count - 1)
                {                    
                    NextCanvas(false);

                    _percent = 0;
                    bmp = _ptf.TurnPage(_percent);
                    _showTimes++;
                }
                else
                {
                    // Clamps the index, which InitCanvas may have left at Count, so the front
                    // spread reads the last picture; NextCanvas(true) then pairs it with picture
                    // 0. Example with 3 pictures: the pairs go 0/1, 1/2, 2/0, 0/1.
                    iShowImageindex = _saveImages.Count - 1;
                    NextCanvas(true);

                    _percent = 0;
                    bmp = _ptf.TurnPage(_percent);
                    _showTimes++;
                }

            }      
            return bmp;
        }

        private void NextCanvas(bool isBack)
        {
            // Clearing first drops the old PageTurn and page halves; otherwise old halves would
            // stay on the shared canvas.
            ClearAllCanvas();
            InitCanvas(isBack);
        }

        /// <summary>
        /// add image to specified canvas by making their position
        /// </summary>
        /// <param name="wtSource"></param>
        /// <param name="index"></param>
        /// <param name="left"></param>
        /// <param name="isCeiling"></param>
        /// <returns></returns>
        private Canvas AddImageToCanvas(WriteableBitmap wtSource,int index,double left,bool isCeiling)
        {           
            Image Img = new Image();
            // Stretch.Fill scales the half bitmap from CutBitmap to the page size set below.
            Img.Source = CutBitmap(wtSource, index);
            Img.Stretch = Stretch.Fill;
            // w / 2 divides as int, so the left half is floored and the right half rounded up.
            if (isCeiling)
                Img.Width = Math.Ceiling((double)_pageturnCanvasWidth / 2);
            else
                Img.Width = _pageturnCanvasWidth / 2;
            Img.Height = _pageturnCanvasHeight;

            Canvas CanvasTemp = new Canvas();
            CanvasTemp.Children.Add(Img);
            if (isCeiling)
                CanvasTemp.Width = Math.Ceiling((double)_pageturnCanvasWidth / 2);
            else
                CanvasTemp.Width = _pageturnCanvasWidth / 2;
            CanvasTemp.Height = _pageturnCanvasHeight;

            // Each half lives in its own holder canvas on the shared page-turn canvas, and the
            // holder is returned for AddSpread.
            _PageTurnCanvas.Children.Add(CanvasTemp);
            // Example, width 161: the left half is 80 px at 0 and the right half 81 px at 81 - 1 =
            // 80, together covering 0..160; width 160: 80 px at 0 and 80 px at 80.
            if (isCeiling)
                CanvasTemp.SetValue(Canvas.LeftProperty, left - _pageturnCanvasWidth % 2);
            else
                CanvasTemp.SetValue(Canvas.LeftProperty, left);
            CanvasTemp.SetValue(Canvas.TopProperty, 0.0);

            return CanvasTemp;
        }

        /// <summary>
        /// create the canvas
        /// create the pageturn and add sprend
        /// </summary>
        /// <param name="isBack"></param>
        private void InitCanvas(bool isBack)
        {
            _ptf = new PageTurn();
            // The front spread uses the picture at the current index, before the index moves.
            _ptf.AddSpread(
                    AddImageToCanvas(_saveImages[iShowImageindex].Wb,0,0.0,false),
                    AddImageToCanvas(_saveImages[iShowImageindex].Wb,1,Math.Ceiling((double)_pageturnCanvasWidth / 2),true)
                    );

            // isBack wraps to picture 0 for the back spread; otherwise the next picture is used.
            if (isBack == true)
                iShowImageindex = 0;
            else
                iShowImageindex++;

            // With a single picture the PageTurn would get only one spread, so a white page is
            // added as a spread after it.
            if (_saveImages.Count == 1)
                AddWhiteBackground();

            // Skips the back spread when the index has run past the last picture; the isBack path
            // sets it to 0, which is in range.
            if (iShowImageindex <= (_saveImages.Count - 1))
                _ptf.AddSpread(
                        AddImageToCanvas(_saveImages[iShowImageindex].Wb,0,0.0, false),
                        AddImageToCanvas(_saveImages[iShowImageindex].Wb,1,Math.Ceiling((double)_pageturnCanvasWidth / 2), true)
                        );

            // Initialize is called after the spreads are in place, with the canvas that holds
            // their pages.
            _ptf.Initialize(_PageTurnCanvas);
            _ptf.Sensitivity = 1.2;
            _ptf._turning = true;
        }

        /// <summary>
        /// according to the index, to adjust left part or right part
        /// </summary>
        /// <param name="wtSource"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        private WriteableBitmap CutBitmap(WriteableBitmap wtSource, int index)
        {
            // The bitmap is half as wide as the source; with an odd width the integer division
            // drops one column.
            WriteableBitmap wtTemp = new WriteableBitmap(wtSource.PixelWidth / 2, wtSource.PixelHeight);
            int start, end = wtSource.PixelWidth;
            // Index 0 makes the loop run over the left columns; any other index runs over the
            // right half and writes it shifted left by the half width.
            if (index == 0)
                start = wtSource.PixelWidth / 2;
            else
                start = 0;
            // Example, width 161: half is 80, so index 0 copies columns 0..79, index 1 copies
            // columns 80..159, and column 160 is left out. Width 160: columns 0..79 and 80..159.
            if ((wtSource.PixelWidth) % 2 != 0)
                end = wtSource.PixelWidth - 1;

            for (int yPixel = 0; yPixel < wtSource.PixelHeight; yPixel++)
                for (int xPixel = (wtSource.PixelWidth) / 2 - start; xPixel < end - start; xPixel++)
                {
                    int pixel = wtSource.Pixels[yPixel * wtSource.PixelWidth + xPixel];
                    if (index == 0)
                        wtTemp.Pixels[yPixel * wtTemp.PixelWidth + xPixel] = pixel;
                    else
                        wtTemp.Pixels[yPixel * wtTemp.PixelWidth + (xPixel - wtTemp.PixelWidth)] = pixel;
                }
            // Invalidate makes the written Pixels show when the bitmap is drawn.
            wtTemp.Invalidate();

            return wtTemp;
        }

        private void ClearAllCanvas()
        {
            _PageTurnCanvas.Children.Clear();
            // Setting _ptf to null leaves InitCanvas to create a fresh PageTurn.
            _ptf = null;
        }

        /// <summary>
        /// when image only one, add white background, because pageturn orignal design for at least has 2 images
        /// </summary>
        private void AddWhiteBackground()
        {
            // A white canvas rendered into a bitmap supplies the blank page, and both halves share
            // that bitmap.
            Canvas CanvasTemp1 = new Canvas();

            CanvasTemp1.Background = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            CanvasTemp1.Width = Math.Ceiling((double)_pageturnCanvasWidth / 2);
            CanvasTemp1.Height = _pageturnCanvasHeight;
            WriteableBitmap wTemp = new WriteableBitmap(CanvasTemp1, null);
            wTemp.Invalidate();

            Image ImgTemp = new Image();
            ImgTemp.Source = wTemp;
            ImgTemp.Width = Math.Ceiling((double)_pageturnCanvasWidth / 2);
            ImgTemp.Height = _pageturnCanvasHeight;
            Canvas CanvasTemp = new Canvas();
            CanvasTemp.Children.Add(ImgTemp);
            ImgTemp.Visibility = System.Windows.Visibility.Visible;
            CanvasTemp.Width = Math.Ceiling((double)_pageturnCanvasWidth / 2);
            CanvasTemp.Height = _pageturnCanvasHeight;
            _PageTurnCanvas.Children.Add(CanvasTemp);
            CanvasTemp.Visibility = System.Windows.Visibility.Visible;
            CanvasTemp.SetValue(Canvas.LeftProperty, 0.0);
            CanvasTemp.SetValue(Canvas.TopProperty, 0.0);
            // The left half sits at 0 with the ceiling width and ZIndex 1, above the right half.
            CanvasTemp.SetValue(Canvas.ZIndexProperty, 1);

            Image ImgTemp1 = new Image();
            ImgTemp1.Source = wTemp;
            ImgTemp1.Width = _pageturnCanvasWidth / 2;
            ImgTemp1.Height = _pageturnCanvasHeight;
            Canvas CanvasTemp2 = new Canvas();
            CanvasTemp2.Children.Add(ImgTemp1);
            ImgTemp1.Visibility = System.Windows.Visibility.Visible;
            CanvasTemp2.Width = _pageturnCanvasWidth / 2;
            CanvasTemp2.Height = _pageturnCanvasHeight;
            _PageTurnCanvas.Children.Add(CanvasTemp2);
            CanvasTemp2.Visibility = System.Windows.Visibility.Visible;
            // The right half starts at the exact midpoint, for example 80.5 for width 161.
            CanvasTemp2.SetValue(Canvas.LeftProperty, (double)_pageturnCanvasWidth / 2);
            CanvasTemp2.SetValue(Canvas.TopProperty, 0.0);
            CanvasTemp2.SetValue(Canvas.ZIndexProperty, 0);

            _ptf.AddSpread(CanvasTemp, CanvasTemp2);

        }

        /// <summary>
        /// calculate image  and pageturn size for PageTurn demo
        /// </summary>
        private void ComputeImageSize()
        {
            _pageturnCanvasWidth = _mainpage.OutputWidth;
            _pageturnCanvasHeight = _mainpage.OutputHeight;    
        
            for (int i = 0; i < _SourceImages.Count; i++)
            {
                // New SourceImage objects keep the main page's pictures untouched; only Wb is
                // replaced, by the fitted version.
                GifPageTurnEffect.SourceImage saveSourceImage = new GifPageTurnEffect.SourceImage();
                saveSourceImage.Filename = _SourceImages[i].Filename;
                saveSourceImage.Src = _SourceImages[i].Src;
                saveSourceImage.Wb = BaseOnSaveSizeToAdjustSourceImages(_SourceImages[i].Wb);
                _saveImages.Add(saveSourceImage);
            }

            _Dvalue = (double)_pageturnCanvasWidth / _repeat;
        }

        /// <summary>
        /// fit the image into the output size, centred on a black background
        /// </summary>
        /// <param name="wt"></param>
        /// <returns></returns>
        private WriteableBitmap BaseOnSaveSizeToAdjustSourceImages(WriteableBitmap wt)
        {

            // Pictures at least as wide as the output, by ratio, fill the output width and others the output
            // height. The other side follows the aspect ratio, truncated to int. Example: 300x400
            // into 160x120 gives CH 120 and CW 90, centred at X 35, Y 0.
            double Rate =(double) wt.PixelWidth / wt.PixelHeight;
            int CW, CH;
            if (Rate >= (double)_mainpage.OutputWidth / _mainpage.OutputHeight)
            {
                CW = _mainpage.OutputWidth;
                CH = (int)(CW / Rate);
            }
            else
            {
                CH = _mainpage.OutputHeight;
                CW = (int)(CH * Rate);
            }

            // The black backdrop fills the bands that the fitted picture leaves uncovered.
            Rectangle rBack = new Rectangle();
            rBack.Fill = new SolidColorBrush(Colors.Black);
            rBack.Width = _mainpage.OutputWidth;
            rBack.Height = _mainpage.OutputHeight;

            TranslateTransform tt = new TranslateTransform();
            tt.X = ((double)_mainpage.OutputWidth - CW) / 2;
            tt.Y = ((double)_mainpage.OutputHeight - CH) / 2;

            Image imgSource = new Image();
            imgSource.Source = wt;
            imgSource.Width = CW;
            imgSource.Height = CH;
            imgSource.Stretch = Stretch.Fill;

            WriteableBitmap wTemp = new WriteableBitmap(_mainpage.OutputWidth, _mainpage.OutputHeight);
            // Render order matters: black first, then the picture on top; Invalidate commits both
            // renders to the pixels.
            wTemp.Render(rBack, null);
            wTemp.Render(imgSource, tt);
            wTemp.Invalidate();

            return wTemp;
        }
    }
    
}
