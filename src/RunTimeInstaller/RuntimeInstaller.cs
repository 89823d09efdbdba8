/*
 * Downloads an installer to a local path and runs it, reporting success as a bool and logging any
 * exception's message instead of throwing.
 */
using System;
using System.Net;
using System.Diagnostics;
using PInvoke;

namespace claedge.RunTimeInstaller
{
	public class RuntimeInstaller
	{
		public static bool DownloadRuntime(string uri, string file)
		{
			try
			{
				// This setting is process-wide and limits later connections to TLS 1.1 and 1.2.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
				using (WebClient client = new WebClient())
				{
					client.DownloadFile(uri, file);
				}
				return true;
			}
			catch (Exception err)
			{
				PInvoker.DebugInfo(string.Format("Downloading WebView 2 Runtime ({0} => {1}) failed: {2}", uri, file, err.Message));
			}
			return false;
		}

		public static bool InstallRuntime(string file)
		{
			try
			{
				using (Process process = Process.Start(file))
				{
					// True only means the process ended; its exit code is not read.
					process.WaitForExit();
				}
				return true;
			}
			catch (Exception err)
			{
				PInvoker.DebugInfo(string.Format("Installing WebView 2 Runtime {0} failed: {1}", file, err.Message));
			}
			return false;
		}
	}
}
