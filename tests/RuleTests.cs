/*
 * Checks URI normalization, CustomWait's outcome for finished, cancelled and faulted tasks (both
 * directly and inside Run), the process-failed callback after a script that never ends, and a
 * rewrite block replacing the request headers of a navigation.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using claedge;
using claedge.AsyncHelpers;
using claedge.Export;
using claedge.Utilities;
using Xunit;
using static Host;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
	[Theory]
	[InlineData("", "")]
	[InlineData("host/page", "https://host/page")]
	[InlineData(@"C:\pages\a.html", @"file://C:\pages\a.html")]
	[InlineData("about:blank", "about:blank")]
	[InlineData("http://host/page", "http://host/page")]
	public void SourceIsNormalized(string uri, string expected)
	{
		Assert.Equal(expected, Utils.NormalizeUri(uri));
	}

	[Fact]
	public void CustomWaitPumpsUntilTheResultTheFaultOrTheCancel()
	{
		Assert.Equal("done", Task.FromResult("done").CustomWait());
		var cancelled = new TaskCompletionSource<string>();
		cancelled.SetCanceled();
		// A cancelled task yields an empty string rather than throwing.
		Assert.Equal(string.Empty, cancelled.Task.CustomWait());
		Run(() =>
		{
			var later = new TaskCompletionSource<string>();
			var timer = new System.Windows.Forms.Timer { Interval = 20 };
			timer.Tick += (sender, e) => later.TrySetResult("later");
			timer.Start();
			Assert.Equal("later", later.Task.CustomWait());
			var cancelledLater = new TaskCompletionSource<string>();
			// The running timer's next tick also cancels this source, so the wait ends empty.
			timer.Tick += (sender, e) => cancelledLater.TrySetCanceled();
			Assert.Equal(string.Empty, cancelledLater.Task.CustomWait());
			timer.Dispose();
		});
		var failed = new TaskCompletionSource<string>();
		failed.SetException(new InvalidOperationException("broken"));
		// A faulted task returns text containing the exception's message.
		Assert.Contains("broken", failed.Task.CustomWait());
	}

	[Fact]
	public void ProcessFailedWithoutFramesGivesEmptyFrames()
	{
		Browser(() =>
		{
			ClaEdgeExp.SetProcessFailedCallback(1, Fn(new ClaEdge.ClaProcessFailed(ProcessFailed)));
			ClaEdgeExp.ExecuteScript(1, "for (;;) {}", false);
			// The trailing empty braces are the frames part when none are reported.
			Assert.Equal("failed 2 1 1 {}", Wait("failed"));
		});
	}

	[Fact]
	public void HeaderBlockReplacesTheRequestHeaders()
	{
		using (Server server = Server.Html(string.Empty))
		{
			Browser(() =>
			{
				ClaEdgeExp.SetWebResourceRequestedCallback(1, Fn(new ClaEdge.ClaWebResourceRequested(WebResourceRequested)));
				ClaEdgeExp.AddWebResourceRequestedFilter(1, "*", 0);
				Rewrite[3] = "X-A: 1\nX-B:  two\r\n: nameless\r\nno colon\nX-A: 3";
				ClaEdgeExp.NavigateWithWebResourceRequest(1, server.Url, "GET", null, "X-Old: 1");
				Until(() => server.Seen.Count == 1);
				var headers = server.Seen.Last().Request.Headers;
				// "3 two  " traces as X-A taking its later value 3 and X-B trimmed to two, while
				// X-Old and the colonless line give empty values because the block replaced the
				// original headers.
				Assert.Equal("3 two  ", $"{headers["X-A"]} {headers["X-B"]} {headers["X-Old"]} {headers["no colon"]}");
			});
		}
	}
}
