using System;
using System.Windows.Controls;

namespace GifPageTurnEffect
{
    /// <summary>
    /// A hyperlink that code can click: it opens NavigateUri in TargetName.
    /// </summary>
    public class MyHyperlinkButton : HyperlinkButton
    {
        public void ClickMe()
        {
            base.OnClick();
        }
    }
}
