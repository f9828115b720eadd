/*
 * Clears browser data in two ways: deleting a table group from a WebCache database file, or
 * running InetCpl.cpl,ClearMyTracksByProcess through RunDll32. Each WebCache deletion stops and
 * disables the Wininet CacheTask, ends dllhost processes, deletes through ESENTHelper, then
 * enables and runs the task again. If the task cannot be disabled, nothing is deleted. Each
 * CleanUp method passes a flag value to IEClearMyTracksByProcess, which adds bits chosen by the
 * ntdll.dll product version, hides the dialog RunDll32 shows and waits for it to exit.
 */
#region

using Microsoft.Win32.TaskScheduler;
using Microsoft.Win32;
using MelsaRa.Shared.Lib.Native;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using SysProcess = System.Diagnostics.Process;
using Task = Microsoft.Win32.TaskScheduler.Task;

#endregion

namespace MelsaRa.SafeErase.Function.Browser.WebCache
{
    public class IEHelper
    {
		#region "Private Member"

		public static Version RetrieveIEVersion()
		{
			// Stays 0.0 if the key is missing, or if neither svcVersion nor Version exists or
			// parses, since the Version constructor then throws and the catch returns this
			// default.
			var retVal = new Version(0, 0);
			try
			{
				var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer");
				if (key != null)
				{
					var value = new Version(key.GetValue("svcVersion")?.ToString() ?? key.GetValue("Version")?.ToString());
					retVal = value;
				}
				if (Environment.Is64BitOperatingSystem &&
				    Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WoW6432Node\Microsoft\Internet Explorer") != null)
				{
					if (key != null)
					{
						var value = new Version(key.GetValue("svcVersion")?.ToString() ?? key.GetValue("Version")?.ToString());
						retVal = value;
					}
				}
				return retVal;
			}
			catch(Exception)
			{
				// ignored
			}
			return retVal;
		}

		public static int DelCookiesFromWebCacheV01(string filename,  ServiceInterface._LogFunc logFunc)
		{
			// Stays 1 when the task cannot be ended, so the database is not touched; otherwise it
			// holds what DeleteTablesFromDB returns.
			int status = 1;
			if(EndEdgeTask())
			{
				EndDllHostProcesses();
				status = ESENTHelper.DeleteTablesFromDB(filename, "Cookie", logFunc);
				// Runs whatever status the deletion returned; only an exception from
				// DeleteTablesFromDB skips it, and the task then stays disabled.
				StartEdgeTask();
			}
			else
			{
				logFunc("EdgeTask could not be ended");
			}
			
			return status;
		}

		public static bool EndEdgeTask()
		{
			// Any exception while getting, stopping or disabling the task gives false; true needs
			// the task to read back as Disabled.
			try
			{
				var val = false;
					Task problemReportsTask =  TaskService.Instance.GetTask(@"\Microsoft\Windows\Wininet\CacheTask");
				problemReportsTask.Stop();
				problemReportsTask.Enabled = false;
				
				if(problemReportsTask.State == TaskState.Disabled)
					val = true;
				return val;
			}
			catch
			{
				return false;
			}
		}
		
		public static int DelHistoryFromWebCacheV01( string filename, ServiceInterface._LogFunc logFunc)
		{
			int status = 1;
			if(EndEdgeTask())
			{
				EndDllHostProcesses();
				status = ESENTHelper.DeleteTablesFromDB(filename, "Blob", logFunc);
				StartEdgeTask();
			}
			return status;
		}

		/// <summary>
		/// Ends every dllhost process, so none holds the WebCache database open. A process that
		/// cannot be ended (protected, or already gone) is passed over.
		/// </summary>
		private static void EndDllHostProcesses()
		{
			foreach(SysProcess proc in SysProcess.GetProcesses())
			{
				if(proc.ProcessName == "dllhost")
				{
					try
					{
						proc.Kill();
					}
					catch(Exception)
					{
						// ignored
					}
				}
			}
		}

		public static int DelCacheFromWebCacheV01(string filename, ServiceInterface._LogFunc logFunc)
		{
			int status = 1;
			if(EndEdgeTask())
			{
				EndDllHostProcesses();
				status = ESENTHelper.DeleteTablesFromDB(filename, "Cache", logFunc);
				StartEdgeTask();
			}
			return status;
		}

		public static bool StartEdgeTask()
		{
			try
			{
				var val = false;
				
				Task problemReportsTask =  TaskService.Instance.GetTask(@"\Microsoft\Windows\Wininet\CacheTask");
				// Undoes EndEdgeTask by enabling and running the task; every caller here ignores
				// the result.
				problemReportsTask.Enabled = true;
				problemReportsTask.Run();
				problemReportsTask.Dispose();
				if(problemReportsTask.IsActive)
					val = true;
				return val;
			}
			catch
			{
				return false;
			}
		}

		#region IE ClearMyTriacks

		/// <summary>
		/// Skips the run when checkIfIEIsInstalled is set and RetrieveIEVersion reports a major
		/// version below 8, which includes its 0.0 fallback. Any exception, including the
		/// NotSupportedException for an unmatched OS, is logged and nothing is started.
		/// </summary>
		private static void IEClearMyTracksByProcess(int bitFlags, bool checkIfIEIsInstalled = true)
		{
			FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory, "ntdll.dll"));

			try
			{
				if (checkIfIEIsInstalled)
				{
					if (RetrieveIEVersion().Major < 8)
						return;
				}
				// For example, CleanUpIECookies passes 2; with ntdll major 10 and OS minor 0 the
				// value becomes 2 | 0x800000 | 0x10000000 = 276824066.
				if (fvi.ProductMajorPart == 6 && Environment.OSVersion.Version.Minor != 0)
				{
					bitFlags = bitFlags | 0x100 | 0x10000;
				}
				else if (fvi.ProductMajorPart == 10 && Environment.OSVersion.Version.Minor == 0)
				{
					bitFlags = bitFlags | 0x800000 | 0x10000000;
				}
				else
					throw new NotSupportedException("OsNotSupported");

				string s = @"InetCpl.cpl,ClearMyTracksByProcess " + bitFlags;

				ProcessStartInfo processStartInfo = new ProcessStartInfo("RunDll32", s)
				{
					CreateNoWindow = true,
					WindowStyle = ProcessWindowStyle.Hidden,
					UseShellExecute = true
				};

				SysProcess process = SysProcess.Start(processStartInfo);

				// Polls with no delay until a window with a known caption is visible, hides it
				// with ShowWindow command 0 and stops polling; if RunDll32 exits first, HasExited
				// ends the loop.
				while (process != null && !process.HasExited)
				{
					IntPtr window = FindKnownBrowsingHistoryWindow();

					if (window != IntPtr.Zero && NativeMethods.IsWindowVisible(window))
					{
						NativeMethods.ShowWindow(window, 0);
						break;
					}
				}

				process?.WaitForExit();
			}
			catch (Exception ex)
			{
				Helper.LogException(ex);
			}
		}

		/// <summary>
		/// English caption first, then German; IntPtr.Zero when neither window exists.
		/// </summary>
		private static IntPtr FindKnownBrowsingHistoryWindow()
		{
			IntPtr window = NativeMethods.FindWindow(null, SharedGlobals.DeleteBrowsingHistoryWindowCaptionEN);
			if (window != IntPtr.Zero)
				return window;

			return NativeMethods.FindWindow(null, SharedGlobals.DeleteBrowsingHistoryWindowCaptionDE);
		}

		#region >= IE8

		public static void CleanUpIECookies()
		{
			IEClearMyTracksByProcess(2);
		}

		public static void CleanUpIETempFiles()
		{
			IEClearMyTracksByProcess(4104);
		}

		public static void CleanUpIEFormData()
		{
			IEClearMyTracksByProcess(16);
		}

		public static void CleanUpIEPasswords(bool checkIfIEIsInstalled = true)
		{
			IEClearMyTracksByProcess(32, checkIfIEIsInstalled);
		}

		public static void CleanUpIEBrowsingHistory()
		{
			IEClearMyTracksByProcess(193);
		}

		#endregion

		#region >= IE9.0
		
		/// <summary>
		/// Cleans up the IE Downloads List
		/// </summary>
		public static void CleanUpIEDownloads()
		{
			FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory, "ntdll.dll"));
			// Uses 512 from ntdll major 10 upward and 16384 for major 6; any other version does
			// nothing.
			if (fvi.ProductMajorPart >= 10)
			{
				IEClearMyTracksByProcess(512);
			}
			else
				if (fvi.ProductMajorPart == 6)
			{
				IEClearMyTracksByProcess(16384);
			}
		}

		#endregion

		#endregion

		#endregion
	}
}
