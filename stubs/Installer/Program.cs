// Stand-in for the WebView2 runtime installer, which installs a Windows-only browser: it installs
// nothing and reports success. See README.md.
static class Program
{
	static int Main()
	{
		System.Console.WriteLine("WebView2 runtime stand-in: nothing to install.");
		return 0;
	}
}
