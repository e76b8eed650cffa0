// Stand-in for the Silverlight plug-in's host: loads the application's assembly, creates its Application,
// raises Startup and the root visual's Loaded, then runs typed commands, one a line, on one UI thread.
// WebClient completions (through the SynchronizationContext), Dispatcher.BeginInvoke and DispatcherTimer
// ticks run on that thread; an exception that escapes a handler raises Application.UnhandledException.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using StbImageWriteSharp;

namespace Silverlight
{
    public static class Host
    {
        internal static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        internal static readonly List<DispatcherTimer> Timers = new List<DispatcherTimer>();
        internal static readonly List<ChildWindow> Windows = new List<ChildWindow>();
        private static int _pending;
        private static string[] _answers = new string[0];

        /// <summary>Where the host prints what the browser would show.</summary>
        public static TextWriter Out = Console.Out;

        private class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) { Queue.Add(() => d(state)); }
            public override void OperationStarted() { Interlocked.Increment(ref _pending); }
            public override void OperationCompleted() { Interlocked.Decrement(ref _pending); }
        }

        /// <summary>The entry point: starts the application, then reads commands from standard input.</summary>
        public static void Main(Assembly application)
        {
            Start(application);
            string line;
            while ((line = Console.ReadLine()) != null)
                Do(line);
            Run(Application.Current.RaiseExit);
        }

        /// <summary>Starts the application on the calling thread, which becomes its UI thread.</summary>
        public static void Start(Assembly application)
        {
            Timers.Clear();
            Windows.Clear();
            Binding.All.Clear();
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            Type type = application.GetTypes().First(t => t.IsSubclassOf(typeof(Application)));
            var app = (Application)Activator.CreateInstance(type);
            Run(() =>
            {
                app.RaiseStartup();
                (app.RootVisual as FrameworkElement)?.RaiseLoaded();
            });
            WaitIdle();
        }

        /// <summary>Waits until no web request or queued call is pending, runs one command, and waits again.</summary>
        public static void Do(string line)
        {
            string[] words = line.Trim().Split(' ');
            WaitIdle();
            Run(() => Command(words[0], words.Skip(1).ToArray()));
            WaitIdle();
        }

        internal static void Print(string text) { Out.WriteLine(text); }

        internal static string[] TakeAnswers()
        {
            string[] answers = _answers;
            _answers = new string[0];
            return answers;
        }

        private static void Command(string command, string[] args)
        {
            object element = args.Length > 0 ? Find(args[0]) : null;
            if (command == "show")
                Show();
            else if (command == "wait")
            {
                DateTime end = DateTime.Now.AddSeconds(double.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture));
                Pump(() => DateTime.Now < end);
            }
            else if (element == null)
                Print("no element " + string.Join(" ", args.Take(1)));
            else if (command == "click")
            {
                // The words after the element name become the answers that the next OpenFileDialog
                // or SaveFileDialog takes in place of a user's choice.
                _answers = args.Skip(1).ToArray();
                if (element is ButtonBase button)
                    button.PerformClick();
                else
                    for (var e = (UIElement)element; e != null; e = e.Parent)
                        e.RaiseMouseLeftButtonUp();
            }
            else if (command == "type" && element is PasswordBox password)
                password.Password = string.Join(" ", args.Skip(1));
            else if (command == "type")
                ((TextBox)element).Text = string.Join(" ", args.Skip(1));
            else if (command == "check")
                ((CheckBox)element).IsChecked = ((CheckBox)element).IsChecked != true;
            else if (command == "select")
                ((ListBox)element).SelectedIndex = int.Parse(args[1]);
            else if (command == "save")
            {
                var bitmap = (BitmapSource)((Image)element).Source;
                var bytes = new byte[bitmap.Data.Length * 4];
                for (int i = 0; i < bitmap.Data.Length; i++)
                    for (int c = 0; c < 4; c++)
                        bytes[4 * i + c] = (byte)(bitmap.Data[i] >> (c == 3 ? 24 : 16 - 8 * c));
                using (var file = File.Create(args[1]))
                    new ImageWriter().WritePng(bytes, bitmap.PixelWidth, bitmap.PixelHeight, ColorComponents.RedGreenBlueAlpha, file);
            }
        }

        /// <summary>The open child windows, the top one first, then the page.</summary>
        private static IEnumerable<FrameworkElement> Tops()
        {
            return Enumerable.Reverse(Windows).Cast<FrameworkElement>().Append(Application.Current.RootVisual as FrameworkElement);
        }

        private static object Find(string name)
        {
            return Tops().Select(top => top.FindName(name)).FirstOrDefault(e => e != null);
        }

        private static void Show()
        {
            foreach (FrameworkElement top in Tops().Where(t => t.Names != null))
                foreach (var pair in top.Names)
                {
                    var e = (UIElement)pair.Value;
                    string state = e switch
                    {
                        TextBox t => t.Text,
                        PasswordBox p => new string('*', p.Password.Length),
                        CheckBox c => c.IsChecked == true ? "checked" : "unchecked",
                        ListBox l => "[" + string.Join(", ", l.Items.Cast<object>().Select(i => l.DisplayMemberPath == null ? i : i.GetType().GetProperty(l.DisplayMemberPath).GetValue(i))) + "] selected " + l.SelectedIndex,
                        Image i => i.Source is BitmapSource b ? b.PixelWidth + "x" + b.PixelHeight : "empty",
                        WebBrowser w => w.Source?.ToString(),
                        ContentControl c => c.Content as string,
                        _ => "",
                    };
                    Print(pair.Key + " " + e.GetType().Name + (e.Visibility == Visibility.Collapsed ? " (collapsed)" : "") + ": " + state);
                }
        }

        /// <summary>Runs queued calls until no web request or queued call is pending.</summary>
        private static void WaitIdle() { Pump(() => _pending > 0 || Queue.Count > 0); }

        /// <summary>Runs queued calls and due timer ticks while the condition holds.</summary>
        private static void Pump(Func<bool> condition)
        {
            // Timer ticks run only inside Pump, that is, while waiting around a command or during
            // "wait". Silverlight's timers tick whenever the UI thread is free.
            while (condition())
            {
                if (Queue.TryTake(out Action action, 10))
                    Run(action);
                foreach (DispatcherTimer timer in Timers.Where(t => t.Due <= DateTime.Now).ToArray())
                    Run(timer.RaiseTick);
            }
        }

        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                // An exception that no handler marks as Handled is only printed, and the host goes
                // on with the next command; Silverlight reports it to the hosting page.
                Application.Current.RaiseUnhandledException(e);
            }
        }
    }
}
