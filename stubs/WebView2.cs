// Stand-in for the WebView2 package and its Runtime (Edge), which exist only on Windows. It has
// only the members that src/ uses. It runs no script: it loads a page over HTTP and shows its text,
// keeps each message posted to the page, and PostFromPage speaks for the page.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Returns a fixed text, while the real method reports the version of the installed
        /// Runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) { return "stand-in (no WebView2 Runtime)"; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            // Only creates the user data folder and starts no browser, while the real call also
            // launches the browser process.
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2
    {
        private readonly Label view;
        /// <summary>Stand-in only: every message posted to the page, in order.</summary>
        public readonly List<string> PostedMessages = new List<string>();
        internal CoreWebView2(Label view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        // Nothing here opens windows, asks for permissions or downloads, so these never fire.
#pragma warning disable 67
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore 67

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            PostedMessages.Add(webMessageAsJson);
            view.Text += "\r\n→ " + webMessageAsJson;
        }

        /// <summary>Stand-in only: delivers what the page's chrome.webview.postMessage(string) would.</summary>
        public void PostFromPage(string message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
        }

        internal void Navigate(Uri uri)
        {
            // Runs synchronously: both NavigationStarting and NavigationCompleted fire before this
            // returns, while the real control raises them asynchronously.
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri.ToString() };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            try
            {
                string html = new WebClient { Encoding = Encoding.UTF8 }.DownloadString(uri);
                string text = Regex.Replace(html, "<(script|style)[\\s\\S]*?</\\1>|<[^>]+>", "\n");
                view.Text = WebUtility.HtmlDecode(Regex.Replace(text, "\\s*\\n\\s*", "\r\n")).Trim();
            }
            catch (WebException exception) { view.Text = exception.Message; }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        // Mono keeps a docked multiline TextBox one line high inside a Control, so a Label shows the page.
        private readonly Label view = new Label { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.White, ForeColor = System.Drawing.Color.Black };
        private Uri source;
        public WebView2() { Controls.Add(view); }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment argument is ignored, while the real control creates its core in that
            // environment.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(view);
            return Task.FromResult(0);
        }

        public Uri Source
        {
            get { return source; }
            // Before EnsureCoreWebView2Async the value is only stored and nothing loads, while the
            // real control starts initialization itself.
            set { source = value; if (CoreWebView2 != null) CoreWebView2.Navigate(value); }
        }
    }
}
