using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace PInvoke
{
	/// <summary>
	/// Debug output and focus of the browser window, through WinForms so that it works wherever
	/// WinForms does.
	/// </summary>
	public static class PInvoker
	{
		public static void DebugInfo(string message)
		{
			Trace.WriteLine(message, "ClaEdge");
		}

		public static void InnerFocus(IntPtr handle)
		{
			Control.FromHandle(handle)?.Focus();
		}

		public static bool HasFocus(IntPtr handle)
		{
			Control control = Control.FromHandle(handle);
			return control != null && control.ContainsFocus;
		}
	}
}
