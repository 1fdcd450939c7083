// Stand-in for the maker's web-page window framework (its renderer can't run here): the window.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DSWebAppFramework.Common;
using Newtonsoft.Json.Linq;

namespace DSWebAppFramework
{
    /// <summary>
    /// A real WinForms window. Each line of DSPage.Input is a page event, "&lt;PublicViewMethod&gt; &lt;JSON array
    /// of arguments&gt;", run on the UI thread on the topmost open view that has the method. While a
    /// modal dialog (a message box, a file dialog) is open, a line naming one of its buttons clicks it.
    /// End of input closes the window as the user would, answering a question still open with its
    /// first button.
    /// </summary>
    public class DSWindow : Form, IDSWindow, IDSWindowController
    {
        private static readonly TimeSpan ViewWait = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan DialogWait = TimeSpan.FromSeconds(5);

        private readonly List<DSView> views = new List<DSView>();
        private readonly HashSet<Form> seenDialogs = new HashSet<Form>();
        private readonly ManualResetEvent loaded = new ManualResetEvent(false);
        private EventHandler loading, closing;
        private volatile bool inputEnded;
        private bool asking, closeRequested;

        static DSWindow()
        {
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, e) => WriteError(e.Exception);
        }

        public DSWindow()
        {
            new Thread(ReadPageEvents) { IsBackground = true }.Start();
            new Thread(WatchDialogs) { IsBackground = true }.Start();
        }

        public string Title
        {
            get { return Text; }
            set { Text = value; }
        }

        public IDSWindowController BaseWindow => this;

        event EventHandler IDSWindow.Loading
        {
            add { loading += value; }
            remove { loading -= value; }
        }

        event EventHandler IDSWindow.Closing
        {
            add { closing += value; }
            remove { closing -= value; }
        }

        /// <summary>
        /// The configuration names the renderer's content holder page, which nothing shows here.
        /// </summary>
        public void SetupConfiguration(DSAppConfiguration configuration)
        {
        }

        public void InvokeOnMainThread(Action action)
        {
            BeginInvoke(action);
        }

        public void OpenSystemFeature(SystemFeature feature, params object[] args)
        {
            DSPage.Write("open", feature + " " + string.Join(" ", args));
        }

        public void ShowView(DSView view)
        {
            lock (views)
                views.Add(view);
            DSPage.Write("view", view.GetType().Name + " shown");
            var onLoaded = view.GetType().GetMethod(view.GetType().Name + "_Loaded", Type.EmptyTypes);
            if (onLoaded != null)
                Call(view, onLoaded, new object[0]);
        }

        public void CloseView(DSView view)
        {
            lock (views)
                views.Remove(view);
            DSPage.Write("view", view.GetType().Name + " closed");
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            loading?.Invoke(this, EventArgs.Empty);
            loaded.Set();
        }

        /// <summary>
        /// The user's request to close, as the title bar's X makes it, on the UI thread: the Closing
        /// handlers are asked, and the window closes only when one of them calls Close(). A request made
        /// while they are still asking waits for their answer, then asks again.
        /// </summary>
        public void RequestClose()
        {
            if (asking)
            {
                closeRequested = true;
                return;
            }
            asking = true;
            closing?.Invoke(this, EventArgs.Empty);
            asking = false;
            if (closeRequested && !IsDisposed)
            {
                closeRequested = false;
                BeginInvoke(new Action(RequestClose));
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!asking)
            {
                e.Cancel = true;
                BeginInvoke(new Action(RequestClose));
            }
            base.OnFormClosing(e);
        }

        private void ReadPageEvents()
        {
            string line;
            while ((line = DSPage.Input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length > 0)
                    RunPageEvent(line);
                if (IsDisposed)
                    return;
            }

            inputEnded = true;
            loaded.WaitOne();
            if (IsDisposed)
                return;
            // The events already sent run first, and the dialogs they open are answered, before the
            // request to close: Mono drops a Close() made while a modal dialog is open.
            Invoke(new Action(() => { }));
            while (OpenDialogs().Length > 0)
                Thread.Sleep(100);
            BeginInvoke(new Action(RequestClose));
        }

        private void RunPageEvent(string line)
        {
            try
            {
                var split = line.IndexOf(' ');
                var name = split < 0 ? line : line.Substring(0, split);
                var args = split < 0 ? new JArray() : JArray.Parse(line.Substring(split + 1));

                // Until the window has loaded (a question may come first), and then for a while, the
                // line waits for a view that has the method or a dialog that has the button.
                DSView view = null;
                MethodInfo method = null;
                var deadline = DateTime.UtcNow + ViewWait;
                while (method == null && DateTime.UtcNow < deadline)
                {
                    if (args.Count == 0 && AnswerDialog(name))
                        return;
                    if (!loaded.WaitOne(0))
                        deadline = DateTime.UtcNow + ViewWait;
                    lock (views)
                        view = views.LastOrDefault(v => PageMethod(v, name, args.Count) != null);
                    method = view == null ? null : PageMethod(view, name, args.Count);
                    if (method == null)
                        Thread.Sleep(100);
                }
                if (method == null)
                    throw new MissingMethodException("No open view has " + name + " with " + args.Count + " argument(s)");

                var parameters = method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray();
                BeginInvoke(new Action(() => Call(view, method, parameters)));
            }
            catch (Exception e)
            {
                WriteError(e);
            }
        }

        private static MethodInfo PageMethod(DSView view, string name, int argumentCount)
        {
            return view.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == argumentCount);
        }

        private static void Call(DSView view, MethodInfo method, object[] parameters)
        {
            try
            {
                method.Invoke(view, parameters);
            }
            catch (TargetInvocationException e)
            {
                WriteError(e.InnerException);
            }
        }

        private static void WriteError(Exception e)
        {
            DSPage.Write("error", e.GetType().Name + ": " + e.Message);
        }

        private static Form[] OpenDialogs()
        {
            try
            {
                return Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && !(f is DSWindow)).ToArray();
            }
            catch (InvalidOperationException)
            {
                return new Form[0];
            }
        }

        /// <summary>
        /// Prints each modal dialog once as it opens, "dialog {"caption":..., "buttons":[...]}", then
        /// clicks the button named by the answer, or the first button when the answer is null.
        /// </summary>
        private bool AnswerDialog(string answer, bool orFirst = false)
        {
            lock (seenDialogs)
            {
                var open = OpenDialogs();
                seenDialogs.IntersectWith(open);
                foreach (var dialog in open)
                {
                    var buttons = dialog.Controls.OfType<Button>().ToArray();
                    if (seenDialogs.Add(dialog))
                        DSPage.Write("dialog", DSPage.Json(new { caption = dialog.Text, buttons = buttons.Select(b => b.Text.Replace("&", "")) }));
                    var button = orFirst ? buttons.FirstOrDefault() : buttons.FirstOrDefault(b => string.Equals(b.Text.Replace("&", ""), answer, StringComparison.OrdinalIgnoreCase));
                    if (button != null)
                    {
                        // Later events wait until the dialog has gone, so they don't run inside its modal loop.
                        dialog.BeginInvoke(new Action(button.PerformClick));
                        SpinWait.SpinUntil(() => !dialog.Visible, DialogWait);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Once input has ended, a dialog is answered with its first button.
        /// </summary>
        private void WatchDialogs()
        {
            while (!IsDisposed)
            {
                AnswerDialog(null, inputEnded);
                Thread.Sleep(100);
            }
        }
    }
}
