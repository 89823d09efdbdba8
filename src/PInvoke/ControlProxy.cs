using System;
using System.Windows.Forms;

namespace PInvoke
{
	/// <summary>
	/// Puts a control into a region of the host's window, filling it, and passes the focus the
	/// region receives on to the browser window.
	/// </summary>
	public class ControlProxy<T> where T : Control
	{
		private readonly T control;
		private IntPtr webViewHandle = IntPtr.Zero;

		public ControlProxy(T control)
		{
			this.control = control;
		}

		public void SetParent(int whwnd, int rhwnd)
		{
			Control region = Control.FromHandle(new IntPtr(rhwnd));
			control.Dock = DockStyle.Fill;
			control.Parent = region;
			region.GotFocus += (sender, e) => PInvoker.InnerFocus(webViewHandle);
		}

		public void SetWebViewHandle(IntPtr handle)
		{
			webViewHandle = handle;
		}
	}
}
