using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Browser;
using System.Threading;
using System.Globalization;

using GifPageTurnEffect.Resources;

namespace GifPageTurnEffect
{
    public partial class App : Application
    {
        /// <summary>
        /// Created in the App constructor, so before Application_Startup changes the UI culture.
        /// </summary>
        public Strings _ResourcesStrings = new Strings();

        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;

            this.InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // An empty name (the invariant culture) leaves the UI culture unchanged. For the
            // languages below, only the first two letters decide, so every region maps to one
            // fixed region: pt-br becomes pt-pt. Only CurrentUICulture changes, and formatting
            // still follows CurrentCulture.
            String sCultureName = Thread.CurrentThread.CurrentCulture.Name.ToLower();
            if (sCultureName.Length > 0)
            {
                if (sCultureName.Substring(0, 2) == "de")
                {
                    CultureInfo customCulture = new CultureInfo("de-de");
                    Thread.CurrentThread.CurrentUICulture = customCulture;
                }
                else if (sCultureName.Substring(0, 2) == "fr")
                {
                    CultureInfo customCulture = new CultureInfo("fr-fr");
                    Thread.CurrentThread.CurrentUICulture = customCulture;
                }
                else if (sCultureName.Substring(0, 2) == "es")
                {
                    CultureInfo customCulture = new CultureInfo("es-es");
                    Thread.CurrentThread.CurrentUICulture = customCulture;
                }
                else if (sCultureName.Substring(0, 2) == "pt")
                {
                    CultureInfo customCulture = new CultureInfo("pt-pt");
                    Thread.CurrentThread.CurrentUICulture = customCulture;
                }
                else if (sCultureName.Substring(0, 2) == "tr")
                {
                    CultureInfo customCulture = new CultureInfo("tr-tr");
                    Thread.CurrentThread.CurrentUICulture = customCulture;
                }
                else if (sCultureName.Substring(0, 2) == "hu")
                {
                    CultureInfo customCulture = new CultureInfo("hu-hu");
                    Thread.CurrentThread.CurrentUICulture = customCulture;
                }
                else if (sCultureName.Substring(0, 2) == "ru")
                {
                    CultureInfo customCulture = new CultureInfo("ru-ru");
                    Thread.CurrentThread.CurrentUICulture = customCulture;
                }
                else if (sCultureName == "zh-cn") { 
                    CultureInfo customCulture = new CultureInfo("zh-cn");
                    Thread.CurrentThread.CurrentUICulture = customCulture;
                }
                else if (sCultureName == "zh-tw" || sCultureName == "zh-hk")
                {
                    // zh-hk shares the zh-tw choice. Any other Chinese name, such as zh-sg, falls
                    // through to en-us.
                    CultureInfo customCulture = new CultureInfo("zh-tw");
                    Thread.CurrentThread.CurrentUICulture = customCulture;
                }
                else{
                    CultureInfo customCulture = new CultureInfo("en-us");
                    Thread.CurrentThread.CurrentUICulture = customCulture;
                }          
            }
            // Load the main control here
            this.RootVisual = new MainPage();
        }

        private void Application_Exit(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Error handling when an an exception is thrown and not caught. 
        /// 
        /// See full documentation at http://code.msdn.microsoft.com/Silverlight-Deployment-30a55236
        /// </summary>
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // Only handle the exception if the debugger is not attached. Otherwise the debugger will not be
            // able to examine the call stack of the exception when it occurs.
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                // We need to make sure we set Handled to true, to avoid crashing
                e.Handled = true;

                // Dispatch a message to the host page using the browser bridge
                Deployment.Current.Dispatcher.BeginInvoke(delegate
                {
                    // Report the error via the browser bridge
                    ReportErrorToDOM(e);
                });
            }
        }

        /// <summary>
        /// Backslashes are doubled first so the \n escapes added afterwards stay single. Double
        /// quotes become single quotes because the text sits inside a double-quoted JavaScript
        /// string. "\r\n" is replaced before lone "\n" and "\r", so one line break yields one \n.
        /// </summary>
        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            // Any failure of the browser call is swallowed, so reporting an error cannot raise
            // another one from this handler.
            try
            {
                // Get the exception object
                string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                
                // Make it safe to pass to the host, simplify the quoting
                errorMsg = errorMsg.Replace("\\", "\\\\").Replace('"', '\'').Replace("\r\n", @"\n").Replace("\n", @"\n").Replace("\r", @"\n");

                // Invoke the host's JS error handler, passing in the exception.
                HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            }
            catch (Exception)
            {}
        }
    }
}
