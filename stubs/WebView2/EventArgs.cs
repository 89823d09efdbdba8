// Stand-in for the WebView2 SDK's event arguments and enums (the SDK's numbers). The real runtime is a
// Windows-only browser. See README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
	/// <summary>
	/// These enums hold only some of WebView2's members, and values the SDK defines beyond these
	/// have no name here.
	/// </summary>
	public enum CoreWebView2WebErrorStatus { Unknown = 0, CannotConnect = 12, HostNameNotResolved = 13, OperationCanceled = 14 }
	public enum CoreWebView2ScriptDialogKind { Alert = 0, Confirm = 1, Prompt = 2 }
	public enum CoreWebView2ProcessFailedKind { RenderProcessUnresponsive = 2 }
	public enum CoreWebView2ProcessFailedReason { Unresponsive = 1 }
	public enum CoreWebView2PermissionKind { Notifications = 4 }
	public enum CoreWebView2PermissionState { Default = 0, Allow = 1, Deny = 2 }
	public enum CoreWebView2WebResourceContext { All = 0, Document = 1 }
	/// <summary>
	/// This enum is empty in this stub, while WebView2 names the kinds Deny, Allow and DenyCors.
	/// </summary>
	public enum CoreWebView2HostResourceAccessKind { }
	public enum CoreWebView2DownloadState { InProgress = 0, Interrupted = 1, Completed = 2 }
	public enum CoreWebView2DownloadInterruptReason { None = 0, FileFailed = 1 }

	public class CoreWebView2NavigationStartingEventArgs : EventArgs
	{
		public string Uri { get; internal set; }
		public bool IsUserInitiated { get; internal set; }
		public bool IsRedirected { get; internal set; }
		public CoreWebView2HttpRequestHeaders RequestHeaders { get; internal set; }
		public bool Cancel { get; set; }
	}

	public class CoreWebView2NavigationCompletedEventArgs : EventArgs
	{
		public bool IsSuccess { get; internal set; }
		public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
	}

	public class CoreWebView2SourceChangedEventArgs : EventArgs
	{
		public bool IsNewDocument { get; internal set; }
	}

	public class CoreWebView2ContentLoadingEventArgs : EventArgs
	{
		public bool IsErrorPage { get; internal set; }
	}

	public class CoreWebView2DOMContentLoadedEventArgs : EventArgs
	{
	}

	public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
	{
		internal object Message;
		public string Source { get; internal set; }
		public string WebMessageAsJson { get; internal set; }

		public string TryGetWebMessageAsString()
		{
			if (Message is string text)
			{
				return text;
			}
			throw new ArgumentException("The message is not a string.");
		}
	}

	/// <summary>
	/// Unlike WebView2's, this dialog event has no GetDeferral, so the host must answer before its
	/// handler returns.
	/// </summary>
	public class CoreWebView2ScriptDialogOpeningEventArgs : EventArgs
	{
		internal bool Accepted;
		public string Uri { get; internal set; }
		public CoreWebView2ScriptDialogKind Kind { get; internal set; }
		public string Message { get; internal set; }
		public string DefaultText { get; internal set; }
		public string ResultText { get; set; }

		public void Accept()
		{
			Accepted = true;
		}
	}

	public class CoreWebView2FrameInfo
	{
		public string Name { get; internal set; }
		public string Source { get; internal set; }
	}

	public class CoreWebView2ProcessFailedEventArgs : EventArgs
	{
		public IReadOnlyList<CoreWebView2FrameInfo> FrameInfosForFailedProcess { get; internal set; }
		public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
		public CoreWebView2ProcessFailedReason Reason { get; internal set; }
		public int ExitCode { get; internal set; }
		public string ProcessDescription { get; internal set; }
	}

	public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
	{
		public string Uri { get; internal set; }
		public bool Handled { get; set; }
		public bool IsUserInitiated { get; internal set; }
	}

	public class CoreWebView2PermissionRequestedEventArgs : EventArgs
	{
		public string Uri { get; internal set; }
		public CoreWebView2PermissionKind PermissionKind { get; internal set; }
		public bool IsUserInitiated { get; internal set; }
		public CoreWebView2PermissionState State { get; set; }
	}

	/// <summary>
	/// This stub has no GetDeferral or ResourceContext, which WebView2's event offers, so the
	/// response must be set before the handler returns.
	/// </summary>
	public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
	{
		public CoreWebView2WebResourceRequest Request { get; internal set; }
		public CoreWebView2WebResourceResponse Response { get; set; }
	}

	public class CoreWebView2WebResourceResponseView
	{
		internal CoreWebView2WebResourceResponse Answer;
		public int StatusCode => Answer.StatusCode;
		public string ReasonPhrase => Answer.ReasonPhrase;
		public CoreWebView2HttpResponseHeaders Headers => Answer.Headers;

		public async Task<Stream> GetContentAsync()
		{
			await Task.Yield();
			return new MemoryStream(Answer.Content ?? new byte[0]);
		}
	}

	public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
	{
		public CoreWebView2WebResourceRequest Request { get; internal set; }
		public CoreWebView2WebResourceResponseView Response { get; internal set; }
	}

	public class CoreWebView2Deferral : IDisposable
	{
		internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>();

		public void Complete()
		{
			Done.TrySetResult(true);
		}

		public void Dispose()
		{
			Complete();
		}
	}

	/// <summary>
	/// Cancel, Pause, Resume and the download's Uri are missing here, while WebView2's download
	/// operation offers them.
	/// </summary>
	public class CoreWebView2DownloadOperation
	{
		public event EventHandler<object> BytesReceivedChanged;
		public event EventHandler<object> StateChanged;
		public long BytesReceived { get; internal set; }
		public ulong? TotalBytesToReceive { get; internal set; }
		public CoreWebView2DownloadState State { get; internal set; }
		public CoreWebView2DownloadInterruptReason InterruptReason { get; internal set; }

		internal void OnBytesReceivedChanged() => BytesReceivedChanged?.Invoke(this, null);
		internal void OnStateChanged() => StateChanged?.Invoke(this, null);
	}

	public class CoreWebView2DownloadStartingEventArgs : EventArgs
	{
		internal CoreWebView2Deferral Deferral;
		public bool Cancel { get; set; }
		public bool Handled { get; set; }
		public string ResultFilePath { get; set; }
		public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }

		public CoreWebView2Deferral GetDeferral()
		{
			return Deferral = new CoreWebView2Deferral();
		}
	}
}
