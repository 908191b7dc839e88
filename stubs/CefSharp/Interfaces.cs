// Stand-in for CefSharp's handler interfaces, event arguments and values: the members that src/
// uses, which the stand-in browser calls as the engine would.
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace CefSharp {
    public interface IWebBrowser {
    }

    public interface IBrowser {
        void StopLoad();
        void SetMainFrameDocumentContentAsync(string html);
    }

    public interface IFrame {
    }

    public interface IRequest {
        string Url { get; }
    }

    public interface IRequestCallback {
    }

    /// <summary>
    /// Has only GetResourceRequestHandler, while CefSharp's interface has many more callbacks.
    /// </summary>
    public interface IRequestHandler {
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
    }

    public interface IResourceRequestHandler {
        CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request,
            IRequestCallback callback);
    }

    public interface IDownloadHandler {
        bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod);
        bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem,
            IBeforeDownloadCallback callback);
        void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem,
            IDownloadItemCallback callback);
    }

    public interface IBeforeDownloadCallback : IDisposable {
        bool IsDisposed { get; }
        void Continue(string downloadPath, bool showDialog);
    }

    public interface IDownloadItemCallback {
    }

    public class DownloadItem {
        public string SuggestedFileName { get; set; }
    }

    public interface IJavascriptCallback {
        Task ExecuteAsync(params object[] parms);
    }

    public interface IJavascriptNameConverter {
        string ConvertToJavascript(MemberInfo memberInfo);
    }

    public class BindingOptions {
        /// <summary>
        /// An empty object here, unlike CefSharp's default binder, which converts the arguments
        /// passed from script.
        /// </summary>
        public static BindingOptions DefaultBinder { get; } = new BindingOptions();
    }

    public enum CefReturnValue {
        /// <summary>
        /// CefSharp's third value, ContinueAsync, is absent, so a handler can only cancel or
        /// continue at once.
        /// </summary>
        Cancel = 0,
        Continue = 1
    }

    /// <summary>
    /// Chromium's net error values for the failures that the stand-in meets.
    /// </summary>
    public enum CefErrorCode {
        Failed = -2,
        Aborted = -3,
        FileNotFound = -6,
        TimedOut = -7,
        ConnectionRefused = -102,
        NameNotResolved = -105,
        UnknownUrlScheme = -302
    }

    public class AddressChangedEventArgs : EventArgs {
        public string Address { get; set; }
    }

    public class LoadErrorEventArgs : EventArgs {
        public IBrowser Browser { get; set; }
        public CefErrorCode ErrorCode { get; set; }
        public string ErrorText { get; set; }
        public string FailedUrl { get; set; }
    }

    public class ConsoleMessageEventArgs : EventArgs {
        public int Line { get; }
        public string Source { get; }
        public string Message { get; }
    }

    public class StatusMessageEventArgs : EventArgs {
        public string Value { get; }
    }

    public class LoadingStateChangedEventArgs : EventArgs {
    }

    public class TitleChangedEventArgs : EventArgs {
    }
}

namespace CefSharp.Handler {
    public class RequestHandler : IRequestHandler {
        IResourceRequestHandler IRequestHandler.GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser,
            IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling) {
            return GetResourceRequestHandler(chromiumWebBrowser, browser, frame, request, isNavigation, isDownload, requestInitiator,
                ref disableDefaultHandling);
        }

        protected virtual IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser,
            IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling) {
            return null;
        }
    }

    public class ResourceRequestHandler : IResourceRequestHandler {
        CefReturnValue IResourceRequestHandler.OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IRequest request, IRequestCallback callback) {
            return OnBeforeResourceLoad(chromiumWebBrowser, browser, frame, request, callback);
        }

        protected virtual CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IRequest request, IRequestCallback callback) {
            return CefReturnValue.Continue;
        }

        protected virtual bool OnProtocolExecution(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request) {
            return false;
        }
    }
}

namespace CefSharp.JavascriptBinding {
    public class CamelCaseJavascriptNameConverter : IJavascriptNameConverter {
        public string ConvertToJavascript(MemberInfo memberInfo) {
            return char.ToLowerInvariant(memberInfo.Name[0]) + memberInfo.Name.Substring(1);
        }
    }
}
