using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DSWebAppFramework.Common;
using FastFAR.Common.Desktop;
using FastFAR.Core.Persistence;
using FastFAR.Core.Utility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FastFAR.Tests
{
    /// <summary>
    /// The real program on a data folder of its own: FFWindow runs on its own UI thread, page events go
    /// in as the page sends them and the page's lines are read back. Disposing ends the input, which
    /// closes the window as the user would.
    /// </summary>
    public class AppSession : IDisposable
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Xvfb resets when its last client leaves, and a connection made during the reset fails: a
        /// program that exits, or System.Drawing opening the display for its DPI and closing it again,
        /// can reset it under the window's connection. The tests hold a connection of their own from
        /// the time they load, so no connection after it meets a reset.
        /// </summary>
        private static readonly IntPtr Display = HoldDisplay();

        /// <summary>
        /// One UI thread for every session, as in the program: Mono posts all async continuations to
        /// the UI thread that first needed them.
        /// </summary>
        private static readonly Control Ui = StartUiThread();

        /// <summary>
        /// The display is held and the UI thread started when the tests load, before any test starts
        /// a program.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void StartWithTheTests()
        {
            RuntimeHelpers.RunClassConstructor(typeof(AppSession).TypeHandle);
        }

        private BlockingCollection<string> input;
        private PageLines output;
        private ManualResetEvent closed;
        private int next;

        public readonly string BaseDataPath = Path.Combine(Path.GetTempPath(), "fastfar-tests", Guid.NewGuid().ToString("N"));
        public FFWindow Window { get; private set; }

        /// <summary>
        /// What the main page got at start: contentView_Initialize's parameters.
        /// </summary>
        public JObject Start { get; private set; }

        public string DataFolder => Path.Combine(BaseDataPath, "SellaNia", "FastFAR");

        /// <summary>
        /// Installs the shipped content database with the given rows before the program starts.
        /// </summary>
        public AppSession(Action<DSPersistence> content = null)
        {
            Directory.CreateDirectory(DataFolder);
            var mainDb = Path.Combine(DataFolder, Constants.MainDbName);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "main.db"), mainDb);
            var persistence = new DSPersistence();
            persistence.SetDB(mainDb);
            (content ?? CoreData.AddContentRows)(persistence);
            Open();
        }

        /// <summary>
        /// Starts the program again on the same data folder.
        /// </summary>
        public void Restart()
        {
            Close();
            Open();
        }

        /// <summary>
        /// Ends the input, which closes the window as the user would.
        /// </summary>
        public void Close()
        {
            input.CompleteAdding();
            var ended = Ended(Wait);
            if (!ended)
                Ui.Invoke(new Action(Window.Dispose));
            Assert.True(ended, "the window did not close:\n" + output);
        }

        private void Open()
        {
            input = new BlockingCollection<string>();
            output = new PageLines();
            closed = new ManualResetEvent(false);
            next = 0;
            // Each run starts as a new process does, with no database registered yet.
            DSPersistence.dbPathHolder.Clear();
            DSResources.BaseDataPath = BaseDataPath;
            DSPage.Input = new QueueReader(input);
            DSPage.Output = output;
            var shown = Ui.BeginInvoke(new Action(() =>
            {
                Window = new FFWindow();
                Window.FormClosed += (sender, e) => closed.Set();
                Window.Show();
            }));
            Assert.True(shown.AsyncWaitHandle.WaitOne(Wait), "the window did not open:\n" + output);
            Ui.EndInvoke(shown);
            Start = NextPage("contentView_Initialize");
            // The start's sync (auto-sync is on) ends before the test goes on.
            Next("progress hidden");
        }

        public void Send(string pageEvent)
        {
            input.Add(pageEvent);
        }

        /// <summary>
        /// The next line, after the last one taken, that starts with the prefix.
        /// </summary>
        public string Next(string prefix)
        {
            return output.WaitFor(ref next, line => line.StartsWith(prefix), Wait)
                ?? throw new Xunit.Sdk.XunitException("No line starting with '" + prefix + "' in:\n" + output);
        }

        /// <summary>
        /// The parameters of the next call of the page function.
        /// </summary>
        public JObject NextPage(string function) => NextObject("page " + function);

        /// <summary>
        /// The JSON object of the next line that starts with the kind ("message", "confirm", ...).
        /// </summary>
        public JObject NextObject(string kind) => JObject.Parse(Next(kind + " ").Substring(kind.Length + 1));

        public bool Ended(TimeSpan wait)
        {
            return closed.WaitOne(wait);
        }

        public void Dispose()
        {
            Close();
            Directory.Delete(BaseDataPath, true);
        }

        private static IntPtr HoldDisplay()
        {
            var display = IntPtr.Zero;
            for (var tries = 0; Environment.OSVersion.Platform == PlatformID.Unix && display == IntPtr.Zero && tries < 50; tries++)
            {
                display = XOpenDisplay(IntPtr.Zero);
                if (display == IntPtr.Zero)
                    Thread.Sleep(100);
            }
            return display;
        }

        [DllImport("libX11")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        private static Control StartUiThread()
        {
            Control control = null;
            Exception failure = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                try
                {
                    control = new Control();
                    control.CreateControl();
                }
                catch (Exception e)
                {
                    failure = e;
                }
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(ready.WaitOne(Wait), "the UI thread did not start");
            Assert.True(failure == null, "the UI thread did not start: " + failure);
            return control;
        }

        private class QueueReader : TextReader
        {
            private readonly BlockingCollection<string> lines;

            public QueueReader(BlockingCollection<string> lines)
            {
                this.lines = lines;
            }

            public override string ReadLine()
            {
                return lines.TryTake(out var line, Timeout.Infinite) ? line : null;
            }
        }

        private class PageLines : TextWriter
        {
            private readonly List<string> lines = new List<string>();

            public override Encoding Encoding => Encoding.UTF8;

            public override void WriteLine(string value)
            {
                lock (lines)
                {
                    lines.Add(value);
                    Monitor.PulseAll(lines);
                }
            }

            public string WaitFor(ref int next, Func<string, bool> match, TimeSpan wait)
            {
                var deadline = DateTime.UtcNow + wait;
                lock (lines)
                {
                    while (true)
                    {
                        for (int i = next; i < lines.Count; i++)
                        {
                            if (match(lines[i]))
                            {
                                next = i + 1;
                                return lines[i];
                            }
                        }
                        var left = deadline - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero || !Monitor.Wait(lines, left))
                            return null;
                    }
                }
            }

            public override string ToString()
            {
                lock (lines)
                    return string.Join("\n", lines.Select(l => l.Length > 300 ? l.Substring(0, 300) + "..." : l));
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler's module initializer attribute, which .NET Framework 4.8 does not define.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
