// Stand-in for the Silverlight plug-in runtime: the application, its UI thread's dispatcher and timers,
// the browser bridge and the message box. What the browser would show is printed by the host.
using System.Windows.Threading;
using Silverlight;

namespace System.Windows
{
    public class StartupEventArgs : EventArgs { }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception exception) { ExceptionObject = exception; }

        public Exception ExceptionObject { get; private set; }
        public bool Handled { get; set; }
    }

    public class Application
    {
        public Application() { Current = this; }

        public static Application Current { get; private set; }
        public UIElement RootVisual { get; set; }
        public event EventHandler<StartupEventArgs> Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            Xaml.Load(component, resourceLocator);
        }

        internal void RaiseStartup() { Startup?.Invoke(this, new StartupEventArgs()); }

        internal void RaiseExit() { Exit?.Invoke(this, EventArgs.Empty); }

        /// <summary>An exception that escaped a handler; one left unhandled is printed.</summary>
        internal void RaiseUnhandledException(Exception exception)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(exception);
            UnhandledException?.Invoke(this, args);
            if (!args.Handled)
                Host.Print("unhandled: " + exception);
        }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    public static class MessageBox
    {
        /// <summary>
        /// Prints the text and returns at once; Silverlight shows a modal box and returns a
        /// MessageBoxResult.
        /// </summary>
        public static void Show(string messageBoxText) { Host.Print("MessageBox: " + messageBoxText); }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        public void BeginInvoke(Action a) { Host.Queue.Add(a); }
    }

    public class DispatcherTimer
    {
        internal DateTime Due;

        public TimeSpan Interval { get; set; }
        public event EventHandler Tick;

        public void Start()
        {
            Due = DateTime.Now + Interval;
            if (!Host.Timers.Contains(this))
                Host.Timers.Add(this);
        }

        public void Stop() { Host.Timers.Remove(this); }

        internal void RaiseTick()
        {
            Due = DateTime.Now + Interval;
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static HtmlWindow Window { get; } = new HtmlWindow();
    }

    public class HtmlWindow
    {
        public object Eval(string code)
        {
            // The script is printed, not run, and null is returned whatever the script would give
            // in a browser.
            Host.Print("Eval: " + code);
            return null;
        }

        /// <summary>
        /// Only prints the address and target; no page opens.
        /// </summary>
        public void Navigate(Uri navigateToUri, string target) { Host.Print("Navigate: " + navigateToUri + " " + target); }
    }
}
