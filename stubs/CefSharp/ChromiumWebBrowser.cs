// Stand-in for CefSharp's WinForms browser control: there is no Chromium and no script engine.
// It fetches http(s) and file URLs, shows the current document as plain text, and has a one-line
// console under it where `name.method("text")` calls an object registered for the page.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp.DevTools;

namespace CefSharp.WinForms {
    public class ChromiumWebBrowser : Panel, IWebBrowser, IBrowser {
        private readonly TextBox view = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
        private readonly TextBox console = new TextBox { Dock = DockStyle.Bottom };
        private string address;

        public event EventHandler IsBrowserInitializedChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        public event EventHandler<TitleChangedEventArgs> TitleChanged;
        public event EventHandler<AddressChangedEventArgs> AddressChanged;
        public event EventHandler<LoadErrorEventArgs> LoadError;

        public IRequestHandler RequestHandler { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }
        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();

        public ChromiumWebBrowser(string address) {
            this.address = address;
            Dock = DockStyle.Fill;
            Controls.Add(view);
            Controls.Add(console);
            console.KeyDown += (sender, e) => {
                if (e.KeyCode == Keys.Enter) {
                    JavascriptObjectRepository.Call(console.Text, this);
                    console.Clear();
                }
            };
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
            LoadUrl(address);
        }

        public void LoadUrl(string url) {
            var request = new Request { Url = url };
            var disableDefaultHandling = false;
            // Only navigations pass the request handler, with a null frame and callback; CefSharp
            // also asks it about each resource the page loads.
            var resourceHandler = RequestHandler?.GetResourceRequestHandler(this, this, null, request, true, false, null, ref disableDefaultHandling);
            if (resourceHandler?.OnBeforeResourceLoad(this, this, null, request, null) == CefReturnValue.Cancel) {
                Console.WriteLine($"Navigation cancelled: {url}");
                return;
            }
            Task.Run(() => Fetch(url));
        }

        public void Reload() {
            LoadUrl(address);
        }

        /// <summary>
        /// Does nothing, unlike CefSharp, which stops the current load; a fetch already started
        /// still finishes.
        /// </summary>
        public void StopLoad() {
        }

        /// <summary>
        /// Runs no script, unlike CefSharp: the script text is only printed and appended to the
        /// view, and that printed text is what the tests wait for.
        /// </summary>
        public void ExecuteScriptAsync(string script) {
            AddToView(script);
        }

        /// <summary>
        /// Shows the HTML as plain text, unlike CefSharp, which renders it.
        /// </summary>
        public void SetMainFrameDocumentContentAsync(string html) {
            Console.WriteLine(html);
            OnUiThread(() => view.Text = html);
        }

        /// <summary>
        /// Only prints, unlike CefSharp, which opens a DevTools window.
        /// </summary>
        public void ShowDevTools() {
            Console.WriteLine("ShowDevTools");
        }

        public DevToolsClient GetDevToolsClient() {
            return new DevToolsClient();
        }

        /// <summary>
        /// Adds the line to the view under the document and prints it.
        /// </summary>
        internal void AddToView(string line) {
            Console.WriteLine(line);
            OnUiThread(() => view.AppendText(Environment.NewLine + line));
        }

        private void OnUiThread(Action action) {
            if (InvokeRequired) {
                BeginInvoke(action);
            }
            else {
                action();
            }
        }

        private void Fetch(string url) {
            try {
                using (var response = WebRequest.Create(url).GetResponse())
                using (var body = new MemoryStream()) {
                    response.GetResponseStream().CopyTo(body);
                    var bytes = body.ToArray();
                    var header = response.Headers["Content-Disposition"];
                    var disposition = header == null ? null : new ContentDisposition(header);
                    if (disposition?.DispositionType == DispositionTypeNames.Attachment) {
                        OnUiThread(() => Download(url, disposition.FileName, bytes));
                        return;
                    }
                    OnUiThread(() => {
                        address = url;
                        AddressChanged?.Invoke(this, new AddressChangedEventArgs { Address = url });
                        view.Text = Encoding.UTF8.GetString(bytes);
                    });
                }
            }
            catch (Exception e) {
                var args = new LoadErrorEventArgs { Browser = this, ErrorCode = ErrorCodeOf(e), ErrorText = e.Message, FailedUrl = url };
                OnUiThread(() => LoadError?.Invoke(this, args));
            }
        }

        private static CefErrorCode ErrorCodeOf(Exception e) {
            switch ((e as WebException)?.Status) {
                case WebExceptionStatus.NameResolutionFailure:
                    return CefErrorCode.NameNotResolved;
                case WebExceptionStatus.ConnectFailure:
                    return CefErrorCode.ConnectionRefused;
                case WebExceptionStatus.Timeout:
                    return CefErrorCode.TimedOut;
            }
            if (e is NotSupportedException) {
                return CefErrorCode.UnknownUrlScheme;
            }
            if (e.GetBaseException() is FileNotFoundException || e.GetBaseException() is DirectoryNotFoundException) {
                return CefErrorCode.FileNotFound;
            }
            return CefErrorCode.Failed;
        }

        private void Download(string url, string suggestedFileName, byte[] bytes) {
            if (DownloadHandler == null || !DownloadHandler.CanDownload(this, this, url, "GET")) {
                return;
            }
            var item = new DownloadItem { SuggestedFileName = suggestedFileName };
            // Unlike CefSharp, which reports progress repeatedly with a callback,
            // OnDownloadUpdated comes once, with a null callback, right after OnBeforeDownload;
            // nothing is written until the handler calls Continue.
            DownloadHandler.OnBeforeDownload(this, this, item, new BeforeDownloadCallback(bytes));
            DownloadHandler.OnDownloadUpdated(this, this, item, null);
        }

        private class Request : IRequest {
            public string Url { get; set; }
        }

        private class BeforeDownloadCallback : IBeforeDownloadCallback {
            private readonly byte[] bytes;

            public BeforeDownloadCallback(byte[] bytes) {
                this.bytes = bytes;
            }

            public bool IsDisposed { get; private set; }

            /// <summary>
            /// Writes the bytes at once and only prints showDialog, which in CefSharp asks for a
            /// save dialog.
            /// </summary>
            public void Continue(string downloadPath, bool showDialog) {
                File.WriteAllBytes(downloadPath, bytes);
                Console.WriteLine($"Download saved to {downloadPath}, showDialog: {showDialog}");
            }

            public void Dispose() {
                IsDisposed = true;
            }
        }
    }

    /// <summary>
    /// The objects bound for the page, by name. The console line reaches them.
    /// </summary>
    public class JavascriptObjectRepository {
        private static readonly Regex CallPattern = new Regex(@"^\s*(\w+)\.(\w+)\(""(.*)""\)\s*;?\s*$");
        private readonly Dictionary<string, object> objects = new Dictionary<string, object>();

        public IJavascriptNameConverter NameConverter { get; set; }

        /// <summary>
        /// Ignores isAsync and options, which CefSharp uses to choose async binding and the binder;
        /// a repeated name replaces the earlier object.
        /// </summary>
        public void Register(string name, object objectToBind, bool isAsync, BindingOptions options) {
            objects[name] = objectToBind;
        }

        internal void Call(string line, ChromiumWebBrowser browser) {
            var match = CallPattern.Match(line);
            if (!match.Success || !objects.TryGetValue(match.Groups[1].Value, out var bound)) {
                Console.WriteLine($"Console: not a call to a bound object: {line}");
                return;
            }
            var method = bound.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => (NameConverter?.ConvertToJavascript(m) ?? m.Name) == match.Groups[2].Value);
            if (method == null) {
                Console.WriteLine($"Console: {match.Groups[1].Value} has no method {match.Groups[2].Value}");
                return;
            }
            var text = Regex.Unescape(match.Groups[3].Value);
            var arguments = method.GetParameters().Select(p =>
                p.ParameterType == typeof(string) ? text :
                p.ParameterType == typeof(bool) ? (object)false :
                p.ParameterType == typeof(IJavascriptCallback) ? new ConsoleCallback(p.Name, browser) : null);
            method.Invoke(bound, arguments.ToArray());
        }

        /// <summary>
        /// A page callback: adds parameterName(arguments) to the view and prints it.
        /// </summary>
        private class ConsoleCallback : IJavascriptCallback {
            private readonly string name;
            private readonly ChromiumWebBrowser browser;

            public ConsoleCallback(string name, ChromiumWebBrowser browser) {
                this.name = name;
                this.browser = browser;
            }

            public Task ExecuteAsync(params object[] parms) {
                browser.AddToView($"{name}({string.Join(", ", parms)})");
                return Task.CompletedTask;
            }
        }
    }
}

namespace CefSharp.DevTools {
    public class DevToolsClient : IDisposable {
        public NetworkClient Network { get; } = new NetworkClient();

        public void Dispose() {
        }
    }

    public class NetworkClient {
        /// <summary>
        /// Clears nothing; it only prints.
        /// </summary>
        public Task ClearBrowserCacheAsync() {
            Console.WriteLine("ClearBrowserCacheAsync");
            return Task.CompletedTask;
        }
    }
}
