// Stand-in for the WebView2 SDK's WinForms control. The real runtime is a Windows-only browser; this
// control renders nothing and hands its work to CoreWebView2. See README.md.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
	public class CoreWebView2CreationProperties
	{
		public string BrowserExecutableFolder { get; set; }
		public string UserDataFolder { get; set; }
		public string Language { get; set; }
	}

	public class WebView2 : Control
	{
		private Uri pendingSource;

		public WebView2()
		{
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			BackColor = Color.White;
		}

		public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
		public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
		public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

		public CoreWebView2CreationProperties CreationProperties { get; set; }
		public CoreWebView2 CoreWebView2 { get; private set; }
		/// <summary>
		/// This stub only stores ZoomFactor and renders nothing with it, unlike the real control,
		/// which passes it to its browser controller.
		/// </summary>
		public double ZoomFactor { get; set; } = 1.0;

		public Color DefaultBackgroundColor
		{
			get { return BackColor; }
			set { BackColor = value; }
		}

		public Uri Source
		{
			get { return CoreWebView2 != null ? new Uri(CoreWebView2.Source) : pendingSource; }
			set
			{
				if (CoreWebView2 != null)
				{
					CoreWebView2.Navigate(value.AbsoluteUri);
				}
				else
				{
					// Before initialization this stub only keeps the address until
					// EnsureCoreWebView2Async runs, whereas the real control starts initialization
					// itself when Source is set.
					pendingSource = value;
				}
			}
		}

		public bool CanGoBack => CoreWebView2 != null && CoreWebView2.CanGoBack;
		public bool CanGoForward => CoreWebView2 != null && CoreWebView2.CanGoForward;
		public void GoBack() => CoreWebView2.GoBack();
		public void GoForward() => CoreWebView2.GoForward();
		public void Reload() => CoreWebView2.Reload();
		public void Stop() => CoreWebView2.Stop();
		public void NavigateToString(string htmlContent) => CoreWebView2.NavigateToString(htmlContent);
		public Task<string> ExecuteScriptAsync(string script) => CoreWebView2.ExecuteScriptAsync(script);

		public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
		{
			await Task.Yield();
			if (CoreWebView2 != null)
			{
				return;
			}
			try
			{
				environment = environment ?? await CoreWebView2Environment.CreateAsync(CreationProperties?.BrowserExecutableFolder, CreationProperties?.UserDataFolder, new CoreWebView2EnvironmentOptions(language: CreationProperties?.Language));
			}
			catch (Exception e)
			{
				CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs { InitializationException = e });
				throw;
			}
			CoreWebView2 = new CoreWebView2(this, environment);
			CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
			if (pendingSource != null)
			{
				Source = pendingSource;
			}
		}

		internal void OnNavigationStarting(CoreWebView2NavigationStartingEventArgs e) => NavigationStarting?.Invoke(this, e);
		internal void OnNavigationCompleted(CoreWebView2NavigationCompletedEventArgs e) => NavigationCompleted?.Invoke(this, e);

		protected override void Dispose(bool disposing)
		{
			if (CoreWebView2 != null)
			{
				CoreWebView2.Closed = true;
			}
			base.Dispose(disposing);
		}
	}
}
