/*
 * Hosts a Chromium browser in a window and connects the page it shows with a CAD window over two
 * channels. Inbound, a named pipe server started on Load reads one JSON request per line and turns
 * it into a call to a page script function, a navigation or a reload. Outbound, requests queued in
 * BrowserToCADActions go to the CAD window as WM_COPYDATA messages, tagged with a window message
 * id registered under the bridge name. Replies come back the same way through WndProc into
 * CADToBrowserActions. A 200 ms timer drains both queues one item at a time, runs the callbacks of
 * the request whose id a reply matches, and watches the parent process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Browser.Classes;
using Browser.Properties;
using Browser.RequestObjects;
using CefSharp;
using CefSharp.DevTools;
using CefSharp.Handler;
using CefSharp.JavascriptBinding;
using CefSharp.WinForms;
using Welvivel.Browser.Classes;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welvivel.Browser.UI
{
    internal class BrowserForm : Form
    {
        #region Constructors

        /// <summary>
        /// Upper limit on concurrent server instances for the pipe name; this form opens one of
        /// them.
        /// </summary>
        private static readonly int maxNumberOfServerInstances = 5;

        /// <summary>
        /// Win32 WM_COPYDATA message id, used both for sending to the CAD window and for
        /// recognising incoming data in WndProc.
        /// </summary>
        internal const int WM_COPYDATA = 74;

        private readonly bool DebugMode;
        private readonly CancellationTokenSource cts;
        /// <summary>
        /// Requests sent to the CAD window, keyed by id so that a reply carrying the same id
        /// reaches that request's callbacks. Entries are added on send and left in place after
        /// every reply.
        /// </summary>
        private readonly Dictionary<Guid, BrowserRequest> ActionsInProgress = new Dictionary<Guid, BrowserRequest>();

        private readonly string appBridgeName;
        private readonly ChromiumWebBrowser browser;
        private readonly bool DisableCache;
        /// <summary>
        /// Target of every WM_COPYDATA sent by SendMessage. When it is zero, a user close goes
        /// ahead instead of becoming a close request.
        /// </summary>
        private readonly nint CAD_hwnd = IntPtr.Zero;

        private readonly int parentPid;

        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread, the same thread on which WndProc fills
        /// CADToBrowserActions.
        /// </summary>
        private readonly System.Windows.Forms.Timer action_timer = new System.Windows.Forms.Timer {Interval = 200};

        private readonly ExternalApplicationBridge externalApplicationBridge;

        private IContainer components;
        private Panel browserHolder;

        /// <summary>
        /// Static queues: BrowserToCADActions holds requests waiting to go to the CAD window, and
        /// CADToBrowserActions holds decoded replies. Both are drained in Action_timer_Tick.
        /// </summary>
        public static readonly Queue<BrowserRequest> BrowserToCADActions = new Queue<BrowserRequest>();
        public static readonly Queue<BrowserResponse> CADToBrowserActions = new Queue<BrowserResponse>();

        /// <summary>
        /// Creates the Chromium control inside browserHolder, subscribes to its events, installs
        /// the request and download handlers and exposes the bridge object to page script, then
        /// starts the action timer. Load, Shown and the closing events are wired in
        /// InitializeComponent.
        /// </summary>
        public BrowserForm(IntPtr CAD_hwnd, string url, string appBridgeName, bool debug, bool disableCache, int parentPid)
        {
            this.CAD_hwnd = CAD_hwnd;
            DebugMode = debug;
            this.appBridgeName = appBridgeName;
            this.parentPid = parentPid;
            InitializeComponent();

            cts = new CancellationTokenSource();
            browser = new ChromiumWebBrowser(url);
            browserHolder.Controls.Add(browser);
            DisableCache = disableCache;

            browser.IsBrowserInitializedChanged += OnIsBrowserInitializedChanged;

            browser.LoadingStateChanged += OnLoadingStateChanged;
            browser.ConsoleMessage += OnBrowserConsoleMessage;
            browser.TitleChanged += OnBrowserTitleChanged;
            browser.AddressChanged += OnBrowserAddressChanged;

            browser.LoadError += OnBrowserLoadError;

            browser.RequestHandler = new MyRequestHandler();
            browser.DownloadHandler = new MyDownloadHandler();
            

            externalApplicationBridge = new ExternalApplicationBridge();

            // Bridge members are exposed to script in camelCase, so a .NET method DoThing is
            // called as doThing; the converter is set before Register.
            browser.JavascriptObjectRepository.NameConverter = new CamelCaseJavascriptNameConverter();
            // isAsync: false below selects synchronous binding, which CefSharp implements over
            // WCF, so WCF is enabled first.
            CefSharpSettings.WcfEnabled = true;
            browser.JavascriptObjectRepository.Register("applicationBridge", externalApplicationBridge,
                isAsync: false, options: BindingOptions.DefaultBinder);

            string platform = Environment.Is64BitProcess ? "x64" : "x86";
            Console.WriteLine($"Chromium: {Cef.ChromiumVersion}, CEF: {Cef.CefVersion}, CefSharp: {Cef.CefSharpVersion}, Environment: {platform}");
            action_timer.Tick += Action_timer_Tick;
            action_timer.Start();
        }




        #endregion Constructors

        #region Public methods

        public void LoadUrl(string url)
        {
            browser.LoadUrl(url);
        }

        #endregion Public methods

        #region Private methods


        /// <summary>
        /// Sends the DevTools clearBrowserCache command and disposes the client once it completes;
        /// because the method is async void, the caller continues at once.
        /// </summary>
        private async void ClearBrowserCache()
        {
            using (var devToolsClient = browser.GetDevToolsClient())
            {
                await devToolsClient.Network.ClearBrowserCacheAsync();
            }
        }

        /// <summary>
        /// Each tick moves at most one request to the CAD window and one reply to the page, so ten
        /// queued items take about two seconds to drain. The parent check runs after both.
        /// </summary>
        private void Action_timer_Tick(object sender, EventArgs args)
        {
            // action comes from Browser
            // response goes to CAD
            if (BrowserToCADActions.Count > 0)
            {
                var request = BrowserToCADActions.Dequeue();
                // Dictionary.Add throws ArgumentException for an id that is already present.
                ActionsInProgress.Add(request.Id, request);
                // Sent as {"id":…,"request":"command","command":…}, with command being whatever
                // JSON request.Request serializes to.
                SendMessage(JsonConvert.SerializeObject(new
                {
                    id = request.Id,
                    request = "command",
                    command = request.Request
                }));
            }

            // Response comes from CAD
            // Command goes to browser
            if (CADToBrowserActions.Count > 0)
            {
                var browserResponse = CADToBrowserActions.Dequeue();
                // A null entry comes from WndProc when the received text deserializes to null, as
                // the literal null does; it is dequeued and dropped.
                if (browserResponse != null)
                {
                    // Replies whose id was never sent from here are discarded.
                    if (ActionsInProgress.ContainsKey(browserResponse.Id))
                    {
                        switch (browserResponse.Status)
                        {
                            case ResponseStatus.Success:
                                // Callbacks are started with ExecuteAsync and not awaited; a
                                // missing callback is skipped through ?.
                                ActionsInProgress[browserResponse.Id].OnSuccess?.ExecuteAsync(browserResponse.Response);

                                break;
                            case ResponseStatus.Failed:
                                ActionsInProgress[browserResponse.Id].OnFailure?.ExecuteAsync(browserResponse.ErrorCode,
                                    browserResponse.ErrorMessage);

                                break;
                            // The entry stays in ActionsInProgress after every status, so later
                            // replies with the same id still reach their callbacks.
                            case ResponseStatus.InProgress:
                                ActionsInProgress[browserResponse.Id].OnProgress?.ExecuteAsync(browserResponse.Progress);

                                break;
                        }
                    }
                }
            }

            // A parentPid of 0 or less disables the check; otherwise the form closes on the first
            // tick after the parent is gone.
            if (parentPid > 0)
            {
                if (!ParentIsRunning())
                    CloseForm();
            }
        }

        /// <summary>
        /// GetProcessById throws ArgumentException when no process has that id, and the catch turns
        /// this into false; a process that has exited also gives false.
        /// </summary>
        public bool ParentIsRunning()
        {
            try
            {
                var process = Process.GetProcessById(parentPid);
                if (process != null && !process.HasExited)
                {
                    process.Dispose();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Runs once the underlying browser exists. InvokeOnUiThreadIfRequired moves the focus call
        /// onto the form's thread if the event arrives on another thread.
        /// </summary>
        private void OnIsBrowserInitializedChanged(object sender, EventArgs args)
        {
            var b = ((ChromiumWebBrowser)sender);

            this.InvokeOnUiThreadIfRequired(() => b.Focus());
            if (DisableCache)
            {
                // Not awaited: the cache is cleared in the background while the page keeps
                // loading.
                ClearBrowserCache();
            }

            if (DebugMode)
            {
                browser.ShowDevTools();
            }
        }

        /// <summary>
        /// Echoes page console output to this process's console, with its source and line.
        /// </summary>
        private void OnBrowserConsoleMessage(object sender, ConsoleMessageEventArgs args)
        {

            Console.WriteLine($"Line: {args.Line}, Source: {args.Source}, Message: {args.Message}");
        }

        private void OnBrowserStatusMessage(object sender, StatusMessageEventArgs args)
        {
            Console.WriteLine($"BrowserStatusMessage: {args.Value}");
        }

        private void OnLoadingStateChanged(object sender, LoadingStateChangedEventArgs args)
        {
         
        }

        private void OnBrowserTitleChanged(object sender, TitleChangedEventArgs args)
        {
            
        }

        private void OnBrowserAddressChanged(object sender, AddressChangedEventArgs args)
        {
            Console.WriteLine($"BrowserAddressChanged: {args.Address}");
        }

        private void OnBrowserLoadError(object sender, LoadErrorEventArgs args)
        {
            //Don't display an error for downloaded files.
            if (args.ErrorCode == CefErrorCode.Aborted)
            {
                return;
            }

            var errorHtml = string.Format("<html><body><h2>Failed to load URL {0} with error {1} ({2}).</h2></body></html>",
                                          args.FailedUrl, args.ErrorText, args.ErrorCode);

            args.Browser.SetMainFrameDocumentContentAsync(errorHtml);
        }

        public void DisplayOutput(string output)
        {
        }

        private void ExitMenuItemClick(object sender, EventArgs e)
        {
            CloseForm();
        }

        /// <summary>
        /// Disposes the browser before Cef.Shutdown, because CEF must have its browsers closed
        /// first. Application.Exit closes forms with CloseReason.ApplicationExitCall, which
        /// BrowserForm_FormClosing lets through, and this cancels the pipe loop and lets
        /// Application.Run in Main return.
        /// </summary>
        private void CloseForm()
        {
            browser.Dispose();

            Cef.Shutdown();

            this.Close();
            Application.Exit();
        }

        private void ShowDevToolsMenuItemClick(object sender, EventArgs e)
        {
            browser.ShowDevTools();
        }


        #endregion Private methods

        #region Private Form events

        /// <summary>
        /// Shuts CEF down only if it is still initialized, since CloseForm may already have done
        /// so, then disposes the token source.
        /// </summary>
        private void BrowserForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (Cef.IsInitialized.HasValue)
            {
                if (Cef.IsInitialized.Value)
                {
                    Cef.Shutdown();
                }
            }

            cts.Dispose();
        }

        private void BrowserForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A user close while a CAD handle is set becomes a close request,
            // {"request":"close","id":<new guid>,"param":{"handle":<this window's handle>}}, and
            // the form stays open. Any other close cancels the token so the pipe loop in
            // BrowserForm_Load ends.
            if (CAD_hwnd != IntPtr.Zero && e.CloseReason == CloseReason.UserClosing)
            {
                string message = ("{\"request\":\"close\", \"id\":\"" + Guid.NewGuid().ToString() + "\", \"param\": {\"handle\":\"" + this.Handle.ToString() + "\"}}");
                SendMessage(message);
                e.Cancel = true;
            }
            else
            {
                cts.Cancel();
            }
        }

        /// <summary>
        /// Being async void, Load returns at once while the server loop continues on the UI
        /// context, and the loop ends only through cancellation or an unexpected exception. The
        /// pipe is inbound only; replies to requests travel by WM_COPYDATA instead.
        /// </summary>
        private async void BrowserForm_Load(object sender, EventArgs e)
        {
            try
            {

                Console.WriteLine("Starting new server");
                // PipeOptions.Asynchronous lets the awaited connect and read calls use overlapped
                // I/O rather than block a thread.
                using (NamedPipeServerStream pipeServer =
                    new NamedPipeServerStream(appBridgeName, PipeDirection.In, maxNumberOfServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {

                    Console.WriteLine("NamedPipeServerStream object created. "+appBridgeName);

                    while (!cts.IsCancellationRequested)
                    {
                        Console.WriteLine("Waiting for client connection...");
                        // Throws OperationCanceledException once cts is cancelled, and the outer
                        // catch swallows it so the loop ends quietly.
                        await pipeServer.WaitForConnectionAsync(cts.Token);

                        Console.WriteLine("Connected...");

                        // A new reader is made for each connection and left undisposed, because
                        // disposing a StreamReader closes the pipe stream it wraps, which is
                        // reused for the next client.
                        StreamReader reader = new StreamReader(pipeServer);
                        while (!cts.IsCancellationRequested)
                        {
                            try
                            {
                                var messageFromCad = await reader.ReadLineAsync();
                                if (messageFromCad != null)
                                {
                                    Console.WriteLine("Msg From Client. ");
                                    Console.WriteLine(messageFromCad);
                                    // Newtonsoft fills the get-only properties through the
                                    // constructor, matching parameter names to JSON keys such as
                                    // Id, Target, Type and RequestString. A malformed line throws
                                    // and is caught below, which ends this connection but not the
                                    // server.
                                    var request = JsonConvert.DeserializeObject<CadRequest>(messageFromCad);

                                    ExecuteCadMessage(request);
                                }
                                else
                                {
                                    // The CAD closed its end: wait for the next client.
                                    break;
                                }
                            }
                            catch (IOException exIO)
                            {
                                Console.WriteLine($"IOException  ERROR: {exIO.Message}");
                                break;
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Exception ERROR: {ex.Message}");
                                break;
                            }
                        }

                        // Disconnect is needed before WaitForConnectionAsync can accept another
                        // client on the same server instance.
                        pipeServer.Disconnect();
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Console.WriteLine("Exception outer loop - " + ex.Message);
            }
        }


        /// <summary>
        /// Target chooses the path. JavaScript calls a fixed global page function for each Type,
        /// with the request data as its only argument, while Browser navigates or reloads; any
        /// other Type is only logged. Data that isn't a single valid JSON value drops the message
        /// before any script runs.
        /// </summary>
        private void ExecuteCadMessage(CadRequest message)
        {
            if (message.Target == CadRequestTarget.JavaScript)
            {
                string argument;
                try
                {
                    argument = FormatScriptArgument(message.RequestString);
                }
                catch (JsonException ex)
                {
                    Console.WriteLine($"Invalid request data for message type {message.Type}: {ex.Message}");
                    return;
                }

                // Example: SetUnits with request data {"units":"mm"} runs
                // globalThis.setUnitFunction({"units":"mm"}), and empty data runs
                // setUnitFunction() with no argument.
                switch (message.Type)
                {
                    case CadRequestType.SetUnits:
                        browser.ExecuteScriptAsync("globalThis.setUnitFunction(" + argument + ")");
                        break;
                    case CadRequestType.ModifyAttribute:
                        browser.ExecuteScriptAsync("globalThis.modifyAttributesFunction(" + argument + ")");
                        break;
                    case CadRequestType.NewAttribute:
                        browser.ExecuteScriptAsync("globalThis.newAttributesFunction(" + argument + ")");
                        break;
                    case CadRequestType.DeleteAttribute:
                        browser.ExecuteScriptAsync("globalThis.deleteAttributesFunction(" + argument + ")");
                        break;
                    case CadRequestType.UpdateAttributeFolders:
                        browser.ExecuteScriptAsync("globalThis.updateAttributesFolderFunction(" + argument + ")");
                        break;
                    case CadRequestType.RemoveAllAttributes:
                        browser.ExecuteScriptAsync("globalThis.removeAllAttributesFunction(" + argument + ")");
                        break;
                    case CadRequestType.UpdateAllAttributes:
                        browser.ExecuteScriptAsync("globalThis.updateAllAttributesFunction(" + argument + ")");
                        break;
                    case CadRequestType.SelectionChanged:
                        browser.ExecuteScriptAsync("globalThis.selectionChanged(" + argument + ")");
                        break;
                    case CadRequestType.ElementChanged:
                        browser.ExecuteScriptAsync("globalThis.elementChanged(" + argument + ")");
                        break;
                    default:
                        Console.WriteLine($"Unhandled message type: {message.Type}");
                        break;
                }
            }
            else if (message.Target == CadRequestTarget.Browser)
            {
                switch (message.Type)
                {
                    case CadRequestType.LoadUrl:
                        // Newtonsoft matches the Url key without regard to case, and a missing key
                        // leaves Url null. Invalid JSON is not caught here; it reaches the pipe
                        // loop's catch and ends that connection.
                        var request = JsonConvert.DeserializeObject<LoadUrlObject>(message.RequestString);
                        if (request.Url != null)
                            browser.LoadUrl(request.Url);
                        break;
                    case CadRequestType.Reload:
                        browser.Reload();
                        break;
                    default:
                        Console.WriteLine($"Unhandled message type: {message.Type}");
                        break;
                }
            }
        }

        // Reads the request data as a single JSON value and writes it back as a JSON literal.
        private static string FormatScriptArgument(string requestString)
        {
            // Blank data gives an empty argument list.
            if (string.IsNullOrWhiteSpace(requestString))
                return string.Empty;

            // DateParseHandling.None keeps date-like strings as strings, so they are written back
            // unchanged instead of being reformatted.
            using (var reader = new JsonTextReader(new StringReader(requestString)) { DateParseHandling = DateParseHandling.None })
            {
                // Reads exactly one value; invalid JSON throws JsonReaderException, a
                // JsonException that the caller catches.
                var token = JToken.ReadFrom(reader);
                // Any further token is rejected, so {"a":1} {"b":2} fails instead of being cut to
                // its first value; trailing whitespace alone is accepted.
                if (reader.Read())
                    throw new JsonReaderException("Unexpected content after request data.");
                // Writes the value back compactly, so ' { "a" : [1, 2] } ' becomes {"a":[1,2]},
                // and only a re-serialized value is placed into script.
                return token.ToString(Formatting.None);
            }
        }

        // The connect message is sent right after the dialog is shown...
        private void BrowserForm_Shown(object sender, EventArgs e)
        {
            // The message carries this window's handle as a decimal string in param.handle;
            // SendMessage also passes the same handle as wParam.
            string message = ("{\"request\":\"connect\", \"id\":\"" + Guid.NewGuid().ToString() + "\", \"param\": {\"handle\":\"" + this.Handle.ToString() + "\"}}");
            SendMessage(message);
        } 
        #endregion Private Form events

        /// <summary>
        /// Managed mirror of the Win32 COPYDATASTRUCT. Field order and types must stay as they are,
        /// because the struct is marshalled by layout to and from native memory.
        /// </summary>
        internal struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [SuppressUnmanagedCodeSecurity]
        internal static class NativeMethod
        {
            [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

            [DllImport("user32.dll", SetLastError = false)]
            public static extern bool PostMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

            [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern IntPtr FindWindow(string lpClassName,
                string lpWindowName);

            /// <summary>
            /// Returns the same id for the same string in every process of the session, which lets
            /// both sides agree on the dwData tag without a shared constant.
            /// </summary>
            [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern int RegisterWindowMessage(string lpString);
        }

        /// <summary>
        /// Sends text to the CAD window synchronously. The id registered for appBridgeName goes in
        /// dwData, the UTF-8 bytes without a terminator go in lpData with their count in cbData,
        /// and this window's handle goes in wParam.
        /// </summary>
        private void SendMessage(string message)
        {
            IntPtr bridgeMessage = new IntPtr(NativeMethod.RegisterWindowMessage(appBridgeName));

            byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(message);

            COPYDATASTRUCT cds;
            cds.dwData = bridgeMessage;
            // The buffer can be freed in finally because SendMessage returns only after the
            // receiving window has processed the message; the system copies the data into the
            // receiver's process.
            IntPtr ptrCopyData = Marshal.AllocHGlobal(messageBytes.Length);
            try
            {
                Marshal.Copy(messageBytes, 0, ptrCopyData, messageBytes.Length);
                cds.lpData = ptrCopyData;
                cds.cbData = messageBytes.Length;
                NativeMethod.SendMessage(CAD_hwnd, WM_COPYDATA, this.Handle, ref cds);
            }
            finally
            {
                Marshal.FreeHGlobal(ptrCopyData);
            }
        }

        /// <summary>
        /// Accepts WM_COPYDATA only when dwData equals the id registered for appBridgeName, so
        /// other copy-data messages pass straight to base. Matching data is decoded as UTF-8 JSON
        /// into a BrowserResponse, queued for the next timer tick, and the form is brought to the
        /// front.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_COPYDATA)
            {
                var copyData = (COPYDATASTRUCT)m.GetLParam(typeof(COPYDATASTRUCT));
                IntPtr bridgeMessage = new IntPtr(NativeMethod.RegisterWindowMessage(appBridgeName));
                if (copyData.dwData == bridgeMessage)
                {
                    // The bytes are copied out at once, because the sender's data is only valid
                    // while this message is being handled.
                    byte[] bytes = new byte[copyData.cbData];
                    Marshal.Copy(copyData.lpData, bytes, 0, copyData.cbData);

                    var response = JsonConvert.DeserializeObject<Classes.BrowserResponse>(System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length));
                    CADToBrowserActions.Enqueue(response);
                    Activate();
                }
            }


            // Runs for every message, including accepted WM_COPYDATA, so default processing always
            // happens.
            base.WndProc(ref m);
        }

        /// <summary>
        /// base.Dispose also disposes child controls, which include the browser inside
        /// browserHolder.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A single panel docked to fill the client area holds the browser, and the Load, Shown,
        /// FormClosing and FormClosed handlers are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.browserHolder = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // browserHolder
            // 
            this.browserHolder.Dock = System.Windows.Forms.DockStyle.Fill;
            this.browserHolder.Location = new System.Drawing.Point(0, 0);
            this.browserHolder.Margin = new System.Windows.Forms.Padding(2);
            this.browserHolder.Name = "browserHolder";
            this.browserHolder.Size = new System.Drawing.Size(730, 490);
            this.browserHolder.TabIndex = 3;
            // 
            // BrowserForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(730, 490);
            this.Controls.Add(this.browserHolder);
            this.Icon = global::Browser.Properties.Resources.welvivel_icon;
            this.Name = "BrowserForm";
            this.Text = "BrowserForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.BrowserForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.BrowserForm_FormClosed);
            this.Load += new System.EventHandler(this.BrowserForm_Load);
            this.Shown += new System.EventHandler(this.BrowserForm_Shown);
            this.ResumeLayout(false);
        }


        #region Nested type: MyDownloadHandler

        /// <summary>
        /// Lets every download through and asks the user where to save it, while its two events let
        /// other code watch downloads start and progress.
        /// </summary>
        public class MyDownloadHandler : IDownloadHandler
        {
            public event EventHandler<DownloadItem> OnBeforeDownloadFired;

            public event EventHandler<DownloadItem> OnDownloadUpdatedFired;

            #region IDownloadHandler Members

            public bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem,
                IBeforeDownloadCallback callback)
            {
                // Subscribers see the item before the save dialog is requested.
                OnBeforeDownloadFired?.Invoke(this, downloadItem);

                if (!callback.IsDisposed)
                {
                    // The callback is used once and then disposed; the IsDisposed check comes
                    // first so an already released callback isn't called.
                    using (callback)
                    {
                        // showDialog: true opens a save dialog filled in with the suggested file
                        // name.
                        callback.Continue(downloadItem.SuggestedFileName, showDialog: true);
                    }
                }

                //Async operation to display some dialog (user can then choose the path to save the file)
                return true;
            }

            public void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem,
                IDownloadItemCallback callback)
            {
                OnDownloadUpdatedFired?.Invoke(this, downloadItem);
            }

            public bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod)
            {
                //return false to cancel the download.
                return true;
            }

            #endregion
        }

        #endregion

        #region Nested type: MyRequestHandler

        /// <summary>
        /// Only mailto: URLs, matched without regard to case, get MyResourceRequestHandler;
        /// returning null keeps CEF's default handling for all other requests.
        /// </summary>
        public class MyRequestHandler : RequestHandler
        {
            protected override IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser,
                IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload,
                string requestInitiator, ref bool disableDefaultHandling)
            {
                if (request.Url.ToLower().StartsWith("mailto:"))
                    return new MyResourceRequestHandler();

                return null;
            }
        }

        #endregion

        #region Nested type: MyResourceRequestHandler

        public class MyResourceRequestHandler : ResourceRequestHandler
        {
            protected override CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser,
                IFrame frame, IRequest request, IRequestCallback callback)
            {
                // Cancels the load so the browser does not fetch a mailto: URL as a resource.
                if (request.Url.StartsWith("mailto:"))
                {
                    browser.StopLoad();
                    return CefReturnValue.Cancel;
                }

                return CefReturnValue.Continue;
            }

            /// <summary>
            /// Returning true lets CEF hand the URL to the protocol handler registered with the
            /// operating system.
            /// </summary>
            protected override bool OnProtocolExecution(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
                IRequest request)
            {
                return request.Url.StartsWith("mailto:");
            }
        }

        #endregion
    }
}
