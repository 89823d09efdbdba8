/*
 * xUnit facts that drive the library the way a host does, through ClaEdgeExp and instance numbers,
 * and never call its controls directly except to check their state. Most tests run inside
 * Host.Browser: they register static callbacks from Host through Fn, set Host's answer fields to
 * choose what those callbacks reply, and trigger an action. They then pump messages until the
 * expected lines appear in Host.Log and compare those lines exactly. Pages come from temporary
 * files made by Page or from a loopback Server. RuntimeCheck, DownloadAndInstallRuntime and
 * ColourHelpers need no browser window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using claedge;
using claedge.Export;
using claedge.Utilities;
using Xunit;
using static Host;

/// <summary>One test a job of the library, through ClaEdgeExp as a host calls it.</summary>
public class JobTests
{
	/// <summary>
	/// Creates a new folder under the temp path, named by a GUID in the "N" format (32 hex digits,
	/// no dashes), so tests never share files; the folders are not deleted here.
	/// </summary>
	private static string TempFolder()
	{
		string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		return folder;
	}

	private static string Page(string html)
	{
		string file = Path.Combine(TempFolder(), "page.html");
		File.WriteAllText(file, html);
		return new Uri(file).AbsoluteUri;
	}

	[Fact]
	public void RuntimeCheck()
	{
		// The test expects a reason code for each case. A null folder gives installed with reason
		// 0. A folder holding a file named msedgewebview2.exe, but copied from this test assembly,
		// gives false with 1. An empty folder gives false with 2.
		Assert.True(ClaEdgeExp.IsWebView2RuntimeInstalled(null, out int errReason));
		Assert.Equal(0, errReason);
		string old = TempFolder();
		File.Copy(typeof(JobTests).Assembly.Location, Path.Combine(old, "msedgewebview2.exe"));
		Assert.False(ClaEdgeExp.IsWebView2RuntimeInstalled(old, out errReason));
		Assert.Equal(1, errReason);
		Assert.False(ClaEdgeExp.IsWebView2RuntimeInstalled(TempFolder(), out errReason));
		Assert.Equal(2, errReason);
	}

	[Fact]
	public void DownloadAndInstallRuntime()
	{
		// A stale file with the installer's name is put in the user's Downloads folder first, so
		// the final byte comparison proves the download replaced it. The server returns the
		// installer bytes for any request. Port 1 on loopback has no listener, so the second call
		// must report false.
		string installer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "webview2runtime.exe");
		string downloaded = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "webview2runtime.exe");
		Directory.CreateDirectory(Path.GetDirectoryName(downloaded));
		File.WriteAllText(downloaded, "an old installer");
		using (var server = new Server(context => File.ReadAllBytes(installer)))
		{
			Assert.True(ClaEdgeExp.DownloadAndInstallRuntime(server.Url));
		}
		Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(downloaded));
		Assert.False(ClaEdgeExp.DownloadAndInstallRuntime("http://127.0.0.1:1/webview2runtime.exe"));
	}

	[Fact]
	public void CreateInRegion()
	{
		Browser(() =>
		{
			// The library is expected to parent its control to the region panel and dock it to
			// fill, matching the panel's client size.
			Assert.Same(RegionPanel, Edge.Parent);
			Assert.Equal(DockStyle.Fill, Edge.Dock);
			Assert.Equal(RegionPanel.ClientSize, Edge.Size);
		});
		// Instance 2 is opened with plain Run rather than Browser, so this block must kill the
		// instance and dispose the window itself; the check shows that the given user data folder
		// gets created.
		Run(() =>
		{
			string userData = Path.Combine(TempFolder(), "user");
			Open(2, "--disable-gpu", userData);
			Assert.True(Directory.Exists(userData));
			ClaEdgeExp.KillEdge(2);
			Window.Dispose();
		});
	}

	[Fact]
	public void KillEdge()
	{
		Browser(() =>
		{
			// After KillEdge the getters are expected to fall back to defaults: an empty source,
			// zoom 1.0 and a null script result. The final Navigate only has to return without
			// throwing.
			ClaEdgeExp.SetZoomFactor(1, 2.0);
			ClaEdgeExp.KillEdge(1);
			Assert.Equal(string.Empty, ClaEdgeExp.GetSource(1));
			Assert.Equal(1.0, ClaEdgeExp.GetZoomFactor(1));
			Assert.Null(ClaEdgeExp.ExecuteScript(1, "1", false));
			ClaEdgeExp.Navigate(1, "about:blank");
		});
	}

	[Fact]
	public void Navigate()
	{
		Browser(() =>
		{
			ClaEdgeExp.SetNavigationStartingCallback(1, Fn(new ClaEdge.ClaNavigationStarting(NavigationStarting)));
			ClaEdgeExp.SetNavigationCompletedCallback(1, Fn(new ClaEdge.ClaNavigationCompleted(NavigationCompleted)));
			ClaEdgeExp.SetSource(1, "");
			ClaEdgeExp.SetSource(1, "127.0.0.1:1/page");
			Assert.Equal("completed False 12", Wait("completed"));
			Assert.Equal("starting https://127.0.0.1:1/page False False", Log[0]);
			Assert.Equal("https://127.0.0.1:1/page", ClaEdgeExp.GetSource(1));
			string page = Page("<title>A file</title>");
			ClaEdgeExp.Navigate(1, page);
			// Navigation is asynchronous, so the source is polled until it equals the file URI.
			Until(() => ClaEdgeExp.GetSource(1) == page);
			Assert.Equal("A file", ClaEdgeExp.DocumentTitle(1));
			ClaEdgeExp.NavigateToString(1, "<html><title>A string</title></html>");
			Until(() => ClaEdgeExp.DocumentTitle(1) == "A string");
			// A page loaded from a string is expected to report about:blank as its source.
			Assert.Equal("about:blank", ClaEdgeExp.GetSource(1));
			using (Server server = Server.Html("<title>Posted</title>"))
			{
				// The header block separates headers with CRLF. The server records what arrived,
				// so the test can check the method, path, form body and custom header.
				ClaEdgeExp.NavigateWithWebResourceRequest(1, server.Url + "form", "POST", "a=1&b=2", "X-Test: sent\r\nContent-Type: application/x-www-form-urlencoded");
				Until(() => ClaEdgeExp.DocumentTitle(1) == "Posted");
				var (request, body) = server.Seen.Last();
				Assert.Equal("POST /form a=1&b=2 sent", $"{request.HttpMethod} {request.RawUrl} {body} {request.Headers["X-Test"]}");
			}
		});
	}

	[Fact]
	public void History()
	{
		Browser(() =>
		{
			ClaEdgeExp.SetNavigationCompletedCallback(1, Fn(new ClaEdge.ClaNavigationCompleted(NavigationCompleted)));
			ClaEdgeExp.NavigateToString(1, "<title>A</title>");
			// Only the completion callback is registered, so Log.Count counts finished
			// navigations. Page A makes 1, page B 2, GoBack 3, GoForward 4 and Reload 5.
			// Navigating to C and stopping at once makes the sixth line "completed False 14", and
			// the title stays "B".
			Wait("completed");
			Assert.False(ClaEdgeExp.CanGoBack(1));
			ClaEdgeExp.Navigate(1, Page("<title>B</title>"));
			Until(() => Log.Count == 2);
			ClaEdgeExp.GoBack(1);
			Until(() => Log.Count == 3);
			Assert.Equal("A", ClaEdgeExp.DocumentTitle(1));
			Assert.True(ClaEdgeExp.CanGoForward(1));
			ClaEdgeExp.GoForward(1);
			Until(() => Log.Count == 4);
			Assert.Equal("B", ClaEdgeExp.DocumentTitle(1));
			Assert.True(ClaEdgeExp.CanGoBack(1));
			Assert.False(ClaEdgeExp.CanGoForward(1));
			ClaEdgeExp.Reload(1);
			Until(() => Log.Count == 5);
			Assert.Equal("B", ClaEdgeExp.DocumentTitle(1));
			ClaEdgeExp.Navigate(1, Page("<title>C</title>"));
			ClaEdgeExp.Stop(1);
			Until(() => Log.Count == 6);
			Assert.Equal("completed False 14", Log[5]);
			Assert.Equal("B", ClaEdgeExp.DocumentTitle(1));
		});
	}

	[Fact]
	public void NavigationEvents()
	{
		using (Server server = Server.Html("<html><head><title>Served</title></head></html>"))
		{
			Browser(() =>
			{
				ClaEdgeExp.SetNavigationStartingCallback(1, Fn(new ClaEdge.ClaNavigationStarting(NavigationStarting)));
				ClaEdgeExp.SetNavigationCompletedCallback(1, Fn(new ClaEdge.ClaNavigationCompleted(NavigationCompleted)));
				ClaEdgeExp.SetSourceChangedCallback(1, Fn(new ClaEdge.ClaSourceChanged(SourceChanged)));
				ClaEdgeExp.SetContentLoadingCallback(1, Fn(new ClaEdge.ClaContentLoading(ContentLoading)));
				ClaEdgeExp.SetHistoryChangedCallback(1, Fn(new ClaEdge.ClaHistoryChanged(HistoryChanged)));
				ClaEdgeExp.SetDocumentTitleChangedCallback(1, Fn(new ClaEdge.ClaDocumentTitleChanged(DocumentTitleChanged)));
				ClaEdgeExp.SetDOMContentLoadedCallback(1, Fn(new ClaEdge.ClaDOMContentLoaded(DOMContentLoaded)));
				// NavigationStarting returns this agent, and the server's record of the request
				// proves that it was sent as the User-Agent header.
				UserAgent = "Host agent";
				ClaEdgeExp.Navigate(1, server.Url);
				Wait("completed");
				// The exact order expected for one successful load: starting, source, content,
				// history, title, DOM loaded, completed.
				Assert.Equal(new[] { $"starting {server.Url} False False", "source True", "content False", "history", "title Served", "dom", "completed True 0" }, Log);
				Assert.Equal("Host agent", server.Seen.Last().Request.UserAgent);
				Log.Clear();
				// NavigationStarting now returns cancel, so only the starting and a failed
				// completion are logged, and the source stays on the server page.
				Cancel = true;
				ClaEdgeExp.Navigate(1, "about:blank");
				Wait("completed");
				Assert.Equal(new[] { "starting about:blank False False", "completed False 14" }, Log);
				Assert.Equal(server.Url, ClaEdgeExp.GetSource(1));
			});
		}
	}

	[Fact]
	public void FrameNavigationEvents()
	{
		Browser(() =>
		{
			ClaEdgeExp.SetFrameNavigationStartingCallback(1, Fn(new ClaEdge.ClaFrameNavigationStarting(FrameNavigationStarting)));
			ClaEdgeExp.SeFrameNavigationCompletedCallback(1, Fn(new ClaEdge.ClaFrameNavigationCompleted(FrameNavigationCompleted)));
			// FrameNavigationStarting returns this script as jscode for each frame. The second
			// iframe's address ends in "#cancel", so its navigation is cancelled and completes
			// with "False 14". Only frame callbacks are registered, so the log holds exactly the
			// four frame lines.
			Script = "document.title = 'by frame jscode'";
			ClaEdgeExp.NavigateToString(1, "<iframe src='about:blank'></iframe><iframe src='about:blank#cancel'></iframe>");
			Until(() => ClaEdgeExp.DocumentTitle(1) == "by frame jscode");
			Assert.Equal(new[] { "frame about:blank", "frame completed True 0", "frame about:blank#cancel", "frame completed False 14" }, Log);
		});
	}

	[Fact]
	public void VisibilityFocusBackground()
	{
		Browser(() =>
		{
			ClaEdgeExp.SetFocus(1);
			// Gives the focus messages time to be processed before the check.
			Pump(50);
			Assert.True(WebView.Focused);
			ClaEdgeExp.SetVisible(1, false);
			Assert.False(Edge.Visible);
			ClaEdgeExp.SetVisible(1, true);
			Assert.True(WebView.Visible);
			// The value exceeds int.MaxValue, so unchecked is needed to pass it as an int. Reading
			// it as 0xAABBGGRR gives alpha FF, blue 80, green 40 and red C0, which is the expected
			// colour.
			ClaEdgeExp.SetDefaultBackgroundColor(1, unchecked((int)0xFF8040C0));
			Assert.Equal(Color.FromArgb(255, 0xC0, 0x40, 0x80), WebView.BackColor);
		});
	}

	[Fact]
	public void Zoom()
	{
		// Builds the window by hand, and never shows it, so the library can be used before
		// initialization finishes. Log is cleared because Browser is not used here.
		Run(() =>
		{
			Log.Clear();
			Window = new Form();
			RegionPanel = new Panel();
			Window.Controls.Add(RegionPanel);
			ClaEdgeExp.InitEdgeWithOptions(1, (int)Window.Handle, (int)RegionPanel.Handle, Fn(new ClaEdge.ClaCoreWebView2InitializationCompleted(Initialized)), null, null, null, null);
			// Before the init callback, setting zoom is expected to have no effect, so the getter
			// still gives 1.0 and scripts give null; after "init 1" the value 1.5 must stick.
			ClaEdgeExp.SetZoomFactor(1, 2.0);
			Assert.Equal(1.0, ClaEdgeExp.GetZoomFactor(1));
			Assert.Null(ClaEdgeExp.ExecuteScript(1, "1", false));
			Until(() => Log.Contains("init 1"));
			ClaEdgeExp.SetZoomFactor(1, 1.5);
			Assert.Equal(1.5, ClaEdgeExp.GetZoomFactor(1));
			ClaEdgeExp.KillEdge(1);
			Window.Dispose();
		});
	}

	[Fact]
	public void Scripts()
	{
		Browser(() =>
		{
			// With the last argument false the result stays JSON, so the string a"b comes back
			// quoted and escaped. With true it comes back as the plain text.
			Assert.Equal("3", ClaEdgeExp.ExecuteScript(1, "1 + 2", false));
			Assert.Equal("\"a\\\"b\"", ClaEdgeExp.ExecuteScript(1, "'a\"b'", false));
			Assert.Equal("a\"b", ClaEdgeExp.ExecuteScript(1, "'a\"b'", true));
			ClaEdgeExp.SetScriptResultCallback(1, Fn(new ClaEdge.ClaScriptResult(ScriptResult)));
			// "count" is the id that the result callback echoes back beside the value 3.
			ClaEdgeExp.ExecuteScriptAsyncWithResult(1, "count", "'abc'.length", false);
			Assert.Equal("result count 3", Wait("result"));
			ClaEdgeExp.ExecuteScriptAsync(1, "document.title = 'by script'");
			Until(() => ClaEdgeExp.DocumentTitle(1) == "by script");
			// The script runs on each new document, so the variable only exists after the next
			// navigation. Script makes NavigationStarting return jscode that sets the title, which
			// is how the test knows the new page is ready.
			ClaEdgeExp.AddScriptToExecuteOnDocumentCreatedAsync(1, "var created = 42;");
			ClaEdgeExp.SetNavigationStartingCallback(1, Fn(new ClaEdge.ClaNavigationStarting(NavigationStarting)));
			Script = "document.title = 'by jscode'";
			ClaEdgeExp.NavigateToString(1, "<title>next</title>");
			Until(() => ClaEdgeExp.DocumentTitle(1) == "by jscode");
			Assert.Equal("42", ClaEdgeExp.ExecuteScript(1, "created", false));
		});
	}

	[Fact]
	public void WebMessages()
	{
		Browser(() =>
		{
			ClaEdgeExp.SetWebMessageStringReceivedCallback(1, Fn(new ClaEdge.ClaWebMessageStringReceived(WebMessageString)));
			ClaEdgeExp.SetWebMessageJsonReceivedCallback(1, Fn(new ClaEdge.ClaWebMessageJsonReceived(WebMessageJson)));
			// The page echoes every received message back to the host, so each posted message
			// should come back through the matching string or JSON callback, with about:blank as
			// its source.
			ClaEdgeExp.ExecuteScript(1, "chrome.webview.addEventListener('message', function (e) { chrome.webview.postMessage(e.data); })", false);
			ClaEdgeExp.PostWebMessageAsString(1, "hello");
			Assert.Equal("string about:blank hello", Wait("string"));
			ClaEdgeExp.PostWebMessageAsJson(1, "{\"a\":[1,\"x\"]}");
			Assert.Equal("json about:blank {\"a\":[1,\"x\"]}", Wait("json"));
		});
	}

	[Fact]
	public void ScriptDialogs()
	{
		Browser(() =>
		{
			// With default dialogs off, ScriptDialogOpening decides the outcome. Accepting a
			// prompt with ResultText returns "typed" as a JSON string, and rejecting a confirm
			// returns false. The test expects kind 2 for the prompt and 1 for the confirm; a
			// confirm has no default text, so its line ends in a space.
			ClaEdgeExp.SetAreDefaultScriptDialogsEnabled(1, false);
			ClaEdgeExp.SetScriptDialogOpeningCallback(1, Fn(new ClaEdge.ClaScriptDialogOpening(ScriptDialogOpening)));
			Accept = true;
			ResultText = "typed";
			Assert.Equal("\"typed\"", ClaEdgeExp.ExecuteScript(1, "prompt('Name?', 'nobody')", false));
			Assert.Equal("dialog about:blank 2 Name? nobody", Log.Last());
			Accept = false;
			Assert.Equal("false", ClaEdgeExp.ExecuteScript(1, "confirm('Sure?')", false));
			Assert.Equal("dialog about:blank 1 Sure? ", Log.Last());
		});
	}

	[Fact]
	public void DevToolsProtocol()
	{
		Browser(() =>
		{
			ClaEdgeExp.SetDevToolsProtocolMethodResultCallback(1, Fn(new ClaEdge.ClaDevToolsProtocolMethodResult(DevToolsResult)));
			ClaEdgeExp.CallDevToolsProtocolMethodAsync(1, "Runtime.evaluate", "{\"expression\":\"6 * 7\"}");
			Assert.Equal("devtools Runtime.evaluate {\"expression\":\"6 * 7\"} {\"result\":{\"type\":\"number\",\"value\":42}}", Wait("devtools"));
			Log.Clear();
			// Empty parameters are expected to be sent, and echoed to the callback, as "{}".
			ClaEdgeExp.CallDevToolsProtocolMethodAsync(1, "Runtime.evaluate", "");
			Assert.Equal("devtools Runtime.evaluate {} {\"result\":{\"type\":\"undefined\"}}", Wait("devtools"));
		});
	}

	[Fact]
	public void Settings()
	{
		// Each name is turned into a Get and Set method of ClaEdgeExp by reflection. If the getter
		// is not found, the name with "d" appended is tried. Each setting is set to false and then
		// true and read back, and instance 99, which was never opened, must read false.
		string[] settings = { "IsScriptEnabled", "IsWebMessageEnabled", "AreDefaultScriptDialogsEnabled", "IsStatusBarEnabled", "AreDevToolsEnabled", "AreDefaultContextMenusEnabled", "AreHostObjectsAllowed", "IsZoomControlEnabled", "IsBuiltInErrorPageEnabled", "IsPinchZoomEnabled", "IsPasswordAutosaveEnabled", "IsGeneralAutofillEnabled", "AreBrowserAcceleratorKeysEnabled" };
		Browser(() =>
		{
			foreach (string setting in settings)
			{
				var get = typeof(ClaEdgeExp).GetMethod("Get" + setting) ?? typeof(ClaEdgeExp).GetMethod("Get" + setting + "d");
				var set = typeof(ClaEdgeExp).GetMethod("Set" + setting);
				foreach (bool value in new[] { false, true })
				{
					set.Invoke(null, new object[] { 1, value });
					Assert.Equal(value, get.Invoke(null, new object[] { 1 }));
				}
				Assert.Equal(false, get.Invoke(null, new object[] { 99 }));
			}
		});
	}

	/// <summary>
	/// Public so it can be exposed to scripts as a host object; HostObjects calls Add through it.
	/// </summary>
	public class Calculator
	{
		public int Add(int a, int b) => a + b;
	}

	[Fact]
	public void WebResources()
	{
		using (Server server = Server.Html("<title>Served</title>"))
		{
			Browser(() =>
			{
				// The filter passes every address under the server to WebResourceRequested. The
				// rewrite changes the address, method, body and header, but the request callback
				// logs the original "asked GET" first. With response content enabled, the response
				// callback sees the rewritten request together with the served body.
				ClaEdgeExp.SetWebResourceRequestedCallback(1, Fn(new ClaEdge.ClaWebResourceRequested(WebResourceRequested)));
				ClaEdgeExp.SetWebResourceResponseReceivedCallback(1, Fn(new ClaEdge.ClaWebResourceResponseReceived(WebResourceResponseReceived)));
				ClaEdgeExp.AddWebResourceRequestedFilter(1, server.Url + "*", 1);
				ClaEdgeExp.SetIsWebResponseContentEnabled(1, true);
				Rewrite = new[] { server.Url + "rewritten", "PUT", "the body", "X-Test: rewritten" };
				ClaEdgeExp.Navigate(1, server.Url + "asked");
				Assert.Equal($"response {server.Url}rewritten PUT 200 True <title>Served</title>", Wait("response"));
				Assert.Equal($"requested {server.Url}asked GET", Log[0]);
				var (request, body) = server.Seen.Last();
				Assert.Equal("PUT /rewritten the body rewritten", $"{request.HttpMethod} {request.RawUrl} {body} {request.Headers["X-Test"]}");
				Log.Clear();
				// Here Answer carries status 200, so the library is expected to answer the request
				// itself. Assert.Single shows the server got no second request. Response content
				// is now disabled, so the logged body is empty, yet the headers are still expected
				// to mention text/html even though Answer gave none.
				Rewrite = new string[4];
				Answer = (200, "<title>Answered</title>", null);
				ClaEdgeExp.SetIsWebResponseContentEnabled(1, false);
				ClaEdgeExp.Navigate(1, server.Url + "answered");
				Assert.Equal($"response {server.Url}answered GET 200 True ", Wait("response"));
				Assert.Equal("Answered", ClaEdgeExp.DocumentTitle(1));
				Assert.Single(server.Seen);
			});
		}
	}

	[Fact]
	public void HostObjects()
	{
		Browser(() =>
		{
			ClaEdgeExp.AddHostObjectToScript(1, "calculator", new Calculator());
			// The sync proxy calls Calculator.Add(2, 3) on the host, and the result comes back as
			// the JSON number 5.
			Assert.Equal("5", ClaEdgeExp.ExecuteScript(1, "chrome.webview.hostObjects.sync.calculator.Add(2, 3)", false));
		});
	}

	[Fact]
	public void VirtualHostMapping()
	{
		Browser(() =>
		{
			ClaEdgeExp.SetNavigationCompletedCallback(1, Fn(new ClaEdge.ClaNavigationCompleted(NavigationCompleted)));
			string folder = Path.GetDirectoryName(new Uri(Page("<title>Mapped</title>")).LocalPath);
			ClaEdgeExp.SetVirtualHostNameToFolderMapping(1, "app.invalid", folder, 1);
			ClaEdgeExp.Navigate(1, "https://app.invalid/page.html");
			Assert.Equal("completed True 0", Wait("completed"));
			Assert.Equal("Mapped", ClaEdgeExp.DocumentTitle(1));
			ClaEdgeExp.ClearVirtualHostNameToFolderMapping(1, "app.invalid");
			Log.Clear();
			ClaEdgeExp.Navigate(1, "https://app.invalid/page.html");
			Assert.StartsWith("completed False", Wait("completed"));
		});
	}

	[Fact]
	public void Suspend()
	{
		Browser(() =>
		{
			// While the view is visible, suspension is expected not to happen, even after pumping
			// for 50 ms. Once hidden it completes, and Resume clears it at once.
			ClaEdgeExp.Suspend(1);
			Pump(50);
			Assert.False(ClaEdgeExp.IsSuspended(1));
			ClaEdgeExp.SetVisible(1, false);
			ClaEdgeExp.Suspend(1);
			Until(() => ClaEdgeExp.IsSuspended(1));
			ClaEdgeExp.Resume(1);
			Assert.False(ClaEdgeExp.IsSuspended(1));
		});
	}

	[Fact]
	public void WindowEvents()
	{
		Browser(() =>
		{
			ClaEdgeExp.SetNewWindowRequestedCallback(1, Fn(new ClaEdge.ClaNewWindowRequested(NewWindowRequested)));
			ClaEdgeExp.SetWindowCloseRequestedCallback(1, Fn(new ClaEdge.ClaWindowCloseRequested(WindowCloseRequested)));
			ClaEdgeExp.SetContainsFullScreenElementChangedCallback(1, Fn(new ClaEdge.ClaContainsFullScreenElementChanged(FullScreenChanged)));
			// With Handled true the library handles the new window itself, so window.open returns
			// null in the page and the request is logged. With Handled false it returns a window.
			// Closing the window and entering and leaving full screen must each reach their
			// callbacks.
			Handled = true;
			Assert.Equal("true", ClaEdgeExp.ExecuteScript(1, "window.open('https://host/new') === null", false));
			Assert.Equal("window https://host/new False", Log.Last());
			Handled = false;
			Assert.Equal("false", ClaEdgeExp.ExecuteScript(1, "window.open('https://host/new') === null", false));
			ClaEdgeExp.ExecuteScript(1, "window.close()", false);
			Wait("close");
			ClaEdgeExp.ExecuteScript(1, "document.documentElement.requestFullscreen()", false);
			Wait("fullscreen True");
			ClaEdgeExp.ExecuteScript(1, "document.exitFullscreen()", false);
			Wait("fullscreen False");
		});
	}

	[Fact]
	public void Permissions()
	{
		Browser(() =>
		{
			ClaEdgeExp.SetPermissionRequestedCallback(1, Fn(new ClaEdge.ClaPermissionRequested(PermissionRequested)));
			State = 1;
			// State 1 is the answer the callback returns, and the page is expected to read
			// "granted". The test expects permission kind 4 for notifications.
			Assert.Equal("\"granted\"", ClaEdgeExp.ExecuteScript(1, "var state; Notification.requestPermission(function (s) { state = s; }); state", false));
			Assert.Equal("permission about:blank 4 False", Log.Last());
		});
	}

	[Fact]
	public void ProcessFailure()
	{
		Browser(() =>
		{
			ClaEdgeExp.SetProcessFailedCallback(1, Fn(new ClaEdge.ClaProcessFailed(ProcessFailed)));
			ClaEdgeExp.NavigateToString(1, "<title>frames</title><iframe name='a' src='about:blank'></iframe><iframe src='about:blank' name='b'>");
			Until(() => ClaEdgeExp.DocumentTitle(1) == "frames");
			// The endless loop is expected to make the page process fail. ExecuteScript returns
			// "null", and ProcessFailed reports kind 2, reason 1, exit code 1 and the page's named
			// frames as name=address pairs.
			Assert.Equal("null", ClaEdgeExp.ExecuteScript(1, "while (true) {}", false));
			Assert.Equal("failed 2 1 1 {\"a\"=\"about:blank\",\"b\"=\"about:blank\"}", Wait("failed"));
		});
	}

	[Fact]
	public void Downloads()
	{
		// Every request gets 2500 zero bytes marked as an attachment named data.bin, so each
		// navigation to the server starts a download.
		using (var server = new Server(context =>
		{
			context.Response.AddHeader("Content-Disposition", "attachment; filename=\"data.bin\"");
			return new byte[2500];
		}))
		{
			Browser(() =>
			{
				ClaEdgeExp.SetDownloadStartingCallback(1, Fn(new ClaEdge.ClaDownloadStarting(DownloadStarting)));
				ClaEdgeExp.SetDownloadBytesReceivedChangedCallback(1, Fn(new ClaEdge.ClaDownloadBytesReceivedChanged(DownloadBytesReceived)));
				ClaEdgeExp.SetDownloadStateChangedCallback(1, Fn(new ClaEdge.ClaDownloadStateChanged(DownloadStateChanged)));
				DownloadPath = Path.Combine(TempFolder(), "moved.bin");
				// Handled and DownloadPath make DownloadStarting move the file to moved.bin
				// itself. The id is read from the first log line, which also shows the default
				// path proposed in Downloads. Progress is expected at 1024, 2048 and 2500 bytes
				// before "state 2 0".
				Handled = true;
				ClaEdgeExp.Navigate(1, server.Url);
				Wait("state");
				string id = Log[0].Split(' ')[1];
				string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
				Assert.Equal(new[] { $"download {id} {Path.Combine(downloads, "data.bin")}", $"bytes {id} 1024 2500", $"bytes {id} 2048 2500", $"bytes {id} 2500 2500", $"state {id} 2 0" }, Log);
				Assert.Equal(2500, new FileInfo(DownloadPath).Length);
				Log.Clear();
				// Cancel makes DownloadStarting refuse the download. After 100 ms of pumping, only
				// the download line may exist, and no file may be written.
				Cancel = true;
				DownloadPath = Path.Combine(TempFolder(), "cancelled.bin");
				ClaEdgeExp.Navigate(1, server.Url);
				Wait("download");
				Pump(100);
				Assert.Single(Log);
				Assert.False(File.Exists(DownloadPath));
			});
		}
	}

	[Fact]
	public void KeyEvents()
	{
		Browser(() =>
		{
			ClaEdgeExp.SetKeyDownCallback(1, Fn(new ClaEdge.ClaKeyDown(KeyDown)));
			ClaEdgeExp.SetKeyUpCallback(1, Fn(new ClaEdge.ClaKeyUp(KeyUp)));
			// Handled directly on the WebView control to see whether a typed character reaches it.
			WebView.KeyPress += (sender, e) => Log.Add("press " + e.KeyChar);
			ClaEdgeExp.SetFocus(1);
			Pump(50);
			// Shift+A logs "down A, Shift True" because keyData includes the modifier; with
			// Suppress set, the B key must not produce a KeyPress.
			Press("shift+a");
			Until(() => Log.Contains("up A"));
			Assert.Contains("down A, Shift True", Log);
			Assert.Contains("press A", Log);
			Log.Clear();
			Suppress = true;
			Press("b");
			Until(() => Log.Contains("up B"));
			Assert.DoesNotContain("press b", Log);
		});
	}

	private static void Press(string keys)
	{
		// Sends real key events through the xdotool program to the window's handle, and waits
		// until it exits; this needs xdotool on the PATH and an X display.
		Process.Start(new ProcessStartInfo("xdotool", $"key --window {(long)Window.Handle} {keys}") { UseShellExecute = false }).WaitForExit();
	}

	[Fact]
	public void ColourHelpers()
	{
		// "#FF8000" has red FF, green 80 and blue 00, which packs as 0x0080FF with red in the low
		// byte. Color.Empty maps to -1 and back. FromABGR reads the top byte as alpha, so 0x0080FF
		// gives alpha 0.
		Assert.Equal(0x0080FF, Utils.ToBGR("#FF8000"));
		Assert.Equal(-1, Utils.ToBGR(Color.Empty));
		Assert.Equal(Color.FromArgb(255, 0xFF, 0x80, 0x00).ToArgb(), Utils.FromBGR(0x0080FF).ToArgb());
		Assert.Equal(Color.Empty, Utils.FromBGR(-1));
		Assert.Equal(Color.FromArgb(0, 0xFF, 0x80, 0x00), Utils.FromABGR(0x0080FF));
	}
}
