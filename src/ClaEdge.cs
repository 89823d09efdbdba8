/*
 * Wraps a WebView2 browser control so a native host can drive it through plain methods and receive
 * its events through function pointers. The host registers each callback by passing a raw address
 * to a Set...Callback method, which turns it into a stdcall delegate kept in a field. Once
 * CoreWebView2 initializes successfully, the class subscribes private handlers to the browser
 * events. Each handler copies the event data into strings, ints and bools, calls the matching
 * delegate with claInst first, and writes any by-ref results back onto the event args. Most public
 * methods do nothing, or return a default, until the inherited bIsReady flag is true.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using PInvoke;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using claedge.AsyncHelpers;
using claedge.Utilities;

namespace claedge
{
    public class ClaEdge : WebView2Ctrl
    {
        /// <summary>
        /// Each delegate below matches one callback exported by the native host. Calls are stdcall,
        /// strings are marshaled as BSTRs, bools as one-byte values, and claInst always comes
        /// first. Parameters passed by ref are outputs the host may change, and the handlers copy
        /// them back onto the WebView2 event args after the call. For navigation start, the host
        /// can cancel, return script to run, and replace the user agent, which is written to the
        /// settings during the event.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaNavigationStarting(int claInst, [MarshalAs(UnmanagedType.BStr)] string uri, [MarshalAs(UnmanagedType.I1)] bool isUserInitiated, [MarshalAs(UnmanagedType.I1)] bool isRedirected, [MarshalAs(UnmanagedType.BStr)] string requestHeaders, [MarshalAs(UnmanagedType.I1)] ref bool cancel, [MarshalAs(UnmanagedType.BStr)] ref string jscode, [MarshalAs(UnmanagedType.BStr)] ref string userAgent);
        /// <summary>
        /// Frame form of the navigation-start callback. It carries no request headers and no user
        /// agent, and its only outputs are cancel and script to run.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaFrameNavigationStarting(int claInst, [MarshalAs(UnmanagedType.BStr)] string uri, [MarshalAs(UnmanagedType.I1)] bool isUserInitiated, [MarshalAs(UnmanagedType.I1)] bool isRedirected, [MarshalAs(UnmanagedType.I1)] ref bool cancel, [MarshalAs(UnmanagedType.BStr)] ref string jscode);
        /// <summary>
        /// nWebErrorStatus is the CoreWebView2WebErrorStatus value cast to int and is read together
        /// with bIsSuccess.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaNavigationCompleted(int claInst, [MarshalAs(UnmanagedType.I1)] bool bIsSuccess, int nWebErrorStatus);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaFrameNavigationCompleted(int claInst, [MarshalAs(UnmanagedType.I1)] bool bIsSuccess, int nWebErrorStatus);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaCoreWebView2InitializationCompleted(int claInst);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaWebMessageStringReceived(int claInst, [MarshalAs(UnmanagedType.BStr)] string src, [MarshalAs(UnmanagedType.BStr)] string msg);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaWebMessageJsonReceived(int claInst, [MarshalAs(UnmanagedType.BStr)] string src, [MarshalAs(UnmanagedType.BStr)] string msg);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaDocumentTitleChanged(int claInst);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaHistoryChanged(int claInst);
        /// <summary>
        /// guid receives the scriptName given to ExecuteScriptAsyncWithResult. result is the
        /// script's JSON result text, unescaped when that call asks for it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaScriptResult(int claInst, [MarshalAs(UnmanagedType.BStr)] string guid, [MarshalAs(UnmanagedType.BStr)] string result);
        /// <summary>
        /// Key data arrives as the WinForms KeyEventArgs values cast to uint. The host may set
        /// SuppressKeyPress and bHandled, which the key handlers then write back.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaKeyDown(int claInst, [MarshalAs(UnmanagedType.I1)] bool Ctrl, [MarshalAs(UnmanagedType.I1)] bool Alt, [MarshalAs(UnmanagedType.I1)] bool Shift, uint Modifiers, uint KeyCode, int KeyValue, uint KeyData, [MarshalAs(UnmanagedType.I1)] ref bool SuppressKeyPress, [MarshalAs(UnmanagedType.I1)] ref bool bHandled);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaKeyUp(int claInst, [MarshalAs(UnmanagedType.I1)] bool Ctrl, [MarshalAs(UnmanagedType.I1)] bool Alt, [MarshalAs(UnmanagedType.I1)] bool Shift, uint Modifiers, uint KeyCode, int KeyValue, uint KeyData, [MarshalAs(UnmanagedType.I1)] ref bool SuppressKeyPress, [MarshalAs(UnmanagedType.I1)] ref bool bHandled);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaDevToolsProtocolMethodResult(int claInst, [MarshalAs(UnmanagedType.BStr)] string methodName, [MarshalAs(UnmanagedType.BStr)] string parameters, [MarshalAs(UnmanagedType.BStr)] string result);
        /// <summary>
        /// kind is the CoreWebView2ScriptDialogKind as an int. The dialog is accepted only if the
        /// host sets doAccept, and resultText becomes the dialog's result text.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaScriptDialogOpening(int claInst, [MarshalAs(UnmanagedType.BStr)] string uri, int kind, [MarshalAs(UnmanagedType.BStr)] string message, [MarshalAs(UnmanagedType.BStr)] string defaultText, [MarshalAs(UnmanagedType.BStr)] ref string resultText, [MarshalAs(UnmanagedType.I1)] ref bool doAccept);
        /// <summary>
        /// frameInfosForFailedProcess is the brace-wrapped name/source list built in ProcessFailed,
        /// or {} when there are no frames.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaProcessFailed(int claInst, int kind, int reason, int exitCode, [MarshalAs(UnmanagedType.BStr)] string processDescription, [MarshalAs(UnmanagedType.BStr)] string frameInfosForFailedProcess);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaSourceChanged(int claInst, [MarshalAs(UnmanagedType.I1)] bool isNewDocument);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaContentLoading(int claInst, [MarshalAs(UnmanagedType.I1)] bool isErrorPage);
        /// <summary>
        /// When the host sets handled to true, WebView2 does not open its default popup window for
        /// the request.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaNewWindowRequested(int claInst, [MarshalAs(UnmanagedType.BStr)] string uri, [MarshalAs(UnmanagedType.I1)] ref bool handled, [MarshalAs(UnmanagedType.I1)] bool isUserInitiated);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaContainsFullScreenElementChanged(int claInst);
        /// <summary>
        /// Every parameter after claInst is by ref. The host may rewrite the request's URI, method,
        /// body and headers, and it can answer the request itself by setting a non-zero statusCode
        /// together with the response fields. Headers travel as one "Name: Value" line each,
        /// separated by newlines.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaWebResourceRequested(int claInst, [MarshalAs(UnmanagedType.BStr)] ref string uri, [MarshalAs(UnmanagedType.BStr)] ref string method, [MarshalAs(UnmanagedType.BStr)] ref string requestBody, [MarshalAs(UnmanagedType.BStr)] ref string requestHeaders, [MarshalAs(UnmanagedType.BStr)] ref string responseBody, ref int statusCode, [MarshalAs(UnmanagedType.BStr)] ref string reasonPhrase, [MarshalAs(UnmanagedType.BStr)] ref string responseHeaders);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaWindowCloseRequested(int claInst);
        /// <summary>
        /// state arrives as the current CoreWebView2PermissionState cast to int. Whatever value the
        /// host leaves in it is cast back and applied.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaPermissionRequested(int claInst, [MarshalAs(UnmanagedType.BStr)] string uri, int kind, [MarshalAs(UnmanagedType.I1)] bool isUserInitiated, ref int state);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaDOMContentLoaded(int claInst);
        /// <summary>
        /// Read-only report of a finished exchange. responseBody is null unless
        /// IsWebResponseContentEnabled is set and reading the content succeeded.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaWebResourceResponseReceived(int claInst, [MarshalAs(UnmanagedType.BStr)] string uri, [MarshalAs(UnmanagedType.BStr)] string method, [MarshalAs(UnmanagedType.BStr)] string requestBody, [MarshalAs(UnmanagedType.BStr)] string requestHeaders, [MarshalAs(UnmanagedType.BStr)] string responseBody, int statusCode, [MarshalAs(UnmanagedType.BStr)] string reasonPhrase, [MarshalAs(UnmanagedType.BStr)] string responseHeaders);
        /// <summary>
        /// downloadID is the random number that the later progress and state callbacks repeat. The
        /// host may cancel, choose the target file path, or mark the event handled.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaDownloadStarting(int claInst, int downloadID, [MarshalAs(UnmanagedType.I1)] ref bool cancel, [MarshalAs(UnmanagedType.BStr)] ref string resultFilePath, [MarshalAs(UnmanagedType.I1)] ref bool handled);
        /// <summary>
        /// Byte counts are the download object's values cast to int.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaDownloadBytesReceivedChanged(int claInst, int downloadID, int bytesReceived, int totalBytesToReceive);
        /// <summary>
        /// state and interruptReason are the WebView2 download enums cast to int.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ClaDownloadStateChanged(int claInst, int downloadID, int state, int interruptReason);

        /// <summary>
        /// Passed as the first argument of every host callback so the host can tell which instance
        /// raised it. It is fixed at construction.
        /// </summary>
        private readonly int claInst;
        /// <summary>
        /// Created around this control in the constructor. OnCoreWebView2InitializationCompleted
        /// hands it the browser window handle, and SetParentControl forwards the parent handles to
        /// it.
        /// </summary>
        private readonly WebView2Proxy m_Proxy;
        private readonly Control _threadHelperControl;
        /// <summary>
        /// When true, WebResourceResponseReceived also reads each response body and passes it to
        /// the host. When false, the body argument is null.
        /// </summary>
        public bool IsWebResponseContentEnabled { get; set; }
        /// <summary>
        /// Host callbacks, one per event, each filled by its Set...Callback method from a raw
        /// function address. They stay null until set, and every handler checks for null before
        /// calling. An unset callback therefore means the event passes with its own values written
        /// back unchanged.
        /// </summary>
        private ClaCoreWebView2InitializationCompleted dClaCoreWebView2InitializationCompleted;
        private ClaNavigationStarting dNavigationStarting;
        private ClaNavigationCompleted dNavigationCompleted;
        private ClaWebMessageStringReceived dWebMessageStringReceived;
        private ClaWebMessageJsonReceived dWebMessageJsonReceived;
        private ClaDocumentTitleChanged dDocumentTitleChanged;
        private ClaHistoryChanged dHistoryChanged;
        private ClaScriptResult dScriptResult;
        private ClaKeyDown dKeyDown;
        private ClaKeyUp dKeyUp;
        private ClaDevToolsProtocolMethodResult dDevToolsProtocolMethodResult;
        private ClaScriptDialogOpening dScriptDialogOpening;
        private ClaFrameNavigationStarting dFrameNavigationStarting;
        private ClaFrameNavigationCompleted dFrameNavigationCompleted;
        private ClaProcessFailed dProcessFailed;
        private ClaSourceChanged dSourceChanged;
        private ClaContentLoading dContentLoading;
        private ClaNewWindowRequested dNewWindowRequested;
        private ClaContainsFullScreenElementChanged dContainsFullScreenElementChanged;
        private ClaWebResourceRequested dWebResourceRequested;
        private ClaWindowCloseRequested dWindowCloseRequested;
        private ClaPermissionRequested dPermissionRequested;
        private ClaDOMContentLoaded dDOMContentLoaded;
        private ClaWebResourceResponseReceived dWebResourceResponseReceived;
        private ClaDownloadStarting dDownloadStarting;
        private ClaDownloadBytesReceivedChanged dDownloadBytesReceivedChanged;
        private ClaDownloadStateChanged dDownloadStateChanged;
        /// <summary>
        /// Static and shared by all instances as the single source of download IDs.
        /// </summary>
        private static readonly Random random = new Random();
        /// <summary>
        /// Runs when the browser core finishes initializing. Only on success are the event handlers
        /// attached, since CoreWebView2 is only available to subscribe to after a successful start.
        /// On failure the exception is logged and nothing is hooked. Navigation and key events are
        /// taken from the WinForms control, the rest from CoreWebView2. Download progress and state
        /// events are attached per download in UpdateDownloadProgress.
        /// </summary>
        private void CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                webView.NavigationStarting += NavigationStarting;
                webView.NavigationCompleted += NavigationCompleted;
                webView.CoreWebView2.WebMessageReceived += WebMessageReceived;
                webView.CoreWebView2.DocumentTitleChanged += DocumentTitleChanged;
                webView.CoreWebView2.HistoryChanged += HistoryChanged;
                webView.KeyDown += WebViewKeyDown;
                webView.KeyUp += WebViewKeyUp;
                webView.CoreWebView2.ScriptDialogOpening += ScriptDialogOpening;
                webView.CoreWebView2.FrameNavigationStarting += FrameNavigationStarting;
                webView.CoreWebView2.FrameNavigationCompleted += FrameNavigationCompleted;
                webView.CoreWebView2.ProcessFailed += ProcessFailed;
                webView.CoreWebView2.SourceChanged += SourceChanged;
                webView.CoreWebView2.ContentLoading += ContentLoading;
                webView.CoreWebView2.NewWindowRequested += NewWindowRequested;
                webView.CoreWebView2.ContainsFullScreenElementChanged += ContainsFullScreenElementChanged;
                webView.CoreWebView2.WebResourceRequested += WebResourceRequested;
                webView.CoreWebView2.WindowCloseRequested += WindowCloseRequested;
                webView.CoreWebView2.PermissionRequested += PermissionRequested;
                webView.CoreWebView2.DOMContentLoaded += DOMContentLoaded;
                webView.CoreWebView2.WebResourceResponseReceived += WebResourceResponseReceived;
                webView.CoreWebView2.DownloadStarting += DownloadStarting;
            }
            else
            {
                PInvoker.DebugInfo($"[ClaEdge] Initialization exception {e.InitializationException}");
            }
        }

        /// <summary>
        /// Order matters: the base hook runs first, then the host's initialization callback, and
        /// only after that is the browser window handle given to the proxy.
        /// </summary>
        protected override void OnCoreWebView2InitializationCompleted()
        {
            base.OnCoreWebView2InitializationCompleted();
            dClaCoreWebView2InitializationCompleted?.Invoke(claInst);
            m_Proxy.SetWebViewHandle(webView.Handle);
        }

        /// <summary>
        /// Handles a top-level navigation only when a host callback is set. Request headers are
        /// flattened into one "Name: Value" line each, ended by Environment.NewLine. For example,
        /// Accept and User-Agent headers give "Accept: text/html", a line break, then "User-Agent:
        /// x" and another line break.
        /// </summary>
        private void NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (dNavigationStarting != null)
            {
                string uri = e.Uri;
                bool isUserInitiated = e.IsUserInitiated;
                bool isRedirected = e.IsRedirected;
                bool cancel = e.Cancel;
                string javaScript = null;
                // The current user agent is passed in so the host can keep it or hand back a new
                // one.
                string userAgent = webView.CoreWebView2.Settings.UserAgent;
                StringBuilder sb = new StringBuilder();
                foreach (var requestHeader in e.RequestHeaders)
                {
                    sb.AppendFormat("{0}: {1}{2}", requestHeader.Key, requestHeader.Value, Environment.NewLine);
                }
                string requestHeaders = sb.ToString();
                dNavigationStarting(claInst, uri, isUserInitiated, isRedirected, requestHeaders, ref cancel, ref javaScript, ref userAgent);
                // Written back every time, so whatever the host leaves in userAgent becomes the
                // setting. Returning the input unchanged keeps the agent as it was.
                webView.CoreWebView2.Settings.UserAgent = userAgent;
                if (!string.IsNullOrEmpty(javaScript))
                {
                    // Not awaited, so the cancel decision below is applied without waiting for the
                    // script. This calls CoreWebView2 directly, without the readiness check and
                    // error logging of this class's ExecuteScriptAsync.
                    webView.CoreWebView2.ExecuteScriptAsync(javaScript);
                }
                // cancel started as the event's own value, so if the host leaves it alone the
                // navigation proceeds as before.
                e.Cancel = cancel;
            }
        }

        private void NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            dNavigationCompleted?.Invoke(claInst, e.IsSuccess, (int)e.WebErrorStatus);
        }


        /// <summary>
        /// Routes each message to one of two callbacks. TryGetWebMessageAsString throws
        /// ArgumentException when the page posted something other than a plain string, such as an
        /// object. In that case the message is read as JSON text instead. A posted string goes to
        /// the string callback, and a posted object goes to the JSON callback.
        /// </summary>
        private void WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string src = e.Source;
            string msg;
            try
            {
                msg = e.TryGetWebMessageAsString();
                dWebMessageStringReceived?.Invoke(claInst, src, msg);
            }
            catch (ArgumentException)
            {
                msg = e.WebMessageAsJson;
                dWebMessageJsonReceived?.Invoke(claInst, src, msg);
            }
        }

        /// <summary>
        /// The title and history callbacks carry no data. The new state can be read through
        /// DocumentTitle, CanGoBack and CanGoForward.
        /// </summary>
        private void DocumentTitleChanged(object sender, object e)
        {
            dDocumentTitleChanged?.Invoke(claInst);
        }

        private void HistoryChanged(object sender, object e)
        {
            dHistoryChanged?.Invoke(claInst);
        }

        /// <summary>
        /// Starts from the event's current SuppressKeyPress and Handled values, so without a host
        /// callback both are written back unchanged. Example: Ctrl+S gives Control true and KeyCode
        /// 83 for Keys.S, and KeyData is that key code combined with the Control modifier bits.
        /// </summary>
        private void WebViewKeyDown(object sender, KeyEventArgs e)
        {
            bool suppressKeyPress = e.SuppressKeyPress;
            bool bHandled = e.Handled;
            dKeyDown?.Invoke(claInst, e.Control, e.Alt,e.Shift, (uint)e.Modifiers, (uint)e.KeyCode, e.KeyValue, (uint)e.KeyData, ref suppressKeyPress, ref bHandled);
            e.SuppressKeyPress = suppressKeyPress;
            e.Handled = bHandled;
        }

        /// <summary>
        /// Same round trip as WebViewKeyDown, for key release.
        /// </summary>
        private void WebViewKeyUp(object sender, KeyEventArgs e)
        {
            bool suppressKeyPress = e.SuppressKeyPress;
            bool bHandled = e.Handled;
            dKeyUp?.Invoke(claInst, e.Control, e.Alt, e.Shift, (uint)e.Modifiers, (uint)e.KeyCode, e.KeyValue, (uint)e.KeyData, ref suppressKeyPress, ref bHandled);
            e.SuppressKeyPress = suppressKeyPress;
            e.Handled = bHandled;
        }

        /// <summary>
        /// Accept is called only when the host sets accept. With no callback the dialog is not
        /// accepted from here, and ResultText is written back as its original value. No deferral is
        /// taken, so the host must decide before its callback returns.
        /// </summary>
        private void ScriptDialogOpening(object sender, CoreWebView2ScriptDialogOpeningEventArgs e)
        {
            string uri = e.Uri;
            CoreWebView2ScriptDialogKind kind = e.Kind;
            string message = e.Message;
            string defaultText = e.DefaultText;
            string resultText = e.ResultText;
            bool accept = false;
            dScriptDialogOpening?.Invoke(claInst, uri, (int)kind, message, defaultText, ref resultText, ref accept);
            e.ResultText = resultText;
            if(accept) e.Accept();
        }

        /// <summary>
        /// Frame counterpart of NavigationStarting, skipped entirely when no host callback is set.
        /// Returned script goes through this class's ExecuteScriptAsync, which runs it in the
        /// top-level document only when bIsReady is true and logs any failure. The script is not
        /// run inside the frame that is navigating.
        /// </summary>
        private void FrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (dFrameNavigationStarting != null)
            {
                string uri = e.Uri;
                bool isUserInitiated = e.IsUserInitiated;
                bool isRedirected = e.IsRedirected;
                bool cancel = e.Cancel;
                string javaScript = null;
                dFrameNavigationStarting(claInst, uri, isUserInitiated, isRedirected, ref cancel, ref javaScript);
                if (!string.IsNullOrEmpty(javaScript))
                {
                    ExecuteScriptAsync(javaScript);
                }
                e.Cancel = cancel;
            }
        }

        private void FrameNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            dFrameNavigationCompleted?.Invoke(claInst, e.IsSuccess, (int)e.WebErrorStatus);
        }

        /// <summary>
        /// Builds a brace-wrapped list of the failed process's frames as quoted name=source pairs
        /// joined by commas. Example: a frame main showing page.html and a frame ad showing ad.html
        /// give {"main"="page.html","ad"="ad.html"}. A null or empty frame list gives {}. Names and
        /// sources are inserted exactly as they are.
        /// </summary>
        private void ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            string frameInfos;
            if (e.FrameInfosForFailedProcess == null || e.FrameInfosForFailedProcess.Count == 0)
            {
                frameInfos = "{}";
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                foreach (CoreWebView2FrameInfo frameInfo in e.FrameInfosForFailedProcess)
                {
                    // A comma goes before every pair except the first.
                    if (sb.Length > 0)
                    {
                        sb.Append(",");
                    }

                    sb.AppendFormat("\"{0}\"=\"{1}\"", frameInfo.Name, frameInfo.Source);
                }

                frameInfos = "{" + sb.ToString() + "}";
            }
            // Kind and reason are WebView2 enums cast to int, and the exit code is passed through
            // as is.
            dProcessFailed?.Invoke(claInst, (int)e.ProcessFailedKind, (int)e.Reason, e.ExitCode, e.ProcessDescription, frameInfos);
        }

        private void SourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {
            dSourceChanged?.Invoke(claInst, e.IsNewDocument);
        }

        private void ContentLoading(object sender, CoreWebView2ContentLoadingEventArgs e)
        {
            dContentLoading?.Invoke(claInst, e.IsErrorPage);
        }

        /// <summary>
        /// handled starts from the event's value and is written back after the host callback. No
        /// deferral or replacement window object is supplied here, so the host must decide
        /// synchronously.
        /// </summary>
        private void NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            string uri = e.Uri;
            bool handled = e.Handled;
            bool isUserInitiated = e.IsUserInitiated;
            dNewWindowRequested?.Invoke(claInst, uri, ref handled, isUserInitiated);
            e.Handled = handled;
        }
        private void ContainsFullScreenElementChanged(object sender, object e)
        {
            dContainsFullScreenElementChanged?.Invoke(claInst);
        }

        /// <summary>
        /// Lets the host inspect and rewrite each filtered request and optionally answer it. Values
        /// are read into locals, passed by ref, then applied back in this order: URI and method
        /// always, the body only when non-empty, the headers only when non-empty, and a response
        /// only when statusCode was set. Any exception is logged and swallowed. Changes applied
        /// before the failure stay in effect, and the event returns normally.
        /// </summary>
        private void WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                string uri = e.Request.Uri;
                string method = e.Request.Method;
                String requestBody = Utilities.Utils.StringFromStream(e.Request.Content);
                StringBuilder sb = new StringBuilder();
                foreach (var requestHeader in e.Request.Headers)
                {
                    sb.AppendFormat("{0}: {1}{2}", requestHeader.Key, requestHeader.Value, Environment.NewLine);
                }
                string requestHeaders = sb.ToString();
                // The response fields start empty and statusCode starts at 0. A statusCode of 0 is
                // the marker that the host supplied no response.
                string responseBody = null;
                string reasonPhrase = null;
                string responseHeaders = null;
                int statusCode = 0;
                dWebResourceRequested?.Invoke(claInst, ref uri, ref method, ref requestBody, ref requestHeaders, ref responseBody, ref statusCode, ref reasonPhrase, ref responseHeaders);
                e.Request.Uri = uri;
                e.Request.Method = method;
                // An empty body from the host leaves the original content stream in place, so the
                // body cannot be cleared this way.
                if (!string.IsNullOrEmpty(requestBody))
                {
                    e.Request.Content = Utilities.Utils.StreamFromString(requestBody);
                }
                if (!string.IsNullOrEmpty(requestHeaders))
                {
                    // Replaces the whole header set; see SerializeRequestHeaders. An empty string
                    // leaves the headers untouched, so the headers cannot all be removed this way.
                    SerializeRequestHeaders(requestHeaders, e.Request.Headers);
                }
                if (statusCode != 0)
                {
                    // The stream stays open: the browser reads it after this handler returns.
                    Stream stream = Utilities.Utils.StreamFromString(responseBody);
                    // Without host headers, the response is labeled as HTML.
                    if (string.IsNullOrEmpty(responseHeaders))
                    {
                        responseHeaders = "Content-type: text/html";
                    }
                    // The environment builds the response from the text body, the host's status
                    // code and reason phrase, and the header block. Assigning it to e.Response
                    // makes the browser use it instead of fetching the resource.
                    CoreWebView2WebResourceResponse response = webView.CoreWebView2.Environment.CreateWebResourceResponse(stream, statusCode, reasonPhrase, responseHeaders);
                    e.Response = response;
                }
            }
            catch (Exception ex)
            {
                PInvoker.DebugInfo($"WebResourceRequested({e.Request.Uri}, {e.Request.Method}) Exception {ex.ToString()}");
            }
        }

        /// <summary>
        /// async void handler. The request data, status, reason and headers are all read before the
        /// first await, and the body is fetched only when IsWebResponseContentEnabled is set. A
        /// failed body read is ignored and leaves responseBody null, so the host callback still
        /// runs.
        /// </summary>
        private async void WebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            string uri = e.Request.Uri;
            string method = e.Request.Method;
            String requestBody = Utilities.Utils.StringFromStream(e.Request.Content);
            StringBuilder sb = new StringBuilder();
            foreach(var requestHeader in e.Request.Headers)
            {
                sb.AppendFormat("{0}: {1}{2}", requestHeader.Key, requestHeader.Value, Environment.NewLine);
            }
            string requestHeaders = sb.ToString();
            int statusCode = e.Response.StatusCode;
            string reasonPhrase = e.Response.ReasonPhrase;
            // The builder is reused for the response headers, so it must be cleared once the
            // request headers have been taken from it.
            sb.Clear();
            foreach (var responseHeader in e.Response.Headers)
            {
                sb.AppendFormat("{0}: {1}{2}", responseHeader.Key, responseHeader.Value, Environment.NewLine);
            }
            string responseHeaders = sb.ToString();
            string responseBody = null;
            if (IsWebResponseContentEnabled)
            {
                try
                {
                    responseBody = Utilities.Utils.StringFromStream(await e.Response.GetContentAsync());
                }
                catch (Exception)
                {

                }
            }
            dWebResourceResponseReceived?.Invoke(claInst, uri, method, requestBody, requestHeaders, responseBody, statusCode, reasonPhrase, responseHeaders);
        }

        /// <summary>
        /// Replaces every header in httpHeaders with those parsed from a newline-separated "Name:
        /// Value" block. The block is split on both CR and LF with empty entries dropped, so CRLF
        /// and bare LF line ends both work. Each line is cut at its first colon, and leading spaces
        /// are trimmed from the value. For example, "Accept: text/html" gives Accept and text/html,
        /// while "X-Id: a:b" keeps a:b as the value. Lines without a colon, or starting with one,
        /// are dropped.
        /// </summary>
        private void SerializeRequestHeaders(string requestHeaders, CoreWebView2HttpRequestHeaders httpHeaders)
        {
            string[] headers = requestHeaders.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            List<KeyValuePair<string, string>> headerList = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < headers.Length; ++i)
            {
                int div = headers[i].IndexOf(':');
                if (div > 0)
                {
                    string name = headers[i].Substring(0, div);
                    string value = headers[i].Substring(div + 1).TrimStart(' ');
                    headerList.Add(new KeyValuePair<string, string>(name, value));
                }
            }
            // Existing names are gathered first, without duplicates, and removed in a second pass.
            // This way the header collection is not changed while it is being enumerated.
            List<string> names = new List<string>();
            foreach (KeyValuePair<string, string> header in httpHeaders)
            {
                if (!names.Contains(header.Key))
                {
                    names.Add(header.Key);
                }
            }
            foreach (string name in names)
            {
                httpHeaders.RemoveHeader(name);
            }
            // Parsed headers are set in their original order after all old ones are gone, so only
            // the host's set remains. A repeated name is set again by its later line.
            foreach (KeyValuePair<string, string> header in headerList)
            {
                httpHeaders.SetHeader(header.Key, header.Value);
            }
        }
        private void WindowCloseRequested(object sender, object e)
        {
            dWindowCloseRequested?.Invoke(claInst);
        }
        /// <summary>
        /// No deferral is taken, so the host's state is applied as soon as its callback returns.
        /// Without a callback, the state is written back unchanged. Example: if the host sets state
        /// to 1, it is applied as CoreWebView2PermissionState.Allow.
        /// </summary>
        private void PermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            string uri = e.Uri;
            CoreWebView2PermissionKind kind = e.PermissionKind;
            bool isUserInitiated = e.IsUserInitiated;
            int state = (int)e.State;
            dPermissionRequested?.Invoke(claInst, uri, (int)kind, isUserInitiated, ref state);
            e.State = (CoreWebView2PermissionState)state;
        }
        private void DOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e)
        {
            dDOMContentLoaded?.Invoke(claInst);
        }

        /// <summary>
        /// Gives the host the first say on a download, then tracks it. The host's cancel, file path
        /// and handled values are applied to the event args. A cancelled download returns at once,
        /// with no deferral and no tracking. Otherwise a deferral holds the event open until the
        /// progress handlers are attached on a later turn of the synchronization context. Disposing
        /// the deferral then completes the event.
        /// </summary>
        private void DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            bool cancel = e.Cancel;
            string resultFilePath = e.ResultFilePath;
            bool handled = e.Handled;
            // The ID comes from one shared Random, so downloads started together get different IDs,
            // and it is the only link between this start callback and the later progress and state
            // callbacks for the same download.
            int downloadID = random.Next();
            dDownloadStarting?.Invoke(claInst, downloadID, ref cancel, ref resultFilePath, ref handled);
            e.Cancel = cancel;
            e.ResultFilePath = resultFilePath;
            e.Handled = handled;
            if (cancel)
            {
                return;
            }
            // SynchronizationContext.Current must be non-null here, as it is on the WinForms UI
            // thread that raises WebView2 events.
            CoreWebView2Deferral deferral = e.GetDeferral();
            SynchronizationContext.Current.Post((_) =>
            {
                using (deferral)
                {
                    UpdateDownloadProgress(e.DownloadOperation, downloadID);
                }
            }, null);
        }

        /// <summary>
        /// Attaches two handlers that forward each progress and state change with the same
        /// downloadID. Both read current values from the download object rather than from the event
        /// args. They look up the host delegate fields each time they fire, so a callback set after
        /// the download started still receives its later changes.
        /// </summary>
        private void UpdateDownloadProgress(CoreWebView2DownloadOperation download, int downloadID)
        {
            download.BytesReceivedChanged += (sender, e) =>
            {
                dDownloadBytesReceivedChanged?.Invoke(claInst, downloadID, (int)download.BytesReceived, (int)download.TotalBytesToReceive);
            };
            download.StateChanged += (sender, e) =>
            {
                dDownloadStateChanged?.Invoke(claInst, downloadID, (int)download.State, (int)download.InterruptReason);
            };
        }

        /// <summary>
        /// Sets the control up for the host. claInst is stored for every callback, and the proxy is
        /// created around this control. The initialization callback is taken from its raw address
        /// before the initialization event is hooked, so both are in place when initialization
        /// completes. Exceptions are logged and then rethrown to the caller.
        /// </summary>
        public ClaEdge(int claInst, int initializationCompletedCallbackAddr, CoreWebView2CreationProperties props, string additionalBrowserArguments) :base(props, additionalBrowserArguments)
        {
            try
            {
                _threadHelperControl = new Control();
                // CreateControl forces the helper's window handle to be created now, on the
                // constructing thread.
                _threadHelperControl.CreateControl();

                m_Proxy = new WebView2Proxy(this);
                this.claInst = claInst;

                SetCoreWebView2InitializationCompletedCallback(initializationCompletedCallbackAddr);
                webView.CoreWebView2InitializationCompleted += CoreWebView2InitializationCompleted;
            }
            catch (Exception ex)
            {
                PInvoker.DebugInfo($"ClaEdge.ctor exception {ex}");
                throw ex;
            }
        }

        /// <summary>
        /// Hides the browser, detaches the listed handlers and disposes the control. It reads
        /// webView.CoreWebView2, so it expects initialization to have succeeded first.
        /// </summary>
        public void DisposeIt()
        {
            webView.Visible = false;
            webView.NavigationStarting -= NavigationStarting;
            webView.NavigationCompleted -= NavigationCompleted;
            webView.CoreWebView2.WebMessageReceived -= WebMessageReceived;
            webView.CoreWebView2.DocumentTitleChanged -= DocumentTitleChanged;
            webView.CoreWebView2.HistoryChanged -= HistoryChanged;
            webView.KeyDown -= WebViewKeyDown;
            webView.KeyUp -= WebViewKeyUp;
            webView.CoreWebView2InitializationCompleted -= CoreWebView2InitializationCompleted;
            Dispose(true);
        }

        #region WIN32 API
        /// <summary>
        /// Both arguments are window handles passed as ints. whwnd and rhwnd go to the proxy, and
        /// whwnd also becomes this control's parent window through SetParentWindow.
        /// </summary>
        public void SetParentControl(int whwnd, int rhwnd)
        {
            m_Proxy.SetParent(whwnd, rhwnd);
            SetParentWindow(new IntPtr(whwnd));
        }
        #endregion

        /// <summary>
        /// Read straight from the control, with no readiness check.
        /// </summary>
        public string GetSource()
        {
            return webView.Source.ToString();
        }

        /// <summary>
        /// The URI goes through Utils.NormalizeUri first, and a null or empty result is ignored
        /// instead of being assigned. Unlike Navigate, this is not gated on bIsReady.
        /// </summary>
        public void SetSource(string uri)
        {
            string normalizedUri = Utils.NormalizeUri(uri);
            if (!string.IsNullOrEmpty(normalizedUri))
            {
                webView.Source = new Uri(normalizedUri);
            }
        }

        /// <summary>
        /// Silently ignored until bIsReady is true, as are most methods below. In that state the
        /// getters return false, 1.0 or an empty string.
        /// </summary>
        public void Navigate(string uri)
        {
            if (bIsReady)
            {
                webView.CoreWebView2.Navigate(uri);
            }
        }
        /// <summary>
        /// Builds a request from the environment, with the post data as a stream and the headers as
        /// one block, then navigates with it. The stream is disposed when the using block ends,
        /// after NavigateWithWebResourceRequest returns. Failures are logged, not thrown.
        /// </summary>
        public void NavigateWithWebResourceRequest(string uri, string method, string postData, string headers)
        {
            if (bIsReady)
            {
                try
                {
                    CoreWebView2Environment env = webView.CoreWebView2.Environment;
                    using (Stream stream = Utilities.Utils.StreamFromString(postData))
                    {
                        CoreWebView2WebResourceRequest request = env.CreateWebResourceRequest(uri, method, stream, headers);
                        webView.CoreWebView2.NavigateWithWebResourceRequest(request);
                    }
                }
                catch (Exception e)
                {
                    PInvoker.DebugInfo($"NavigateWithWebResourceRequest({uri}, {method}) error {e}");
                }
            }
        }

        public void GoForward()
        {
            if (bIsReady)
            {
                webView.GoForward();
            }
        }
        public bool CanGoForward()
        {
            return bIsReady && webView.CanGoForward;
        }

        public void GoBack()
        {
            if (bIsReady)
            {
                webView.GoBack();
            }
        }

        public bool CanGoBack()
        {
            return bIsReady && webView.CanGoBack;
        }

        /// <summary>
        /// The inner browser and this container change visibility together. Suspend later checks
        /// this control's Visible value.
        /// </summary>
        public void SetVisible(bool visible)
        {
            this.webView.Visible = visible;
            this.Visible = visible;
        }

        /// <summary>
        /// Focus goes to the browser's window handle through PInvoker rather than through the
        /// WinForms focus methods.
        /// </summary>
        public void SetFocus()
        {
            PInvoker.InnerFocus(webView.Handle);
        }

        public bool HasFocus()
        {
            return PInvoker.HasFocus(webView.Handle);
        }

        public void Reload()
        {
            if (bIsReady)
            {
                webView.Reload();
            }
        }
        public void Stop()
        {
            if (bIsReady)
            {
                webView.Stop();
            }
        }

        /// <summary>
        /// A null string is turned into an empty one, so the page is replaced by a blank document.
        /// </summary>
        public void NavigateToString(string htmlContent)
        {
            if (bIsReady)
            {
                if (htmlContent == null)
                {
                    htmlContent = string.Empty;
                }
                webView.NavigateToString(htmlContent);
            }
        }

        /// <summary>
        /// Before readiness, the default zoom of 1.0 is reported.
        /// </summary>
        public double GetZoomFactor()
        {
            return bIsReady ? webView.ZoomFactor : 1.0f;
        }
        public void SetZoomFactor(double zoomFactor)
        {
            if (bIsReady)
            {
                webView.ZoomFactor = zoomFactor;
            }
        }
        public string DocumentTitle()
        {
            return bIsReady ? webView.CoreWebView2.DocumentTitle : string.Empty;
        }
        public bool ContainsFullScreenElement()
        {
            return bIsReady && webView.CoreWebView2.ContainsFullScreenElement;
        }

        /// <summary>
        /// async void, so the caller gets neither a result nor an error. The script is registered
        /// for documents created after this call.
        /// </summary>
        public async void AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            if (bIsReady)
            {
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(javaScript);
            }
        }

        /// <summary>
        /// Fire and forget. The script's result is discarded, and exceptions are logged rather than
        /// returned.
        /// </summary>
        public async void ExecuteScriptAsync(string script)
        {
            if (bIsReady)
            {
                try
                {
                    await webView.ExecuteScriptAsync(script);
                }
                catch (Exception e)
                {
                    PInvoker.DebugInfo($"ExecuteScriptAsync error: {e}");
                }
            }
        }

        /// <summary>
        /// Blocking variant: it waits for the script through CustomWait and returns its JSON result
        /// text. It returns null when not ready, but an empty string when the script gave null.
        /// With unescapeResult set, the text goes through Utils.UnescapeJson. For example, a script
        /// returning the string abc comes back as "abc", quotes included, before that step.
        /// </summary>
        public string ExecuteScript(string script, bool unescapeResult)
        {
            string result = null;
            if (bIsReady)
            {
                result = webView.ExecuteScriptAsync(script).CustomWait();
                if(result == null)
                {
                    result = string.Empty;
                }
                if (unescapeResult && !string.IsNullOrEmpty(result))
                {
                    result = Utils.UnescapeJson(result);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the raw task, or null when not ready, so callers must check for null before
        /// awaiting.
        /// </summary>
        public Task<string> ExecuteScriptTask(string script)
        {
            if (bIsReady)
            {
                return webView.ExecuteScriptAsync(script);
            }
            return null;
        }

        /// <summary>
        /// Runs the script without blocking and reports the result through the script-result
        /// callback, tagged with scriptName so replies can be matched to requests. Null and
        /// unescape handling match ExecuteScript. When not ready, no callback is made at all.
        /// </summary>
        public async void ExecuteScriptAsyncWithResult(string scriptName, string javaScript, bool unescapeResult)
        {
            if (bIsReady)
            {
                string result = await webView.ExecuteScriptAsync(javaScript);
                if (result == null)
                {
                    result = string.Empty;
                }
                if (unescapeResult && !string.IsNullOrEmpty(result))
                {
                    result = Utils.UnescapeJson(result);
                }
                dScriptResult?.Invoke(claInst, scriptName, result);
            }
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            if (bIsReady)
            {
                webView.CoreWebView2.PostWebMessageAsJson(webMessageAsJson);
            }
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            if (bIsReady)
            {
                webView.CoreWebView2.PostWebMessageAsString(webMessageAsString);
            }
        }

        /// <summary>
        /// Calls a DevTools protocol method and reports the method, parameters and result to the
        /// host callback. Missing parameters become the empty JSON object {}. An empty method name
        /// throws ArgumentNullException. Because the method is async void, that exception is not
        /// returned to the caller but raised on the synchronization context the call started on.
        /// </summary>
        public async void CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            if (bIsReady)
            {
                if (!string.IsNullOrEmpty(methodName))
                {
                    if (string.IsNullOrEmpty(parametersAsJson))
                    {
                        parametersAsJson = "{}";
                    }
                    string result = await webView.CoreWebView2.CallDevToolsProtocolMethodAsync(methodName, parametersAsJson);
                    dDevToolsProtocolMethodResult?.Invoke(claInst, methodName, parametersAsJson, result);
                }
                else
                {
                    throw new ArgumentNullException("methodName");
                }
            }
        }

        /// <summary>
        /// This and the settings properties below pass straight through to CoreWebView2.Settings
        /// without a bIsReady check, so they need CoreWebView2 to exist.
        /// </summary>
        public bool IsScriptEnabled
        {
            get
            {
                return webView.CoreWebView2.Settings.IsScriptEnabled;
            }
            set
            {
                webView.CoreWebView2.Settings.IsScriptEnabled = value;
            }
        }

        public bool IsWebMessageEnabled
        {
            get
            {
                return webView.CoreWebView2.Settings.IsWebMessageEnabled;
            }
            set
            {
                webView.CoreWebView2.Settings.IsWebMessageEnabled = value;
            }
        }

        public bool AreDefaultScriptDialogsEnabled
        {
            get
            {
                return webView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled;
            }
            set
            {
                webView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = value;
            }
        }

        public bool IsStatusBarEnabled
        {
            get
            {
                return webView.CoreWebView2.Settings.IsStatusBarEnabled;
            }
            set
            {
                webView.CoreWebView2.Settings.IsStatusBarEnabled = value;
            }
        }

        public bool AreDevToolsEnabled
        {
            get
            {
                return webView.CoreWebView2.Settings.AreDevToolsEnabled;
            }
            set
            {
                webView.CoreWebView2.Settings.AreDevToolsEnabled = value;
            }
        }

        public bool AreDefaultContextMenusEnabled
        {
            get
            {
                return webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled;
            }
            set
            {
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = value;
            }
        }

        public bool AreHostObjectsAllowed
        {
            get
            {
                return webView.CoreWebView2.Settings.AreHostObjectsAllowed;
            }
            set
            {
                webView.CoreWebView2.Settings.AreHostObjectsAllowed = value;
            }
        }

        public bool IsZoomControlEnabled
        {
            get
            {
                return webView.CoreWebView2.Settings.IsZoomControlEnabled;
            }
            set
            {
                webView.CoreWebView2.Settings.IsZoomControlEnabled = value;
            }
        }

        public bool IsBuiltInErrorPageEnabled
        {
            get
            {
                return webView.CoreWebView2.Settings.IsBuiltInErrorPageEnabled;
            }
            set
            {
                webView.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = value;
            }
        }

        public bool IsPinchZoomEnabled
        {
            get
            {
                return webView.CoreWebView2.Settings.IsPinchZoomEnabled;
            }
            set
            {
                webView.CoreWebView2.Settings.IsPinchZoomEnabled = value;
            }
        }

        public bool IsPasswordAutosaveEnabled
        {
            get
            {
                return webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled;
            }
            set
            {
                webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = value;
            }
        }

        public bool IsGeneralAutofillEnabled
        {
            get
            {
                return webView.CoreWebView2.Settings.IsGeneralAutofillEnabled;
            }
            set
            {
                webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = value;
            }
        }

        public bool AreBrowserAcceleratorKeysEnabled
        {
            get
            {
                return webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled;
            }
            set
            {
                webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = value;
            }
        }

        /// <summary>
        /// resourceContext is a CoreWebView2WebResourceContext value given as an int.
        /// WebResourceRequested is raised only for requests that match a filter added here.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, int resourceContext)
        {
            if (bIsReady)
            {
                webView.CoreWebView2.AddWebResourceRequestedFilter(uri, (CoreWebView2WebResourceContext)resourceContext);
            }
        }
        /// <summary>
        /// Exposes rawObject to page script under name. Whether script can reach it depends on
        /// AreHostObjectsAllowed.
        /// </summary>
        public void AddHostObjectToScript(string name, object rawObject)
        {
            if (bIsReady)
            {
                webView.CoreWebView2.AddHostObjectToScript(name, rawObject);
            }
        }

        /// <summary>
        /// Maps hostName to a local folder so pages can load that folder's files through the host
        /// name. Errors are logged and swallowed.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            if (bIsReady)
            {
                try
                {
                    webView.CoreWebView2.SetVirtualHostNameToFolderMapping(hostName, folderPath, accessKind);
                }
                catch (Exception ex)
                {
                    PInvoker.DebugInfo($"SetVirtualHostNameToFolderMapping({hostName},{folderPath},{accessKind}) exception: {ex}");
                }
            }
        }

        public void ClearVirtualHostNameToFolderMapping(string hostName)
        {
            if (bIsReady)
            {
                try
                {
                    webView.CoreWebView2.ClearVirtualHostNameToFolderMapping(hostName);
                }
                catch (Exception ex)
                {
                    PInvoker.DebugInfo($"ClearVirtualHostNameToFolderMapping({hostName}) exception: {ex}");
                }
            }
        }

        public void SetDefaultBackgroundColor(Color color)
        {
            webView.DefaultBackgroundColor = color;
        }

        /// <summary>
        /// Only a hidden control is suspended. The TrySuspendAsync result is not checked, and
        /// because the method is async void, the call returns before suspension finishes.
        /// </summary>
        public async void Suspend()
        {
            if (!Visible)
            {
                await webView.CoreWebView2.TrySuspendAsync();
            }
        }

        public void Resume()
        {
            webView.CoreWebView2.Resume();
        }

        public bool IsSuspended
        {
            get
            {
                return webView.CoreWebView2.IsSuspended;
            }
        }

        /// <summary>
        /// Each setter turns a raw function address, given as an int, into a stdcall delegate of
        /// the matching type and stores it, replacing any earlier callback. An address of 0 makes
        /// GetDelegateForFunctionPointer throw rather than clear the callback.
        /// </summary>
        public void SetCoreWebView2InitializationCompletedCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dClaCoreWebView2InitializationCompleted = (ClaCoreWebView2InitializationCompleted)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaCoreWebView2InitializationCompleted));
        }
        public void SetNavigationStartingCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dNavigationStarting = (ClaNavigationStarting)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaNavigationStarting));
        }
        public void SetNavigationCompletedCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dNavigationCompleted = (ClaNavigationCompleted)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaNavigationCompleted));
        }
        public void SetWebMessageStringReceivedCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dWebMessageStringReceived = (ClaWebMessageStringReceived)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaWebMessageStringReceived));
        }
        public void SetWebMessageJsonReceivedCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dWebMessageJsonReceived = (ClaWebMessageJsonReceived)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaWebMessageJsonReceived));
        }
        public void SetDocumentTitleChangedCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dDocumentTitleChanged = (ClaDocumentTitleChanged)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaDocumentTitleChanged));
        }
        public void SetHistoryChangedCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dHistoryChanged = (ClaHistoryChanged)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaHistoryChanged));
        }
        /// <summary>
        /// The delegate stored here receives the results of ExecuteScriptAsyncWithResult.
        /// </summary>
        public void SetScriptResultCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dScriptResult = (ClaScriptResult)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaScriptResult));
        }
        public void SetKeyDownCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dKeyDown = (ClaKeyDown)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaKeyDown));
        }
        public void SetKeyUpCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dKeyUp = (ClaKeyUp)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaKeyUp));
        }
        public void SetDevToolsProtocolMethodResultCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dDevToolsProtocolMethodResult = (ClaDevToolsProtocolMethodResult)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaDevToolsProtocolMethodResult));
        }
        public void SetScriptDialogOpeningCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dScriptDialogOpening = (ClaScriptDialogOpening)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaScriptDialogOpening));
        }
        public void SetFrameNavigationStartingCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dFrameNavigationStarting = (ClaFrameNavigationStarting)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaFrameNavigationStarting));
        }
        public void SetFrameNavigationCompletedCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dFrameNavigationCompleted = (ClaFrameNavigationCompleted)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaFrameNavigationCompleted));
        }
        public void SetProcessFailedCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dProcessFailed = (ClaProcessFailed)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaProcessFailed));
        }
        public void SetSourceChangedCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dSourceChanged = (ClaSourceChanged)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaSourceChanged));
        }
        public void SetContentLoadingCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dContentLoading = (ClaContentLoading)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaContentLoading));
        }
        public void SetNewWindowRequestedCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dNewWindowRequested = (ClaNewWindowRequested)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaNewWindowRequested));
        }
        public void SetContainsFullScreenElementChangedCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dContainsFullScreenElementChanged = (ClaContainsFullScreenElementChanged)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaContainsFullScreenElementChanged));
        }
        /// <summary>
        /// This callback only ever sees requests that match a filter added through
        /// AddWebResourceRequestedFilter.
        /// </summary>
        public void SetWebResourceRequestedCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dWebResourceRequested = (ClaWebResourceRequested)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaWebResourceRequested));
        }
        public void SetWindowCloseRequestedCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dWindowCloseRequested = (ClaWindowCloseRequested)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaWindowCloseRequested));
        }
        public void SetPermissionRequestedCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dPermissionRequested = (ClaPermissionRequested)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaPermissionRequested));
        }
        public void SetDOMContentLoadedCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dDOMContentLoaded = (ClaDOMContentLoaded)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaDOMContentLoaded));
        }
        public void SetWebResourceResponseReceivedCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dWebResourceResponseReceived = (ClaWebResourceResponseReceived)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaWebResourceResponseReceived));
        }
        public void SetDownloadStartingCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dDownloadStarting = (ClaDownloadStarting)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaDownloadStarting));
        }
        /// <summary>
        /// Progress and state callbacks are looked up each time a download event fires, so setting
        /// them late still applies to downloads already running.
        /// </summary>
        public void SetDownloadBytesReceivedChangedCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dDownloadBytesReceivedChanged = (ClaDownloadBytesReceivedChanged)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaDownloadBytesReceivedChanged));
        }
        public void SetDownloadStateChangedCallback(int funcAddr)
        {
            IntPtr ptr = new IntPtr(funcAddr);
            dDownloadStateChanged = (ClaDownloadStateChanged)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ClaDownloadStateChanged));
        }
    }
}
