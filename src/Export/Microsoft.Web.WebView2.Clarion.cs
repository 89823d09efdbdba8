/*
 * Lets an unmanaged host drive WebView2 browser controls through a flat set of static exports,
 * each keyed by an integer instance id. A static dictionary maps each id to a ClaEdge.
 * InitEdgeWithOptions builds and registers an instance, and KillEdge unregisters and disposes it.
 * Nearly every other export looks the id up through GetEdge and forwards the call. For an unknown
 * id these exports do nothing, or return a fixed default such as false, an empty string, null or
 * 1. Two exports need no instance: one checks the installed Runtime against a minimum version, and
 * one downloads and runs the Runtime installer.
 */
#pragma warning disable CA1401 // P/Invokes should not be visible
#pragma warning disable CA1707 // Identifiers should not contain underscores
#pragma warning disable CA1060 // Move WebView2.Creator's P/Invokes to NativeMethods.cs
namespace claedge.Export
{
	using System;
	using System.Collections.Generic;
	using Microsoft.Web.WebView2.Core;
	using SysExcept = System.Exception;
	using claedge.Utilities;
	using System.Drawing;
	using Microsoft.Web.WebView2.WinForms;
	using System.Threading.Tasks;
	using System.Collections.Concurrent;
	using System.Runtime.InteropServices;
	using KnownFolders;
	using System.IO;
	using PInvoke;
	using claedge.RunTimeInstaller;

	/// <summary>
	/// Class that manages WebView2
	/// </summary>
	public class ClaEdgeExp
	{
		// This info is derived from WebView2Loader.dll and must be updated when
		// that binary is updated. The minimum version is the WebView2 Runtime version
		// no matter whether we are planning to initialized WebView2 based on Evergreen
		// or fixed version Runtime.
		// https://docs.microsoft.com/en-us/microsoft-edge/webview2/reference/cpp/webview2-idl#createcorewebview2controller

		private static Dictionary<int, ClaEdge> activeEdges = new Dictionary<int, ClaEdge>();
		/// <summary>
		/// Lower bound passed to CoreWebView2Environment.CompareBrowserVersions in
		/// IsWebView2RuntimeInstalled. Raising it makes any installed Runtime below the new value
		/// report errReason 1.
		/// </summary>
		private static readonly string minimalSupportedBrowserVersion = "91.0.864.37";

		/// <summary>
		/// Sets the address of the callback function for NavigationStarting
		/// </summary>
		/// <param name="claInst"></param>
		/// <param name="funcAddr"></param>
		public static void SetNavigationStartingCallback(int claInst, int funcAddr)
		{
			// Each callback setter passes the host's function address through as an int to the
			// matching ClaEdge setter. The lookup uses the null-conditional operator, so a setter
			// called before InitEdgeWithOptions registers the id, or after KillEdge, is silently
			// dropped. Callbacks therefore have to be set again for every new instance.
			GetEdge(claInst)?.SetNavigationStartingCallback(funcAddr);
		}

		/// <summary>
		/// Sets the address of the callback function for NavigationCompleted
		/// </summary>
		/// <param name="claInst"></param>
		/// <param name="funcAddr"></param>
		public static void SetNavigationCompletedCallback(int claInst, int funcAddr)
		{
			// Same pattern as the other setters: an unknown id is ignored, and the address is
			// stored only on the instance registered under claInst.
			GetEdge(claInst)?.SetNavigationCompletedCallback(funcAddr);
		}

		/// <summary>
		/// Sets the address of the callback function for WebMessageStringReceived
		/// </summary>
		/// <param name="claInst"></param>
		/// <param name="funcAddr"></param>
		public static void SetWebMessageStringReceivedCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetWebMessageStringReceivedCallback(funcAddr);
		}

		/// <summary>
		/// Sets the address of the callback function for WebMessageJsonReceived
		/// </summary>
		/// <param name="claInst"></param>
		/// <param name="funcAddr"></param>
		public static void SetWebMessageJsonReceivedCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetWebMessageJsonReceivedCallback(funcAddr);
		}
		/// <summary>
		/// Sets the address of the callback function for DocumentTitleChanged
		/// </summary>
		/// <param name="claInst"></param>
		/// <param name="funcAddr"></param>
		public static void SetDocumentTitleChangedCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetDocumentTitleChangedCallback(funcAddr);
		}

		/// <summary>
		/// Sets the address of the callback function for HistoryChanged
		/// </summary>
		/// <param name="claInst"></param>
		/// <param name="funcAddr"></param>
		public static void SetHistoryChangedCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetHistoryChangedCallback(funcAddr);
		}

		/// <summary>
		/// Sets the address of the callback function for ScriptResult
		/// </summary>
		/// <param name="claInst"></param>
		/// <param name="funcAddr"></param>
		public static void SetScriptResultCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetScriptResultCallback(funcAddr);
		}

		/// <summary>
		/// Sets the address of the callback function for KeyDown
		/// </summary>
		/// <param name="claInst"></param>
		/// <param name="funcAddr"></param>
		public static void SetKeyDownCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetKeyDownCallback(funcAddr);
		}

		/// <summary>
		/// Sets the address of the callback function for KeyUp
		/// </summary>
		/// <param name="claInst"></param>
		/// <param name="funcAddr"></param>
		public static void SetKeyUpCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetKeyUpCallback(funcAddr);
		}

		/// <summary>
		/// This setter and the ones below follow the same forwarding rule as the documented setters
		/// above: look up the id, then forward the address or do nothing.
		/// </summary>
		public static void SetDevToolsProtocolMethodResultCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetDevToolsProtocolMethodResultCallback(funcAddr);
		}

		public static void SetScriptDialogOpeningCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetScriptDialogOpeningCallback(funcAddr);
		}

		public static void SetFrameNavigationStartingCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetFrameNavigationStartingCallback(funcAddr);
		}

		/// <summary>
		/// The exported name differs from the ClaEdge method it forwards to
		/// (SetFrameNavigationCompletedCallback). A host must bind the export by the name written
		/// here.
		/// </summary>
		public static void SeFrameNavigationCompletedCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetFrameNavigationCompletedCallback(funcAddr);
		}

		public static void SetProcessFailedCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetProcessFailedCallback(funcAddr);
		}

		public static void SetSourceChangedCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetSourceChangedCallback(funcAddr);
		}

		public static void SetContentLoadingCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetContentLoadingCallback(funcAddr);
		}

		public static void SetNewWindowRequestedCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetNewWindowRequestedCallback(funcAddr);
		}

		public static void SetContainsFullScreenElementChangedCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetContainsFullScreenElementChangedCallback(funcAddr);
		}
		/// <summary>
		/// An address registered here is stored on the edge. Which requests actually arrive also
		/// depends on the filters added through AddWebResourceRequestedFilter.
		/// </summary>
		public static void SetWebResourceRequestedCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetWebResourceRequestedCallback(funcAddr);
		}

		public static void SetWindowCloseRequestedCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetWindowCloseRequestedCallback(funcAddr);
		}

		public static void SetPermissionRequestedCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetPermissionRequestedCallback(funcAddr);
		}

		public static void SetDOMContentLoadedCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetDOMContentLoadedCallback(funcAddr);
		}

		public static void SetWebResourceResponseReceivedCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetWebResourceResponseReceivedCallback(funcAddr);
		}

		public static void SetDownloadStartingCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetDownloadStartingCallback(funcAddr);
		}

		public static void SetDownloadBytesReceivedChangedCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetDownloadBytesReceivedChangedCallback(funcAddr);
		}

		public static void SetDownloadStateChangedCallback(int claInst, int funcAddr)
		{
			GetEdge(claInst)?.SetDownloadStateChangedCallback(funcAddr);
		}

		/// <summary>
		/// Central lookup used by every instance export. It returns null for an id that was never
		/// registered or has already been removed by KillEdge, and the callers turn that null into
		/// a no-op or a default value.
		/// </summary>
		internal static ClaEdge GetEdge(int claInst)
		{
			if (activeEdges.ContainsKey(claInst))
			{
				return activeEdges[claInst];
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Verify whether a WebView 2 Runtime of at least the minimal supported version is available
		/// </summary>
		/// <param name="browserExecutableFolder"></param>
		/// <param name="errReason">0 for no error, 1 for installed Runtime version older than the minimal supported version, 2 for Runtime not found, 3 for WebView DLL not found, 4 for any other error.</param>
		/// <returns>true if a supported Runtime is available, otherwise false.</returns>
		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool IsWebView2RuntimeInstalled([MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string browserExecutableFolder, out int errReason)
		{
			// The out parameter is set before the try, so the success path reports 0 unless the
			// version check below changes it.
			errReason = 0;
			try
			{
				// Asks the WebView2 loader which Runtime version is available for the given
				// folder. A missing Runtime or a missing loader DLL surfaces as one of the
				// exceptions caught below rather than as a return value.
				string initializedVersion = CoreWebView2Environment.GetAvailableBrowserVersionString(browserExecutableFolder);
				// A negative result means the available version is older than the minimum. An
				// available version equal to the minimum gives 0 and passes the check.
				int compareResult = CoreWebView2Environment.CompareBrowserVersions(initializedVersion, minimalSupportedBrowserVersion);
				if (compareResult < 0)
				{
					// Only the too-old case changes errReason inside the try, so a passing check
					// leaves it at 0.
					errReason = 1;
					PInvoker.DebugInfo($"IsWebView2RuntimeInstalled{browserExecutableFolder} failed: installed version {initializedVersion}, minimal supported version {minimalSupportedBrowserVersion}");
				}
				// The boolean result and errReason agree: true comes with 0, false with 1 here, or
				// 2, 3 or 4 from the handlers.
				return compareResult >= 0;
			}
			catch (WebView2RuntimeNotFoundException e)
			{
				// The specific handlers must come before the System.Exception handler: C# rejects
				// a catch for a derived type placed after a catch for its base.
				PInvoker.DebugInfo($"IsWebView2RuntimeInstalled({browserExecutableFolder}) failed: {e}");
				errReason = 2;
				return false;
			}
			catch(DllNotFoundException e)
			{
				PInvoker.DebugInfo($"IsWebView2RuntimeInstalled({browserExecutableFolder}) failed: {e}");
				errReason = 3;
				return false;
			}
			catch (SysExcept e)
			{
				// Any other failure, whatever its type, is reported as errReason 4 after being
				// logged.
				PInvoker.DebugInfo($"IsWebView2RuntimeInstalled({browserExecutableFolder}) failed: {e}");
				errReason = 4;
				return false;
			}
		}

		public static void InitEdgeWithOptions(int claInst, int whwnd, int rhwnd, int initializationCompletedCallbackAddr, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string browserExecutableFolder, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string userDataFolder, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string language, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string additionalBrowserArguments)
		{
			// Stays null unless at least one creation setting is given, and null is passed to
			// ClaEdge unchanged in that case.
			CoreWebView2CreationProperties creationProperties = null;

			// Example: a call with only additionalBrowserArguments set, and the other three
			// strings empty or null, builds no creation properties. The arguments are still passed
			// to ClaEdge as a separate parameter.
			if (!string.IsNullOrEmpty(browserExecutableFolder) || !string.IsNullOrEmpty(userDataFolder) || !string.IsNullOrEmpty(language))
			{
				creationProperties = new CoreWebView2CreationProperties 
				{
					BrowserExecutableFolder = browserExecutableFolder,
					UserDataFolder = userDataFolder,
					Language = language
				};
			}

			// The constructor receives the completion callback address at creation time, unlike
			// the event callbacks, which can only be set once the id is registered.
			var edge = new ClaEdge(claInst, initializationCompletedCallbackAddr, creationProperties, additionalBrowserArguments);
			// Dictionary.Add throws ArgumentException when claInst is already registered. An id
			// must be released with KillEdge before it can be initialized again.
			activeEdges.Add(claInst, edge);
			// The edge is registered before it is attached to its parent, so GetEdge can already
			// find it while SetParentControl runs.
			edge.SetParentControl(whwnd, rhwnd);
		}

		/// <summary>
		/// Kills the specified instance of WebView2
		/// </summary>
		/// <param name="claInst">Instance to kill</param>
		public static void KillEdge(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				// The entry is removed before DisposeIt runs, so any export called with this id
				// during or after disposal finds nothing and does nothing. Killing an unknown id,
				// or killing the same id twice, has no effect.
				activeEdges.Remove(claInst);
				edge.DisposeIt();
			}
		}

		/// <summary>
		/// Gets the WebUi source from the WebView2 
		/// </summary>
		/// <param name="claInst">Instance to check</param>
		/// <returns>Returns the WebUri as a string</returns>
		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
		public static string GetSource(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.GetSource();
			}
			else
			{
				// An unknown id yields an empty string, which the host cannot tell apart from an
				// edge whose source is empty.
				return string.Empty;
			}
		}

		public static void SetSource(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string uri)
		{
			GetEdge(claInst)?.SetSource(uri);
		}

		public static void Navigate(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string uri)
		{
			GetEdge(claInst)?.Navigate(uri);
		}

		public static void NavigateWithWebResourceRequest(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string uri, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string method, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string postData, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string headers)
		{
			// All four strings go to ClaEdge as given; how method, postData and headers are parsed
			// is left to ClaEdge.NavigateWithWebResourceRequest.
			GetEdge(claInst)?.NavigateWithWebResourceRequest(uri, method, postData, headers);
		}

		public static void GoForward(int claInst)
		{
			GetEdge(claInst)?.GoForward();
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool CanGoForward(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.CanGoForward();
			}
			else
			{
				// The navigation queries report false for an unknown id, the same value as an edge
				// with no history in that direction.
				return false;
			}
		}

		public static void GoBack(int claInst)
		{
			GetEdge(claInst)?.GoBack();
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool CanGoBack(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.CanGoBack();
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// The flag is marshalled as a one-byte boolean, matching the I1 used by every bool
		/// parameter and return in these exports.
		/// </summary>
		public static void SetVisible(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]bool visible)
		{
			GetEdge(claInst)?.SetVisible(visible);
		}

		public static void SetFocus(int claInst)
		{
			GetEdge(claInst)?.SetFocus();
		}

		public static void Reload(int claInst)
		{
			GetEdge(claInst)?.Reload();
		}

		public static void Stop(int claInst)
		{
			GetEdge(claInst)?.Stop();
		}

		public static void NavigateToString(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string htmlContent)
		{
			GetEdge(claInst)?.NavigateToString(htmlContent);
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.R8)]
		public static double GetZoomFactor(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.GetZoomFactor();
			}
			else
			{
				// An unknown id reports a zoom factor of 1, the same value an unscaled view would
				// report.
				return 1;
			}
		}

		public static void SetZoomFactor(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.R8)] double zoomFactor)
		{
			GetEdge(claInst)?.SetZoomFactor(zoomFactor);
		}
		
		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
		public static string DocumentTitle(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.DocumentTitle();
			}
			else
			{
				return string.Empty;
			}
		}
		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool ContainsFullScreenElement(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.ContainsFullScreenElement();
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Forwarded without waiting for completion; nothing is returned to the host.
		/// </summary>
		public static void AddScriptToExecuteOnDocumentCreatedAsync(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string javaScript)
		{
			GetEdge(claInst)?.AddScriptToExecuteOnDocumentCreatedAsync(javaScript);
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
		public static string ExecuteScript(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string javaScript, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool unescapeResult)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.ExecuteScript(javaScript, unescapeResult);
			}
			else
			{
				// Unlike GetSource and DocumentTitle, which return an empty string for an unknown
				// id, this export returns null.
				return null;
			}
		}

		public static void ExecuteScriptAsync(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string javaScript)
		{
			GetEdge(claInst)?.ExecuteScriptAsync(javaScript);
		}

		/// <summary>
		/// Passes the script name and the unescape flag together with the script. Nothing is
		/// returned here.
		/// </summary>
		public static void ExecuteScriptAsyncWithResult(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string scriptName, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string javaScript, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool unescapeResult)
		{
			GetEdge(claInst)?.ExecuteScriptAsyncWithResult(scriptName, javaScript, unescapeResult);
		}

		public static void PostWebMessageAsJson(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string webMessageAsJson)
		{
			GetEdge(claInst)?.PostWebMessageAsJson(webMessageAsJson);
		}

		public static void PostWebMessageAsString(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string webMessageAsString)
		{
			GetEdge(claInst)?.PostWebMessageAsString(webMessageAsString);
		}

		public static void CallDevToolsProtocolMethodAsync(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string methodName, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string parametersAsJson)
		{
			GetEdge(claInst)?.CallDevToolsProtocolMethodAsync(methodName, parametersAsJson);
		}

		/// <summary>
		/// Every Get export for a settings flag returns false when the id is unknown, so a false
		/// reading cannot distinguish a disabled setting from a missing instance.
		/// </summary>
		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool GetIsScriptEnabled(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.IsScriptEnabled;
			}
			else
			{
				return false;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static void SetIsScriptEnabled(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool val)
		{
			// Setting exports store nothing when the id is unknown. A flag cannot be set before
			// InitEdgeWithOptions registers the instance, and it is lost once KillEdge removes it.
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				edge.IsScriptEnabled = val;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool GetIsWebMessageEnabled(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.IsWebMessageEnabled;
			}
			else
			{
				return false;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static void SetIsWebMessageEnabled(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool val)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				edge.IsWebMessageEnabled = val;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool GetAreDefaultScriptDialogsEnabled(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.AreDefaultScriptDialogsEnabled;
			}
			else
			{
				return false;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static void SetAreDefaultScriptDialogsEnabled(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool val)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				edge.AreDefaultScriptDialogsEnabled = val;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool GetIsStatusBarEnabled(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.IsStatusBarEnabled;
			}
			else
			{
				return false;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static void SetIsStatusBarEnabled(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool val)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				edge.IsStatusBarEnabled = val;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool GetAreDevToolsEnabled(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.AreDevToolsEnabled;
			}
			else
			{
				return false;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static void SetAreDevToolsEnabled(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool val)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				edge.AreDevToolsEnabled = val;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool GetAreDefaultContextMenusEnabled(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.AreDefaultContextMenusEnabled;
			}
			else
			{
				return false;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static void SetAreDefaultContextMenusEnabled(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool val)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				edge.AreDefaultContextMenusEnabled = val;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool GetAreHostObjectsAllowed(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.AreHostObjectsAllowed;
			}
			else
			{
				return false;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static void SetAreHostObjectsAllowed(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool val)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				edge.AreHostObjectsAllowed = val;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool GetIsZoomControlEnabled(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.IsZoomControlEnabled;
			}
			else
			{
				return false;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static void SetIsZoomControlEnabled(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool val)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				edge.IsZoomControlEnabled = val;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool GetIsBuiltInErrorPageEnabled(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.IsBuiltInErrorPageEnabled;
			}
			else
			{
				return false;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static void SetIsBuiltInErrorPageEnabled(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool val)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				edge.IsBuiltInErrorPageEnabled = val;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool GetIsPinchZoomEnabled(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.IsPinchZoomEnabled;
			}
			else
			{
				return false;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static void SetIsPinchZoomEnabled(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool val)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				edge.IsPinchZoomEnabled = val;
			}
		}

		/// <summary>
		/// The exported name ends in a doubled letter while the matching setter does not. Hosts
		/// must bind each export by its exact name.
		/// </summary>
		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool GetIsPasswordAutosaveEnabledd(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.IsPasswordAutosaveEnabled;
			}
			else
			{
				return false;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static void SetIsPasswordAutosaveEnabled(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool val)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				edge.IsPasswordAutosaveEnabled = val;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool GetIsGeneralAutofillEnabled(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.IsGeneralAutofillEnabled;
			}
			else
			{
				return false;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static void SetIsGeneralAutofillEnabled(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool val)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				edge.IsGeneralAutofillEnabled = val;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool GetAreBrowserAcceleratorKeysEnabled(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.AreBrowserAcceleratorKeysEnabled;
			}
			else
			{
				return false;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static void SetAreBrowserAcceleratorKeysEnabled(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool val)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				edge.AreBrowserAcceleratorKeysEnabled = val;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool DownloadAndInstallRuntime([MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string uri)
		{
			// The installer always goes to the same file name in the user's Downloads folder. The
			// type is written as KnownFolders.KnownFolders because the imported namespace has the
			// same name as the class.
			string installerPath = Path.Combine(KnownFolders.KnownFolders.GetPath(KnownFolder.Downloads), "webview2runtime.exe");
			// Any file left from an earlier run is deleted first. If deletion throws, the method
			// logs the error and returns false without downloading.
			if (File.Exists(installerPath))
			{
				try
				{
					File.Delete(installerPath);
				}
				catch(SysExcept e)
				{
					PInvoker.DebugInfo($"Deleting old WebView 2 RUntime installer {installerPath} failed: {e.Message}");
					return false;
				}
			}

			// The installer runs only after a successful download, and the result of the install
			// becomes the result of this export. A failed download returns false.
			if(RuntimeInstaller.DownloadRuntime(uri, installerPath))
			{
				return RuntimeInstaller.InstallRuntime(installerPath);
			}

			return false;
		}

		public static void AddWebResourceRequestedFilter(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string uri, int resourceContext)
		{
			// The resource context arrives as a plain int and is forwarded unconverted, unlike the
			// access kind in SetVirtualHostNameToFolderMapping, which is cast here.
			GetEdge(claInst)?.AddWebResourceRequestedFilter(uri, resourceContext);
		}

		/// <summary>
		/// The object is marshalled as IDispatch, so the host must pass a COM automation object,
		/// which is handed to the edge under the given script name.
		/// </summary>
		public static void AddHostObjectToScript(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string name, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] Object rawObject)
		{
			GetEdge(claInst)?.AddHostObjectToScript(name, rawObject);
		}

		public static void SetVirtualHostNameToFolderMapping(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string hostName, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string folderPath, int accessKind)
		{
			// The host's integer is cast straight to CoreWebView2HostResourceAccessKind with no
			// range check, so the host has to use that enum's numeric values.
			GetEdge(claInst)?.SetVirtualHostNameToFolderMapping(hostName, folderPath, (CoreWebView2HostResourceAccessKind)accessKind);
		}

		public static void ClearVirtualHostNameToFolderMapping(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string hostName)
		{
			GetEdge(claInst)?.ClearVirtualHostNameToFolderMapping(hostName);
		}

		public static void SetDefaultBackgroundColor(int claInst, int abgr)
		{
			// The packed colour is converted before the instance lookup, so the conversion runs
			// even when claInst is unknown. The result is then discarded.
			Color rgba = Utils.FromABGR(abgr);
			GetEdge(claInst)?.SetDefaultBackgroundColor(rgba);
		}

		public static void Suspend(int claInst)
		{
			GetEdge(claInst)?.Suspend();
		}

		public static void Resume(int claInst)
		{
			GetEdge(claInst)?.Resume();
		}

		/// <summary>
		/// An unknown id reports not suspended, the same answer as a live instance that is running.
		/// </summary>
		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool IsSuspended(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.IsSuspended;
			}
			else
			{
				return false;
			}
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
		public static bool GetIsWebResponseContentEnabled(int claInst)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				return edge.IsWebResponseContentEnabled;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Like the other setters, this is dropped for an unknown id. Unlike them, it has no return
		/// attribute and its flag parameter is named enable.
		/// </summary>
		public static void SetIsWebResponseContentEnabled(int claInst, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool enable)
		{
			var edge = GetEdge(claInst);
			if (edge != null)
			{
				edge.IsWebResponseContentEnabled = enable;
			}
		}
	}
}
