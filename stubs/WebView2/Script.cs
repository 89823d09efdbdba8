// Stand-in for the WebView2 SDK's script context: one Jint engine a document, with the objects that a
// page gets from the browser. The real runtime is a Windows-only browser. See README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Jint;
using Jint.Native;
using Jint.Native.Json;

namespace Microsoft.Web.WebView2.Core
{
	public partial class CoreWebView2
	{
		private static readonly TimeSpan ScriptTimeLimit = TimeSpan.FromSeconds(2);

		// Gives the page its objects, calling back into Page; returns the function that delivers a message.
		private const string PageObjects = @"(function (page) {
	var listeners = [];
	this.window = this;
	this.document = {
		get title() { return page.Title(); },
		set title(value) { page.SetTitle(String(value)); },
		documentElement: { requestFullscreen: function () { page.FullScreen(true); } },
		exitFullscreen: function () { page.FullScreen(false); }
	};
	this.chrome = { webview: {
		postMessage: function (message) { page.Post(JSON.stringify(message), typeof message === 'string' ? message : null); },
		addEventListener: function (type, listener) { if (type === 'message') listeners.push(listener); },
		hostObjects: { sync: new Proxy({}, { get: function (target, name) { return page.HostObject(String(name)); } }) }
	} };
	this.alert = function (message) { page.Dialog(0, String(message), ''); };
	this.confirm = function (message) { return page.Dialog(1, String(message), '') !== null; };
	this.prompt = function (message, defaultText) { return page.Dialog(2, String(message), defaultText === undefined ? '' : String(defaultText)); };
	this.open = function (url) { return page.Open(String(url)) ? null : { closed: false }; };
	this.close = function () { page.Close(); };
	this.Notification = { requestPermission: function (callback) { var state = page.Permission(); if (callback) callback(state); } };
	return function (data) { listeners.forEach(function (listener) { listener({ data: data }); }); };
})";

		private const string RuntimeEvaluate = "(function (parameters) { var value = (0, eval)(JSON.parse(parameters).expression); return JSON.stringify({ result: { type: typeof value, value: value } }); })";

		private readonly List<string> documentScripts = new List<string>();
		private readonly Dictionary<string, object> hostObjects = new Dictionary<string, object>();
		private Engine engine;
		private JsValue deliverMessage;
		private string document = string.Empty;

		// The objects of the page's script, each call raising the browser's event for it.
		private class Page
		{
			private readonly CoreWebView2 browser;

			public Page(CoreWebView2 browser)
			{
				this.browser = browser;
			}

			public string Title() => browser.DocumentTitle;
			public void SetTitle(string title) => browser.SetTitle(title);

			public void FullScreen(bool on)
			{
				browser.Later(() =>
				{
					if (browser.ContainsFullScreenElement != on)
					{
						browser.ContainsFullScreenElement = on;
						browser.ContainsFullScreenElementChanged?.Invoke(browser, null);
					}
				});
			}

			public void Post(string json, string text)
			{
				if (browser.Settings.IsWebMessageEnabled)
				{
					var e = new CoreWebView2WebMessageReceivedEventArgs { Source = browser.Source, WebMessageAsJson = json, Message = text };
					browser.Later(() => browser.WebMessageReceived?.Invoke(browser, e));
				}
			}

			public object HostObject(string name)
			{
				return browser.Settings.AreHostObjectsAllowed && browser.hostObjects.TryGetValue(name, out object rawObject) ? rawObject : null;
			}

			// The result text when the host accepted the dialog, else null.
			public string Dialog(int kind, string message, string defaultText)
			{
				// With default dialogs on, this stub shows nothing and the page gets null, so
				// confirm gives false. WebView2 shows its own dialog and returns the user's
				// answer.
				if (browser.Settings.AreDefaultScriptDialogsEnabled)
				{
					return null;
				}
				var e = new CoreWebView2ScriptDialogOpeningEventArgs { Uri = browser.Source, Kind = (CoreWebView2ScriptDialogKind)kind, Message = message, DefaultText = defaultText, ResultText = string.Empty };
				browser.ScriptDialogOpening?.Invoke(browser, e);
				return e.Accepted ? e.ResultText ?? string.Empty : null;
			}

			public bool Open(string url)
			{
				var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = browser.Absolute(url) };
				browser.NewWindowRequested?.Invoke(browser, e);
				return e.Handled;
			}

			public void Close() => browser.Later(() => browser.WindowCloseRequested?.Invoke(browser, null));

			public string Permission()
			{
				var e = new CoreWebView2PermissionRequestedEventArgs { Uri = browser.Source, PermissionKind = CoreWebView2PermissionKind.Notifications };
				browser.PermissionRequested?.Invoke(browser, e);
				return e.State == CoreWebView2PermissionState.Allow ? "granted" : e.State == CoreWebView2PermissionState.Deny ? "denied" : "default";
			}
		}

		private async void Later(Action work)
		{
			await Task.Yield();
			if (!Closed)
			{
				work();
			}
		}

		private string Absolute(string uri)
		{
			return Uri.TryCreate(new Uri(Source), uri, out Uri absolute) ? absolute.AbsoluteUri : uri;
		}

		// The document's iframes, with their name attributes and absolute sources.
		private List<CoreWebView2FrameInfo> Frames()
		{
			return Regex.Matches(document, @"<iframe\b[^>]*>", RegexOptions.IgnoreCase).Cast<Match>().Select(frame => new CoreWebView2FrameInfo
			{
				Name = Regex.Match(frame.Value, @"\bname\s*=\s*[""']([^""']*)", RegexOptions.IgnoreCase).Groups[1].Value,
				Source = Absolute(Regex.Match(frame.Value, @"\bsrc\s*=\s*[""']([^""']*)", RegexOptions.IgnoreCase).Groups[1].Value)
			}).ToList();
		}

		// A new script context for the document, which runs the document-created scripts.
		private void NewDocument(string html)
		{
			document = html;
			engine = new Engine(options => options.TimeoutInterval(ScriptTimeLimit));
			deliverMessage = engine.Invoke(engine.Evaluate(PageObjects), new Page(this));
			documentScripts.ForEach(script => Evaluate(script));
		}

		// The JSON of the script's completion value; "null" for undefined and when the script fails.
		private string Evaluate(string script)
		{
			try
			{
				JsValue json = new JsonSerializer(engine).Serialize(engine.Evaluate(script));
				return json.IsString() ? json.AsString() : "null";
			}
			catch (TimeoutException)
			{
				var e = new CoreWebView2ProcessFailedEventArgs
				{
					ProcessFailedKind = CoreWebView2ProcessFailedKind.RenderProcessUnresponsive,
					Reason = CoreWebView2ProcessFailedReason.Unresponsive,
					ExitCode = 1,
					ProcessDescription = "renderer: a script ran past the time limit",
					FrameInfosForFailedProcess = Frames()
				};
				Later(() => ProcessFailed?.Invoke(this, e));
			}
			catch (Exception)
			{
			}
			return "null";
		}

		public async Task<string> ExecuteScriptAsync(string javaScript)
		{
			await Task.Yield();
			IsSuspended = false;
			return Evaluate(javaScript);
		}

		public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
		{
			await Task.Yield();
			// WebView2 also offers RemoveScriptToExecuteOnDocumentCreated, but this stub has no
			// way to take a script out again.
			documentScripts.Add(javaScript);
			return documentScripts.Count.ToString();
		}

		public void PostWebMessageAsJson(string webMessageAsJson)
		{
			Later(() => engine.Invoke(deliverMessage, new JsonParser(engine).Parse(webMessageAsJson)));
		}

		public void PostWebMessageAsString(string webMessageAsString)
		{
			Later(() => engine.Invoke(deliverMessage, webMessageAsString));
		}

		public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
		{
			await Task.Yield();
			// This stub answers only Runtime.evaluate and throws ArgumentException for any other
			// method, while WebView2 passes DevTools protocol methods on to the browser.
			if (methodName != "Runtime.evaluate")
			{
				throw new ArgumentException($"The stand-in does not answer {methodName}.");
			}
			return engine.Invoke(engine.Evaluate(RuntimeEvaluate), parametersAsJson).AsString();
		}

		public void AddHostObjectToScript(string name, object rawObject)
		{
			hostObjects[name] = rawObject;
		}
	}
}
