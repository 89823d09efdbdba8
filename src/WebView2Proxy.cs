/*
 * Wraps a UserControl in the generic ControlProxy base and adds nothing of its own.
 */
using Microsoft.Web.WebView2.WinForms;
using PInvoke;
using System.Windows.Forms;

namespace claedge
{
	class WebView2Proxy : ControlProxy<UserControl>
	{
		public WebView2Proxy(UserControl uc) : base(uc) { }
	}
}
