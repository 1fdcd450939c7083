// Stand-in for the maker's web-page window framework (its renderer can't run here): a view and its page calls.
using System;
using System.Collections.Generic;

namespace DSWebAppFramework.Common
{
    /// <summary>
    /// A view's page is replaced by lines on DSPage.Output; its public methods take the page's events.
    /// </summary>
    public abstract class DSView
    {
        private readonly IDSWindowController windowController;

        protected DSView(IDSWindowController windowController)
        {
            this.windowController = windowController;
        }

        public void ShowFullscreen()
        {
            windowController.ShowView(this);
        }

        public virtual void KeyDown(int keyCode)
        {
        }

        protected void Close()
        {
            windowController.CloseView(this);
        }

        protected void ShowProgressDialog(string text)
        {
            DSPage.Write("progress", text);
        }

        protected void HideProgressDialog()
        {
            DSPage.Write("progress", "hidden");
        }

        protected void ShowMessage(string title, string message, string button)
        {
            DSPage.Write("message", DSPage.Json(new { title, message, button }));
        }

        /// <summary>
        /// The page answers by calling the callback, a public method of the view, with the index of the button.
        /// </summary>
        protected void ShowConfirmationDialog(string title, string message, Action<int> callback, params string[] buttons)
        {
            DSPage.Write("confirm", DSPage.Json(new { title, message, buttons, callback = callback.Method.Name }));
        }
    }

    public class DSCallConfig
    {
        private readonly string method;
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        private DSCallConfig(string method)
        {
            this.method = method;
        }

        public static DSCallConfig SetMethod(string method)
        {
            return new DSCallConfig(method);
        }

        public DSCallConfig AddParam(string name, object value)
        {
            parameters[name] = value;
            return this;
        }

        /// <summary>
        /// Calls the page's function: prints "page &lt;function&gt; &lt;parameters as one JSON object&gt;".
        /// </summary>
        public void Run(DSView view)
        {
            DSPage.Write("page", method + " " + DSPage.Json(parameters));
        }
    }
}
