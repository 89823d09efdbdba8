// Stand-in for the WebView2 SDK's CoreWebView2: navigation, history, page state and settings. The real
// runtime is a Windows-only browser; this one renders nothing. See README.md.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
	public class CoreWebView2Settings
	{
		public bool IsScriptEnabled { get; set; } = true;
		public bool IsWebMessageEnabled { get; set; } = true;
		public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
		public bool IsStatusBarEnabled { get; set; } = true;
		public bool AreDevToolsEnabled { get; set; } = true;
		public bool AreDefaultContextMenusEnabled { get; set; } = true;
		public bool AreHostObjectsAllowed { get; set; } = true;
		public bool IsZoomControlEnabled { get; set; } = true;
		public bool IsBuiltInErrorPageEnabled { get; set; } = true;
		public bool IsPinchZoomEnabled { get; set; } = true;
		public bool IsPasswordAutosaveEnabled { get; set; }
		public bool IsGeneralAutofillEnabled { get; set; } = true;
		public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
		/// <summary>
		/// This stub's user agent is this fixed string, whereas in WebView2 it starts as the
		/// browser's own default user agent.
		/// </summary>
		public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2-stand-in/120.0";
	}

	public partial class CoreWebView2
	{
		// A navigation waiting its turn: a new one (Entry -1) or a move to a history entry.
		private class Navigation
		{
			internal CoreWebView2WebResourceRequest Request;
			internal string Html;
			internal int Entry = -1;
			internal bool Canceled;
		}

		private readonly WinForms.WebView2 control;
		private readonly List<Navigation> history = new List<Navigation>();
		private readonly List<Navigation> queue = new List<Navigation>();
		private int current = -1;
		private bool running;
		internal bool Closed;

		internal CoreWebView2(WinForms.WebView2 control, CoreWebView2Environment environment)
		{
			this.control = control;
			Environment = environment;
			NewDocument(string.Empty);
		}

		public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
		public event EventHandler<object> DocumentTitleChanged;
		public event EventHandler<object> HistoryChanged;
		public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs> ScriptDialogOpening;
		public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
		public event EventHandler<CoreWebView2NavigationCompletedEventArgs> FrameNavigationCompleted;
		public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
		public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
		public event EventHandler<CoreWebView2ContentLoadingEventArgs> ContentLoading;
		public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
		public event EventHandler<object> ContainsFullScreenElementChanged;
		public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
		public event EventHandler<object> WindowCloseRequested;
		public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
		public event EventHandler<CoreWebView2DOMContentLoadedEventArgs> DOMContentLoaded;
		public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
		public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

		public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
		public CoreWebView2Environment Environment { get; }
		public string DocumentTitle { get; private set; } = "about:blank";
		public bool ContainsFullScreenElement { get; private set; }
		public bool IsSuspended { get; private set; }
		/// <summary>
		/// Source, CanGoBack and CanGoForward are internal in this stub, while WebView2's
		/// CoreWebView2 makes them public to the host.
		/// </summary>
		internal string Source { get; private set; } = "about:blank";
		internal bool CanGoBack => current > 0;
		internal bool CanGoForward => current < history.Count - 1;

		public void Navigate(string uri)
		{
			Queue(new Navigation { Request = new CoreWebView2WebResourceRequest(new Uri(uri).AbsoluteUri, "GET") });
		}

		public void NavigateWithWebResourceRequest(CoreWebView2WebResourceRequest Request)
		{
			Queue(new Navigation { Request = Request });
		}

		/// <summary>
		/// NavigateToString, GoBack, GoForward, Reload and Stop are internal here, unlike WebView2,
		/// where they are public methods of CoreWebView2.
		/// </summary>
		internal void NavigateToString(string htmlContent)
		{
			Queue(new Navigation { Request = new CoreWebView2WebResourceRequest("about:blank", "GET"), Html = htmlContent });
		}

		private void GoToEntry(int entry)
		{
			if (entry >= 0 && entry < history.Count)
			{
				Queue(new Navigation { Request = history[entry].Request, Html = history[entry].Html, Entry = entry });
			}
		}

		internal void GoBack() => GoToEntry(current - 1);
		internal void GoForward() => GoToEntry(current + 1);
		internal void Reload() => GoToEntry(current);

		internal void Stop()
		{
			// Only navigations still waiting in the queue are marked canceled, so one whose fetch
			// has already begun still completes. WebView2's Stop halts the navigation in progress.
			queue.ForEach(navigation => navigation.Canceled = true);
		}

		public async Task<bool> TrySuspendAsync()
		{
			await Task.Yield();
			IsSuspended = !control.Visible;
			return IsSuspended;
		}

		public void Resume()
		{
			IsSuspended = false;
		}

		private async void Queue(Navigation navigation)
		{
			queue.Add(navigation);
			if (running)
			{
				return;
			}
			running = true;
			await Task.Yield();
			while (queue.Count > 0 && !Closed)
			{
				Navigation next = queue[0];
				queue.RemoveAt(0);
				await Run(next);
			}
			running = false;
		}

		private async Task Run(Navigation navigation)
		{
			var starting = new CoreWebView2NavigationStartingEventArgs { Uri = navigation.Request.Uri, RequestHeaders = navigation.Request.Headers, Cancel = navigation.Canceled };
			if (!starting.Cancel)
			{
				IsSuspended = false;
				control.OnNavigationStarting(starting);
			}
			CoreWebView2WebResourceResponse response = starting.Cancel ? null : await Fetch(navigation.Request, navigation.Html);
			if (Closed)
			{
				return;
			}
			if (response != null && IsDownload(response))
			{
				Download(response, navigation.Request.Uri);
				response = null;
			}
			if (response == null)
			{
				control.OnNavigationCompleted(Completed(null));
				return;
			}
			Source = navigation.Request.Uri;
			if (navigation.Entry < 0)
			{
				history.RemoveRange(current + 1, history.Count - current - 1);
				history.Add(navigation);
				current = history.Count - 1;
			}
			else
			{
				current = navigation.Entry;
			}
			SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs { IsNewDocument = true });
			ContentLoading?.Invoke(this, new CoreWebView2ContentLoadingEventArgs { IsErrorPage = response.Failed });
			HistoryChanged?.Invoke(this, null);
			string html = response.Text;
			NewDocument(html);
			Match title = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			SetTitle(title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : Source);
			DOMContentLoaded?.Invoke(this, new CoreWebView2DOMContentLoadedEventArgs());
			foreach (CoreWebView2FrameInfo frame in Frames())
			{
				var frameRequest = new CoreWebView2WebResourceRequest(frame.Source, "GET");
				var frameStarting = new CoreWebView2NavigationStartingEventArgs { Uri = frame.Source, RequestHeaders = frameRequest.Headers };
				FrameNavigationStarting?.Invoke(this, frameStarting);
				CoreWebView2WebResourceResponse frameResponse = frameStarting.Cancel ? null : await Fetch(frameRequest, null);
				if (Closed)
				{
					return;
				}
				FrameNavigationCompleted?.Invoke(this, Completed(frameResponse));
			}
			control.OnNavigationCompleted(Completed(response));
		}

		// The completion of a navigation: canceled without a response.
		private static CoreWebView2NavigationCompletedEventArgs Completed(CoreWebView2WebResourceResponse response)
		{
			return response == null ? new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled }
				: new CoreWebView2NavigationCompletedEventArgs { IsSuccess = !response.Failed, WebErrorStatus = response.Error };
		}

		private void SetTitle(string title)
		{
			if (title != DocumentTitle)
			{
				DocumentTitle = title;
				DocumentTitleChanged?.Invoke(this, null);
			}
		}
	}
}
