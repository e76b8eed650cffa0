using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Silverlight;
using StbImageSharp;
using StbImageWriteSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GifPageTurnEffect.Tests
{
    /// <summary>
    /// The program as the start command runs it: the web service stand-in on this machine, reached through
    /// http_proxy (account ann:secret), and the application in the Silverlight stand-in's host, in process.
    /// </summary>
    public sealed class Session : IDisposable
    {
        /// <summary>
        /// Static field initialisers run before the static constructor body, so Port is already set
        /// when http_proxy is built from it.
        /// </summary>
        private static readonly int Port = FreePort();
        /// <summary>
        /// One folder serves the whole run; tests write their pictures and GIFs into it, and
        /// nothing here deletes them.
        /// </summary>
        public static readonly string Folder = Directory.CreateTempSubdirectory("gifpageturn").FullName;
        private readonly Process _service;
        public readonly string Started;

        static Session()
        {
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + Port);
        }

        /// <summary>credentials: the saved Data.txt; null, a first run without it.</summary>
        public Session(string markers = "ALROLOR0", string culture = "en-US", bool service = true, string credentials = null)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Deleted first, so one test's credentials never carry over into the next Session.
                if (store.FileExists("Data.txt"))
                    store.DeleteFile("Data.txt");
                if (credentials != null)
                    using (var writer = new StreamWriter(store.CreateFile("Data.txt")))
                        writer.Write(credentials);
            }
            if (service)
            {
                string root = AppContext.BaseDirectory;
                // Walks up from the test binaries' folder until it reaches one that holds stubs.
                while (!Directory.Exists(Path.Combine(root, "stubs")))
                    root = Path.GetDirectoryName(root);
                var start = new ProcessStartInfo("python3", Path.Combine(root, "stubs", "gifservice", "gifservice.py"));
                start.Environment["GIFSERVICE_PORT"] = Port.ToString();
                start.Environment["GIFSERVICE_MARKERS"] = markers;
                start.Environment["GIFSERVICE_ACCOUNT"] = "ann:secret";
                start.Environment["GIFSERVICE_UPLOADS"] = Path.Combine(Folder, "uploads");
                _service = Process.Start(start);
                // Waits up to 100 tries of 50 ms, about 5 seconds, for the port to accept a
                // connection, then goes on either way.
                for (int i = 0; i < 100 && !Listening(); i++)
                    Thread.Sleep(50);
            }
            // An empty culture name gives the invariant culture, whose Name is also empty.
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo(culture);
            var output = new StringWriter();
            // Out is swapped before Start, so start-up output lands in Started rather than in a
            // later Do.
            Host.Out = output;
            Host.Start(typeof(App).Assembly);
            Started = output.ToString();
        }

        /// <summary>Runs the host's commands, one a line, and returns what it printed.</summary>
        public string Do(string commands)
        {
            var output = new StringWriter();
            Host.Out = output;
            foreach (string line in commands.Split('\n'))
                Host.Do(line);
            return output.ToString();
        }

        public void Dispose()
        {
            if (_service != null)
            {
                // Kills the process, then waits, so it has ended before the next Session starts
                // one on the same port.
                _service.Kill();
                _service.WaitForExit();
            }
        }

        /// <summary>A picture file; pixel gives 0xRRGGBBAA.</summary>
        public static string Picture(string name, int width, int height, Func<int, int, uint> pixel)
        {
            var data = new byte[width * height * 4];
            // Byte c takes the bits from 24-8c down: for 0xFF0000FF the bytes are FF, 00, 00, FF,
            // that is R, G, B, A.
            for (int i = 0; i < width * height; i++)
                for (int c = 0; c < 4; c++)
                    data[4 * i + c] = (byte)(pixel(i % width, i / width) >> (24 - 8 * c));
            string path = Path.Combine(Folder, name);
            using (var file = File.Create(path))
                if (name.EndsWith(".jpg"))
                    new ImageWriter().WriteJpg(data, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, file, 95);
                else
                    new ImageWriter().WritePng(data, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, file);
            return path;
        }

        public static List<ImageResult> Frames(string gif)
        {
            // Copies each frame's Data into a new ImageResult, so the returned list holds arrays
            // of its own.
            using (var stream = File.OpenRead(gif))
                return ImageResult.AnimatedGifFramesFromStream(stream, StbImageSharp.ColorComponents.RedGreenBlueAlpha)
                    .Select(f => new ImageResult { Width = f.Width, Height = f.Height, Data = (byte[])f.Data.Clone() }).ToList();
        }

        /// <summary>0xRRGGBBAA.</summary>
        public static uint Pixel(ImageResult image, int x, int y)
        {
            // Assumes four bytes per pixel, so the image must have been decoded as
            // RedGreenBlueAlpha.
            int i = 4 * (y * image.Width + x);
            return (uint)(image.Data[i] << 24 | image.Data[i + 1] << 16 | image.Data[i + 2] << 8 | image.Data[i + 3]);
        }

        private static bool Listening()
        {
            try
            {
                new TcpClient("127.0.0.1", Port).Dispose();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener stops at once so the service
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
