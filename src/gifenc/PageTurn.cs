using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace gifenc
{
    /// <summary>
    /// Turns the first spread's right page over the spine onto the second spread. The front of the page
    /// narrows towards the spine and uncovers the second spread's right page; then its back, the second
    /// spread's left page, widens from the spine over the left page. Each spread is a left and a right page
    /// canvas, already children of the canvas that Initialize receives.
    /// </summary>
    public class PageTurn
    {
        private List<Canvas[]> _spreads = new List<Canvas[]>();
        private Canvas _canvas;
        public double Sensitivity = 1;
        public bool _turning;

        public void AddSpread(Canvas left, Canvas right)
        {
            _spreads.Add(new Canvas[] { left, right });
        }

        /// <summary>
        /// Stacks the spreads, the first on top.
        /// </summary>
        public void Initialize(Canvas canvas)
        {
            _canvas = canvas;
            for (int i = 0; i < _spreads.Count; i++)
            {
                _spreads[i][0].SetValue(Canvas.ZIndexProperty, _spreads.Count - i);
                _spreads[i][1].SetValue(Canvas.ZIndexProperty, _spreads.Count - i);
            }
        }

        /// <summary>
        /// The canvas with the page turned by sweep (0 to the canvas width) times Sensitivity.
        /// </summary>
        public WriteableBitmap TurnPage(double sweep)
        {
            if (_turning && _spreads.Count > 1)
            {
                double turned = Math.Min(1, sweep * Sensitivity / _canvas.Width);
                Canvas front = _spreads[0][1];
                Canvas back = _spreads[1][0];

                front.RenderTransform = new ScaleTransform { ScaleX = Math.Max(0, 1 - 2 * turned) };
                back.RenderTransform = new ScaleTransform { ScaleX = Math.Max(0, 2 * turned - 1), CenterX = back.Width };
                back.SetValue(Canvas.ZIndexProperty, _spreads.Count + 1);
            }
            return new WriteableBitmap(_canvas, null);
        }
    }
}
