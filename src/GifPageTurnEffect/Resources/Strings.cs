using System;
using System.Resources;

namespace GifPageTurnEffect.Resources
{
    /// <summary>
    /// The texts of Strings.resx, each read in the UI culture of the moment it is read.
    /// </summary>
    public class Strings
    {
        private static ResourceManager resourceManager = new ResourceManager("GifPageTurnEffect.Resources.Strings", typeof(Strings).Assembly);

        public String strLoginTips
        {
            get { return resourceManager.GetString("strLoginTips"); }
        }

        public String strLoginSuccess
        {
            get { return resourceManager.GetString("strLoginSuccess"); }
        }

        public String strLoginFailed
        {
            get { return resourceManager.GetString("strLoginFailed"); }
        }
    }
}
