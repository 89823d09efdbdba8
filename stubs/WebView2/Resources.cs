// Stand-in for the WebView2 SDK's web resources: requests, responses and the pipeline that answers them
// from files and the network. The real runtime is a Windows-only browser. See README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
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
		public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) => throw new NotImplementedException();
		public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) => throw new NotImplementedException();
		public void ClearVirtualHostNameToFolderMapping(string hostName) => throw new NotImplementedException();

		// Answers a request: the HTML given for it, about:blank, a file, or the network.
		private async Task<CoreWebView2WebResourceResponse> Fetch(CoreWebView2WebResourceRequest request, string html)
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
