/*
 * Runs each test on one background STA thread that pumps Windows Forms messages, and records every
 * library callback as a text line in Log. The static constructor starts that thread, and Run
 * queues a test onto it and blocks the calling thread until the test ends. Browser builds on Run:
 * it resets the shared answer fields, opens instance 1 through Open and tears the window down
 * afterwards. The callbacks copy the static answer fields into their ref parameters, so a test
 * sets those fields before it triggers the event. Server gives tests a loopback HTTP endpoint
 * whose requests they can inspect afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using claedge;
using claedge.Export;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Does the host's part: one UI thread that pumps messages, a window with a region, and callbacks
/// handed over as int addresses. Callbacks are static methods: under 64-bit Mono only their
/// addresses fit into an int. Each writes a line to Log; the ref values they return are fields.
/// </summary>
public static class Host
{
	/// <summary>
	/// Queue of actions waiting for the UI thread; Run adds to it and the thread started in the
	/// static constructor takes from it in order.
	/// </summary>
	private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
	/// <summary>
	/// Holds every delegate passed to Fn for the life of the process, because a function pointer
	/// from Marshal.GetFunctionPointerForDelegate does not keep its delegate from being garbage
	/// collected.
	/// </summary>
	private static readonly List<Delegate> kept = new List<Delegate>();
	public static readonly List<string> Log = new List<string>();
	public static Form Window;
	public static Panel RegionPanel;
	/// <summary>
	/// Answer values that the callbacks copy into their ref parameters; Browser resets them to
	/// false before each browser test.
	/// </summary>
	public static bool Cancel, Accept, Handled, Suppress;
	public static string Script, UserAgent, ResultText, DownloadPath;
	/// <summary>
	/// Copied into the state parameter by PermissionRequested; Browser resets it to 0.
	/// </summary>
	public static int State;
	// WebResourceRequested: the uri, method, body and header block that replace the request's (null keeps
	// them), and the answer when its status is not 0.
	public static string[] Rewrite;
	public static (int Status, string Body, string Headers) Answer;

	/// <summary>
	/// Runs once, before Host is first used. GetConsumingEnumerable blocks while the queue is empty
	/// and never ends, because CompleteAdding is never called, so the thread lives for the whole
	/// run; IsBackground lets the process exit anyway. The Windows Forms synchronization context
	/// makes continuations posted from this thread come back to it.
	/// </summary>
	static Host()
	{
		var thread = new Thread(() =>
		{
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			foreach (Action action in work.GetConsumingEnumerable())
			{
				action();
			}
		}) { IsBackground = true };
		// Windows Forms controls need a single-threaded apartment, and the apartment state must be
		// set before Start.
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
	}

	/// <summary>Runs the test on the UI thread.</summary>
	public static void Run(Action test)
	{
		// The exception is captured on the UI thread and rethrown on the caller's thread with its
		// original stack trace, so xUnit reports the real failure. Run must not be called from
		// inside another Run, because done.Wait would block the only thread that could run the
		// queued action.
		ExceptionDispatchInfo error = null;
		var done = new ManualResetEventSlim();
		work.Add(() =>
		{
			try { test(); }
			catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
			finally { done.Set(); }
		});
		done.Wait();
		error?.Throw();
	}

	/// <summary>Runs the test with browser 1 ready in a shown window, and closes it afterwards.</summary>
	public static void Browser(Action test, string additionalBrowserArguments = null)
	{
		Run(() =>
		{
			// Clearing the shared state here keeps answers and log lines from an earlier test out
			// of this one.
			Log.Clear();
			Cancel = Accept = Handled = Suppress = false;
			Script = UserAgent = ResultText = DownloadPath = null;
			State = 0;
			// Four nulls make WebResourceRequested keep the uri, method, body and headers of every
			// request.
			Rewrite = new string[4];
			Answer = (0, null, null);
			Open(1, additionalBrowserArguments, null);
			// Cleared a second time so the "init 1" line from Open is gone and the test sees only
			// its own lines.
			Log.Clear();
			try { test(); }
			finally
			{
				// Done in finally so that instance 1 is killed and its window freed even when the
				// test fails, leaving a clean state for the next test.
				ClaEdgeExp.KillEdge(1);
				Window.Dispose();
			}
		});
	}

	/// <summary>
	/// Creates a shown form whose panel fills it and becomes the region, then starts instance
	/// claInst with the Initialized callback. It returns only after that callback has logged "init
	/// " plus the instance number.
	/// </summary>
	public static void Open(int claInst, string additionalBrowserArguments, string userDataFolder)
	{
		Window = new Form();
		RegionPanel = new Panel { Dock = DockStyle.Fill };
		Window.Controls.Add(RegionPanel);
		Window.Show();
		ClaEdgeExp.InitEdgeWithOptions(claInst, (int)Window.Handle, (int)RegionPanel.Handle, Fn(new ClaEdge.ClaCoreWebView2InitializationCompleted(Initialized)), null, userDataFolder, null, additionalBrowserArguments);
		Until(() => Log.Contains("init " + claInst));
	}

	/// <summary>Pumps messages until done, failing after ten seconds.</summary>
	public static void Until(Func<bool> done)
	{
		// Checks done before each pass; when it is still false after 10000 ms the assertion fails
		// and reports the whole log joined by " | ". Because the test itself occupies the UI
		// thread, DoEvents is what lets queued messages and callbacks run while it waits.
		var clock = Stopwatch.StartNew();
		while (!done())
		{
			Assert.True(clock.ElapsedMilliseconds < 10000, "timed out; log: " + string.Join(" | ", Log));
			Application.DoEvents();
			Thread.Sleep(5);
		}
	}

	/// <summary>Pumps until a line starting with prefix is logged, and returns it.</summary>
	public static string Wait(string prefix)
	{
		// Until returns as soon as one matching line exists; Last then picks the newest, so with
		// lines "completed False 14" and "completed True 0" present, Wait("completed") returns the
		// second.
		Until(() => Log.Any(line => line.StartsWith(prefix)));
		return Log.Last(line => line.StartsWith(prefix));
	}

	/// <summary>
	/// Pumps messages for a fixed time with no exit condition; tests use it to let something
	/// settle, or to show that an event does not arrive.
	/// </summary>
	public static void Pump(int milliseconds)
	{
		var clock = Stopwatch.StartNew();
		while (clock.ElapsedMilliseconds < milliseconds)
		{
			Application.DoEvents();
			Thread.Sleep(5);
		}
	}

	/// <summary>
	/// Keeps the delegate alive through kept, then hands over its function pointer as an int, the
	/// form the library's Set...Callback methods take.
	/// </summary>
	public static int Fn(Delegate callback)
	{
		kept.Add(callback);
		return (int)Marshal.GetFunctionPointerForDelegate(callback);
	}

	/// <summary>
	/// Assumes the library's ClaEdge control is the first child of the region panel and the WebView
	/// its first child.
	/// </summary>
	public static ClaEdge Edge => (ClaEdge)RegionPanel.Controls[0];
	public static Control WebView => Edge.Controls[0];

	public static void Initialized(int claInst) => Log.Add("init " + claInst);

	public static void NavigationStarting(int claInst, string uri, bool isUserInitiated, bool isRedirected, string requestHeaders, ref bool cancel, ref string jscode, ref string userAgent)
	{
		Log.Add($"starting {uri} {isUserInitiated} {isRedirected}");
		cancel = Cancel;
		jscode = Script;
		// A null UserAgent leaves the agent the library proposed unchanged.
		userAgent = UserAgent ?? userAgent;
	}

	public static void NavigationCompleted(int claInst, bool isSuccess, int webErrorStatus) => Log.Add($"completed {isSuccess} {webErrorStatus}");
	public static void SourceChanged(int claInst, bool isNewDocument) => Log.Add("source " + isNewDocument);
	public static void ContentLoading(int claInst, bool isErrorPage) => Log.Add("content " + isErrorPage);
	public static void HistoryChanged(int claInst) => Log.Add("history");
	public static void DocumentTitleChanged(int claInst) => Log.Add("title " + ClaEdgeExp.DocumentTitle(claInst));
	public static void DOMContentLoaded(int claInst) => Log.Add("dom");

	/// <summary>
	/// The exact formats of these log lines are what JobTests compares against, so changing one
	/// means changing the matching assertions.
	/// </summary>
	public static void ScriptResult(int claInst, string guid, string result) => Log.Add($"result {guid} {result}");
	public static void WebMessageString(int claInst, string src, string msg) => Log.Add($"string {src} {msg}");
	public static void WebMessageJson(int claInst, string src, string msg) => Log.Add($"json {src} {msg}");
	public static void DevToolsResult(int claInst, string methodName, string parameters, string result) => Log.Add($"devtools {methodName} {parameters} {result}");
	public static void WindowCloseRequested(int claInst) => Log.Add("close");
	public static void FullScreenChanged(int claInst) => Log.Add("fullscreen " + ClaEdgeExp.ContainsFullScreenElement(claInst));
	public static void ProcessFailed(int claInst, int kind, int reason, int exitCode, string processDescription, string frames) => Log.Add($"failed {kind} {reason} {exitCode} {frames}");

	public static void ScriptDialogOpening(int claInst, string uri, int kind, string message, string defaultText, ref string resultText, ref bool doAccept)
	{
		Log.Add($"dialog {uri} {kind} {message} {defaultText}");
		resultText = ResultText;
		doAccept = Accept;
	}

	public static void NewWindowRequested(int claInst, string uri, ref bool handled, bool isUserInitiated)
	{
		Log.Add($"window {uri} {isUserInitiated}");
		handled = Handled;
	}

	public static void PermissionRequested(int claInst, string uri, int kind, bool isUserInitiated, ref int state)
	{
		Log.Add($"permission {uri} {kind} {isUserInitiated}");
		state = State;
	}

	public static void FrameNavigationStarting(int claInst, string uri, bool isUserInitiated, bool isRedirected, ref bool cancel, ref string jscode)
	{
		Log.Add("frame " + uri);
		// Cancels only frames whose uri ends in "#cancel"; the Cancel field plays no part for
		// frames.
		cancel = uri.EndsWith("#cancel");
		jscode = Script;
	}

	public static void FrameNavigationCompleted(int claInst, bool isSuccess, int webErrorStatus) => Log.Add($"frame completed {isSuccess} {webErrorStatus}");

	/// <summary>
	/// Logs the request as it arrived, before any rewrite is applied. Each null slot of Rewrite
	/// keeps the original value. Answer is copied on every call, so a status of 0 is passed through
	/// as well, and reasonPhrase is never changed.
	/// </summary>
	public static void WebResourceRequested(int claInst, ref string uri, ref string method, ref string requestBody, ref string requestHeaders, ref string responseBody, ref int statusCode, ref string reasonPhrase, ref string responseHeaders)
	{
		Log.Add($"requested {uri} {method}");
		uri = Rewrite[0] ?? uri;
		method = Rewrite[1] ?? method;
		requestBody = Rewrite[2] ?? requestBody;
		requestHeaders = Rewrite[3] ?? requestHeaders;
		(statusCode, responseBody, responseHeaders) = Answer;
	}

	public static void WebResourceResponseReceived(int claInst, string uri, string method, string requestBody, string requestHeaders, string responseBody, int statusCode, string reasonPhrase, string responseHeaders)
	{
		// Logs True or False for whether the response headers mention text/html, then the body as
		// received.
		Log.Add($"response {uri} {method} {statusCode} {responseHeaders.Contains("text/html")} {responseBody}");
	}

	public static void DownloadStarting(int claInst, int downloadID, ref bool cancel, ref string resultFilePath, ref bool handled)
	{
		Log.Add($"download {downloadID} {resultFilePath}");
		cancel = Cancel;
		resultFilePath = DownloadPath ?? resultFilePath;
		handled = Handled;
	}

	public static void DownloadBytesReceived(int claInst, int downloadID, int bytesReceived, int totalBytesToReceive) => Log.Add($"bytes {downloadID} {bytesReceived} {totalBytesToReceive}");
	public static void DownloadStateChanged(int claInst, int downloadID, int state, int interruptReason) => Log.Add($"state {downloadID} {state} {interruptReason}");

	public static void KeyDown(int claInst, bool ctrl, bool alt, bool shift, uint modifiers, uint keyCode, int keyValue, uint keyData, ref bool suppressKeyPress, ref bool handled)
	{
		// Casting keyData to Keys formats key and modifier flags together, so Shift+A logs "down
		// A, Shift True".
		Log.Add($"down {(Keys)keyData} {shift}");
		suppressKeyPress = Suppress;
		handled = Handled;
	}

	/// <summary>
	/// Logs keyCode alone, without modifiers, so the same key logs "up A".
	/// </summary>
	public static void KeyUp(int claInst, bool ctrl, bool alt, bool shift, uint modifiers, uint keyCode, int keyValue, uint keyData, ref bool suppressKeyPress, ref bool handled) => Log.Add($"up {(Keys)keyCode}");
}

/// <summary>An HTTP server on 127.0.0.1 that answers every request with answer and keeps what it saw.</summary>
public sealed class Server : IDisposable
{
	private readonly HttpListener listener = new HttpListener();
	/// <summary>
	/// A concurrent queue because the listener thread adds to it while the test thread reads it.
	/// </summary>
	public readonly ConcurrentQueue<(HttpListenerRequest Request, string Body)> Seen = new ConcurrentQueue<(HttpListenerRequest, string)>();
	public string Url { get; }

	public Server(Func<HttpListenerContext, byte[]> answer)
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
		probe.Stop();
		listener.Prefixes.Add(Url);
		listener.Start();
		// Serves one request at a time. GetContext throws once Dispose closes the listener, which
		// ends the loop. The request body is read to the end before answer runs, so answer sees
		// the headers but must not read the input stream again.
		new Thread(() =>
		{
			while (true)
			{
				HttpListenerContext context;
				try { context = listener.GetContext(); }
				catch (Exception) { return; }
				Seen.Enqueue((context.Request, new StreamReader(context.Request.InputStream).ReadToEnd()));
				byte[] body = answer(context);
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}) { IsBackground = true }.Start();
	}

	/// <summary>
	/// Answers every path and method with the same UTF-8 page, labelled text/html.
	/// </summary>
	public static Server Html(string html)
	{
		return new Server(context =>
		{
			context.Response.ContentType = "text/html";
			return Encoding.UTF8.GetBytes(html);
		});
	}

	/// <summary>
	/// Closing the listener also stops the serving thread, since its pending GetContext then
	/// throws.
	/// </summary>
	public void Dispose() => listener.Close();
}
