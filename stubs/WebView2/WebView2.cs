// Stand-in for Microsoft Edge WebView2, which these machines lack: the members EvmeRo calls, and Source. It
// fetches pages over HTTP and paints their visible text; it runs no JavaScript, so the public Page*
// calls play what a page's script does in a real WebView2.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored, and CoreWebView2 is set at once with an already
        /// completed task; WebView2 instead builds the core asynchronously from that environment's
        /// browser process.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        // No browser runs here, so its arguments are not kept.
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { }
    }

    public class CoreWebView2Environment
    {
        static string _loaderFolder;

        public static void SetLoaderDllFolderPath(string folderPath) { _loaderFolder = folderPath; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.Run(() =>
            {
                string loader = Path.Combine(_loaderFolder ?? AppDomain.CurrentDomain.BaseDirectory, "WebView2Loader.dll");
                if (!File.Exists(loader)) throw new DllNotFoundException("Unable to load DLL '" + loader + "'.");
                string browser = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
                if (!string.IsNullOrEmpty(browser) && !Directory.Exists(browser))
                    throw new WebView2RuntimeNotFoundException("Couldn't find a compatible Webview2 Runtime installation to host WebViews.");
                // A null userDataFolder makes CreateDirectory throw here, so the task faults,
                // whereas WebView2 picks a default data folder next to the executable.
                Directory.CreateDirectory(userDataFolder);
                return new CoreWebView2Environment();
            });
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2-stand-in";
    }

    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, CannotConnect, HostNameNotResolved, OperationCanceled }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string _message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { _message = message; }
        public string TryGetWebMessageAsString() { return _message; }
    }

    public class CoreWebView2
    {
        readonly Control _view;
        readonly SynchronizationContext _ui = SynchronizationContext.Current;
        int _scripts;

        internal CoreWebView2(Control view) { _view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public bool ContainsFullScreenElement { get; private set; }
        public string Source { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            // No script runs here; the id counts the scripts added.
            return Task.FromResult((++_scripts).ToString());
        }

        public void Navigate(string uri)
        {
            string agent = Settings.UserAgent;
            Go(uri, () =>
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    client.Headers[HttpRequestHeader.UserAgent] = agent;
                    return client.DownloadString(uri);
                }
            });
        }

        public void NavigateToString(string htmlContent)
        {
            Go("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)), () => htmlContent);
        }

        // Raises NavigationStarting, then loads off the UI thread and raises NavigationCompleted back on it.
        void Go(string uri, Func<string> load)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            Task.Run(() =>
            {
                var done = new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled };
                string html = null;
                if (!starting.Cancel)
                    try { html = load(); done.IsSuccess = true; }
                    catch (Exception ex) { done.WebErrorStatus = Status(ex as WebException); }
                _ui.Post(_ =>
                {
                    if (html != null) { Source = uri; _view.Text = VisibleText(html); _view.Invalidate(); }
                    NavigationCompleted?.Invoke(this, done);
                }, null);
            });
        }

        static CoreWebView2WebErrorStatus Status(WebException ex)
        {
            switch (ex == null ? WebExceptionStatus.UnknownError : ex.Status)
            {
                case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }

        static string VisibleText(string html)
        {
            string text = Regex.Replace(html, @"<(script|style|title)\b.*?</\1\s*>|<[^>]*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            return Regex.Replace(WebUtility.HtmlDecode(text), @"\s+", " ").Trim();
        }

        // Page-side calls: what a page's script does in a real WebView2.
        public void PagePostMessage(string message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
        }

        public void PageSetFullScreenElement(bool inFullScreen)
        {
            ContainsFullScreenElement = inFullScreen;
            ContainsFullScreenElementChanged?.Invoke(this, null);
        }

        public void PageOpenWindow(string uri)
        {
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri });
        }
    }
}
