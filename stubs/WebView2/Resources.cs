// Stand-in for the WebView2 SDK's web resources: requests, responses and the pipeline that answers them
// from files and the network. The real runtime is a Windows-only browser. See README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
	/// <summary>
	/// GetHeader, GetHeaders and Contains, which WebView2's request headers offer, are missing in
	/// this stub.
	/// </summary>
	public class CoreWebView2HttpRequestHeaders : IEnumerable<KeyValuePair<string, string>>
	{
		internal readonly List<KeyValuePair<string, string>> List = new List<KeyValuePair<string, string>>();

		public void SetHeader(string name, string value)
		{
			RemoveHeader(name);
			List.Add(new KeyValuePair<string, string>(name, value));
		}

		public void RemoveHeader(string name)
		{
			List.RemoveAll(header => string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase));
		}

		public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => List.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>
	/// This stub gives response headers no AppendHeader, Contains or GetHeader, unlike WebView2.
	/// </summary>
	public class CoreWebView2HttpResponseHeaders : IEnumerable<KeyValuePair<string, string>>
	{
		internal readonly List<KeyValuePair<string, string>> List = new List<KeyValuePair<string, string>>();

		public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => List.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class CoreWebView2WebResourceRequest
	{
		internal CoreWebView2WebResourceRequest(string uri, string method)
		{
			Uri = uri;
			Method = method;
		}

		public string Uri { get; set; }
		public string Method { get; set; }
		public Stream Content { get; set; }
		public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
	}

	/// <summary>
	/// StatusCode, ReasonPhrase, Content and Headers are internal fields here, so a host cannot
	/// read them back, whereas WebView2 exposes them as public properties.
	/// </summary>
	public class CoreWebView2WebResourceResponse
	{
		internal int StatusCode;
		internal string ReasonPhrase;
		internal byte[] Content;
		internal CoreWebView2WebErrorStatus Error;
		internal readonly CoreWebView2HttpResponseHeaders Headers = new CoreWebView2HttpResponseHeaders();
		internal bool Failed => StatusCode == 0 || StatusCode >= 400;
		internal string Text => Content == null ? string.Empty : System.Text.Encoding.UTF8.GetString(Content);
	}

	internal static class ResourceStreams
	{
		internal static byte[] Copy(Stream stream)
		{
			if (stream == null)
			{
				return null;
			}
			if (stream.CanSeek)
			{
				stream.Position = 0;
			}
			var copy = new MemoryStream();
			stream.CopyTo(copy);
			return copy.ToArray();
		}

		// "Name: value" lines, one a header; lines without a colon are left out.
		internal static void ParseHeaders(string headers, List<KeyValuePair<string, string>> list)
		{
			foreach (string line in (headers ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int colon = line.IndexOf(':');
				if (colon > 0)
				{
					list.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
				}
			}
		}

		internal static string Header(IEnumerable<KeyValuePair<string, string>> headers, string name)
		{
			return headers.FirstOrDefault(header => string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
		}
	}

	public partial class CoreWebView2
	{
		private const int DownloadPiece = 1024;
		private readonly List<Regex> filters = new List<Regex>();
		private readonly Dictionary<string, string> virtualHosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
		{
			// Other resource contexts are dropped here without an error, and only document and
			// iframe loads ever pass through the filters. WebView2 raises WebResourceRequested for
			// images, scripts and other kinds too.
			if (ResourceContext == CoreWebView2WebResourceContext.All || ResourceContext == CoreWebView2WebResourceContext.Document)
			{
				filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));
			}
		}

		public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
		{
			// This stub ignores the access kind, while WebView2 uses it to decide whether other
			// origins may reach the mapped files.
			virtualHosts[hostName] = folderPath;
		}

		public void ClearVirtualHostNameToFolderMapping(string hostName)
		{
			virtualHosts.Remove(hostName);
		}

		// A document or iframe request: the host's answer when a filter matches and it gives one, else
		// the answer to the request as the host left it; then reported.
		private async Task<CoreWebView2WebResourceResponse> Fetch(CoreWebView2WebResourceRequest request, string html)
		{
			CoreWebView2WebResourceResponse response = null;
			if (filters.Any(filter => filter.IsMatch(request.Uri)))
			{
				var e = new CoreWebView2WebResourceRequestedEventArgs { Request = request };
				WebResourceRequested?.Invoke(this, e);
				response = e.Response;
			}
			response = response ?? await Answer(request, html);
			WebResourceResponseReceived?.Invoke(this, new CoreWebView2WebResourceResponseReceivedEventArgs { Request = request, Response = new CoreWebView2WebResourceResponseView { Answer = response } });
			return response;
		}

		// Answers a request: the HTML given for it, about:blank, a mapped folder, a file, or the network.
		private async Task<CoreWebView2WebResourceResponse> Answer(CoreWebView2WebResourceRequest request, string html)
		{
			var response = new CoreWebView2WebResourceResponse { StatusCode = 200, ReasonPhrase = "OK" };
			try
			{
				var uri = new Uri(request.Uri);
				if (html != null || uri.Scheme == "about")
				{
					response.Content = System.Text.Encoding.UTF8.GetBytes(html ?? string.Empty);
					response.Headers.List.Add(new KeyValuePair<string, string>("Content-Type", "text/html"));
				}
				else if (virtualHosts.TryGetValue(uri.Host, out string folder))
				{
					response.Content = File.ReadAllBytes(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
				}
				else if (uri.IsFile)
				{
					response.Content = File.ReadAllBytes(uri.LocalPath);
				}
				else
				{
					await FetchFromNetwork(request, uri, response);
				}
			}
			catch (WebException e) when (e.Response is HttpWebResponse failed)
			{
				await ReadResponse(failed, response);
			}
			catch (WebException e)
			{
				response.StatusCode = 0;
				response.Error = e.Status == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved
					: e.Status == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect : CoreWebView2WebErrorStatus.Unknown;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is UriFormatException)
			{
				response.StatusCode = 404;
				response.ReasonPhrase = e.Message;
			}
			return response;
		}

		private static bool IsDownload(CoreWebView2WebResourceResponse response)
		{
			return (ResourceStreams.Header(response.Headers, "Content-Disposition") ?? string.Empty).StartsWith("attachment", StringComparison.OrdinalIgnoreCase);
		}

		// Writes a response to the file that the host chose, in pieces, unless it cancels.
		private async void Download(CoreWebView2WebResourceResponse response, string uri)
		{
			Match name = Regex.Match(ResourceStreams.Header(response.Headers, "Content-Disposition"), @"filename=""?([^"";]+)");
			byte[] content = response.Content ?? new byte[0];
			var operation = new CoreWebView2DownloadOperation { TotalBytesToReceive = (ulong)content.Length };
			var e = new CoreWebView2DownloadStartingEventArgs
			{
				DownloadOperation = operation,
				ResultFilePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads", name.Success ? name.Groups[1].Value : Path.GetFileName(new Uri(uri).LocalPath))
			};
			DownloadStarting?.Invoke(this, e);
			if (e.Deferral != null)
			{
				await e.Deferral.Done.Task;
			}
			if (e.Cancel)
			{
				return;
			}
			try
			{
				using (FileStream file = File.Create(e.ResultFilePath))
				{
					for (int offset = 0; offset < content.Length; offset += DownloadPiece)
					{
						await Task.Yield();
						int count = Math.Min(DownloadPiece, content.Length - offset);
						file.Write(content, offset, count);
						operation.BytesReceived += count;
						operation.OnBytesReceivedChanged();
					}
				}
				operation.State = CoreWebView2DownloadState.Completed;
			}
			catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException)
			{
				operation.State = CoreWebView2DownloadState.Interrupted;
				operation.InterruptReason = CoreWebView2DownloadInterruptReason.FileFailed;
			}
			operation.OnStateChanged();
		}

		private async Task FetchFromNetwork(CoreWebView2WebResourceRequest request, Uri uri, CoreWebView2WebResourceResponse response)
		{
			var web = (HttpWebRequest)WebRequest.Create(uri);
			web.Method = request.Method;
			foreach (var header in request.Headers)
			{
				switch (header.Key.ToLowerInvariant())
				{
					case "user-agent": break;
					case "content-type": web.ContentType = header.Value; break;
					case "accept": web.Accept = header.Value; break;
					case "referer": web.Referer = header.Value; break;
					default: web.Headers.Set(header.Key, header.Value); break;
				}
			}
			web.UserAgent = ResourceStreams.Header(request.Headers, "User-Agent") ?? Settings.UserAgent;
			byte[] body = ResourceStreams.Copy(request.Content);
			if (body != null && body.Length > 0)
			{
				using (Stream stream = await web.GetRequestStreamAsync())
				{
					stream.Write(body, 0, body.Length);
				}
			}
			using (var answer = (HttpWebResponse)await web.GetResponseAsync())
			{
				await ReadResponse(answer, response);
			}
		}

		private static async Task ReadResponse(HttpWebResponse answer, CoreWebView2WebResourceResponse response)
		{
			response.StatusCode = (int)answer.StatusCode;
			response.ReasonPhrase = answer.StatusDescription;
			foreach (string name in answer.Headers.AllKeys)
			{
				response.Headers.List.Add(new KeyValuePair<string, string>(name, answer.Headers[name]));
			}
			var content = new MemoryStream();
			await answer.GetResponseStream().CopyToAsync(content);
			response.Content = content.ToArray();
		}
	}
}
