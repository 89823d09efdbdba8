// Example host: does what a Clarion window does with the library, and prints a line a callback.
// Usage: Example <address>
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using claedge;
using claedge.Export;

static class Program
{
	const int claInst = 1;
	static string address;
	// Kept in fields, so that the addresses handed to the library stay valid. Static methods: under
	// 64-bit Mono only their addresses fit into the int a host passes.
	static readonly ClaEdge.ClaCoreWebView2InitializationCompleted initialized = Initialized;
	static readonly ClaEdge.ClaNavigationCompleted navigationCompleted = NavigationCompleted;
	static readonly ClaEdge.ClaDocumentTitleChanged documentTitleChanged = DocumentTitleChanged;

	static int Address(Delegate callback) => (int)Marshal.GetFunctionPointerForDelegate(callback);

	[STAThread]
	static void Main(string[] args)
	{
		address = args.Length > 0 ? args[0] : "about:blank";
		var window = new Form { Text = "ClaEdge example", Width = 800, Height = 600 };
		var region = new Panel { Dock = DockStyle.Fill };
		window.Controls.Add(region);
		window.Load += (sender, e) =>
		{
			bool installed = ClaEdgeExp.IsWebView2RuntimeInstalled(null, out int errReason);
			Console.WriteLine($"IsWebView2RuntimeInstalled {installed} {errReason}");
			ClaEdgeExp.InitEdgeWithOptions(claInst, (int)window.Handle, (int)region.Handle, Address(initialized), null, null, null, null);
		};
		window.FormClosed += (sender, e) => ClaEdgeExp.KillEdge(claInst);
		Application.Run(window);
	}

	static void Initialized(int inst)
	{
		Console.WriteLine($"Initialized {inst}");
		ClaEdgeExp.SetNavigationCompletedCallback(inst, Address(navigationCompleted));
		ClaEdgeExp.SetDocumentTitleChangedCallback(inst, Address(documentTitleChanged));
		ClaEdgeExp.SetSource(inst, address);
	}

	static void NavigationCompleted(int inst, bool isSuccess, int webErrorStatus)
	{
		Console.WriteLine($"NavigationCompleted {isSuccess} {webErrorStatus} {ClaEdgeExp.GetSource(inst)}");
	}

	static void DocumentTitleChanged(int inst)
	{
		Console.WriteLine($"DocumentTitleChanged {ClaEdgeExp.DocumentTitle(inst)}");
	}
}
