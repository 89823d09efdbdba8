/*
 * Blocks until a string task finishes while still pumping Windows Forms messages, then returns its
 * result, its exception message if it faulted, or an empty string if it was canceled.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using PInvoke;

namespace claedge.AsyncHelpers
{
	public static class SyncHelper
	{
		public static string CustomWait(this Task<string> task)
		{
			PInvoker.DebugInfo("CustomWait Start");
			string result = string.Empty;
			if (task.Status == TaskStatus.RanToCompletion)
			{
				result = task.Result;
				PInvoker.DebugInfo(string.Format("CustomWait(IsCompleted 1) result = {0}", result));
				return result;
			}
			if (task.IsFaulted)
			{
				PInvoker.DebugInfo(string.Format("CustomWait(IsFaulted 1) result = {0}", result));
				result = task.Exception.Message;
				return result;
			}
			bool doContinue = true;
			// The continuation clears doContinue once the task settles, which ends the polling
			// loop below.
			task.ContinueWith((t) =>
			{
				if (task.IsFaulted)
				{
					result = task.Exception.Message;
				}
				else if (!task.IsCanceled)
				{
					result = task.Result;
				}
				doContinue = false;
			});

			while(doContinue)
			{
				// Sleeping 20 ms between DoEvents calls keeps the wait from spinning while the UI
				// stays responsive.
				Thread.Sleep(20);
				System.Windows.Forms.Application.DoEvents();
			}
			PInvoker.DebugInfo(string.Format("CustomWait(2) result = {0}", result));
			return result;

		}
	}
}
