// Stand-in for the WebView2 SDK's environment (runtime check, creation options, resource objects).
// The real runtime is a Windows-only browser; this one renders nothing. See README.md.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
	public class WebView2RuntimeNotFoundException : Exception
	{
		public WebView2RuntimeNotFoundException(string message) : base(message) { }
	}

	public class CoreWebView2EnvironmentOptions
	{
		/// <summary>
		/// This stub drops the target browser version and single sign-on arguments, while WebView2
		/// keeps them as properties of the options.
		/// </summary>
		public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
		{
			AdditionalBrowserArguments = additionalBrowserArguments;
			Language = language;
		}

		public string Language { get; set; }
		public string AdditionalBrowserArguments { get; set; }
	}

	public class CoreWebView2InitializationCompletedEventArgs : EventArgs
	{
		public bool IsSuccess => InitializationException == null;
		public Exception InitializationException { get; internal set; }
	}

	public class CoreWebView2Environment
	{
		// The version of the stand-in runtime that counts as installed when no folder is given.
		private const string InstalledVersion = "120.0.2210.91";

		internal CoreWebView2EnvironmentOptions Options { get; private set; }

		public static string GetAvailableBrowserVersionString(string browserExecutableFolder)
		{
			// With no folder, this stub reports a fixed version without looking for a runtime.
			// WebView2 looks up the installed runtime and throws WebView2RuntimeNotFoundException
			// when there is none.
			if (string.IsNullOrEmpty(browserExecutableFolder))
			{
				return InstalledVersion;
			}
			string browser = Path.Combine(browserExecutableFolder, "msedgewebview2.exe");
			if (!File.Exists(browser))
			{
				throw new WebView2RuntimeNotFoundException($"No WebView2 runtime in {browserExecutableFolder}");
			}
			return FileVersionInfo.GetVersionInfo(browser).FileVersion;
		}

		public static int CompareBrowserVersions(string version1, string version2)
		{
			return new Version(version1).CompareTo(new Version(version2));
		}

		public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
		{
			await Task.Yield();
			GetAvailableBrowserVersionString(browserExecutableFolder);
			if (!string.IsNullOrEmpty(userDataFolder))
			{
				Directory.CreateDirectory(userDataFolder);
			}
			return new CoreWebView2Environment { Options = options };
		}

		public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
		{
			var response = new CoreWebView2WebResourceResponse { StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, Content = ResourceStreams.Copy(Content) };
			ResourceStreams.ParseHeaders(Headers, response.Headers.List);
			return response;
		}

		public CoreWebView2WebResourceRequest CreateWebResourceRequest(string uri, string Method, Stream postData, string Headers)
		{
			var request = new CoreWebView2WebResourceRequest(uri, Method) { Content = postData == null ? null : new MemoryStream(ResourceStreams.Copy(postData)) };
			ResourceStreams.ParseHeaders(Headers, request.Headers.List);
			return request;
		}
	}
}
