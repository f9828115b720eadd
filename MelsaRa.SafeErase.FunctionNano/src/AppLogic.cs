/*
 * Static startup logic for the application. It runs a helper executable and waits for it before
 * initialising the service interface, configures logging and thread cultures, and records
 * command-line arguments. It uses a named mutex to allow one running instance and brings an
 * existing instance forward when there is one. Task instances are created through two background
 * workers, which share the creatingInstances flag through the pendingCreations counter: each
 * worker start increments it, each creation routine decrements it on success or failure, and the
 * flag clears when the count reaches zero.
 */
using Microsoft.Win32;
using MelsaRa.SafeErase.FunctionNano.FileAccess;
using MelsaRa.SafeErase.FunctionNano.Internet;
using MelsaRa.SafeErase.FunctionNano.Config;
using MelsaRa.SafeErase.FunctionNano.Configuration;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.ServiceProcess;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.FunctionNative;

namespace MelsaRa.SafeErase.FunctionNano
{
	public static class AppLogic
	{
		/// <summary>
		/// Created in CheckForPreviousInstance, named after the assembly title, and kept in a
		/// static field so the mutex is held for the life of the process.
		/// </summary>
		public static Mutex singleton;

		public static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;

		/// <summary>
		/// Set to false when another instance already holds the mutex, and to true only when this
		/// process gets the mutex and starts in silent mode.
		/// </summary>
		public static bool _closeMeWhenFinishClicked;

		public static bool UnhandledErrorShown;

		public static bool creatingInstances { get; set; }

		// Task creations still running; the last one to finish clears creatingInstances.
		private static int pendingCreations;

		public static BackgroundWorker backgroundWorker = new BackgroundWorker();
		public static BackgroundWorker backgroundWorkerInstances = new BackgroundWorker();

		#region ------------------------------ Constructor ---------------------------------------

		/// <summary>
		/// Runs OOSafeEraseUAC.exe from this assembly's own folder with /PING and the product name,
		/// and blocks until it exits, so InitInterface runs only after the helper has finished.
		/// </summary>
		public static void InitService(string productName)
		{
			string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string filepath = Path.Combine(path, "OOSafeEraseUAC.exe");
			string arguments = CommandLineArgs.AddParameter("/PING", productName);

			Process p = new Process()
			{
				StartInfo = { FileName = filepath, UseShellExecute = true, Arguments = arguments }
			};
			p.Start();
			p.WaitForExit();

			ServiceInterface.InitInterface();
		}

		public static void InitLogging()
		{
			ServiceInterface.SetLogging(SharedConfig.GlobalSettings.LogEnabled, SharedConfig.LoggingPath);
			ServiceInterface.WriteToLog(Environment.NewLine + "#################################### Start Log ############################################");
			ServiceInterface.WriteToLog("Init or Deinit Logging");

			// The disk image and engine logs are switched on or off to match the same LogEnabled
			// flag that was passed to SetLogging.
			if (SharedConfig.GlobalSettings.LogEnabled)
			{
				ServiceInterface.InitDiskImageBaseLog();
				ServiceInterface.InitQUALERIOEngineLog();
			}
			else
			{
				ServiceInterface.DeInitDiskImageBaseLog();
				ServiceInterface.DeInitQUALERIOEngineLog();
			}
		}

		public static void InitCulture()
		{
			ServiceInterface.WriteToLog("init culture");
			CultureInfo culture = SharedConfig.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = culture;
			Thread.CurrentThread.CurrentUICulture = culture;
			// Setting the default cultures as well means threads started later, such as the
			// background workers, use the same culture as the current thread.
			CultureInfo.DefaultThreadCurrentCulture = culture;
			CultureInfo.DefaultThreadCurrentUICulture = culture;
			ServiceInterface.WriteToLog("culture is " + Thread.CurrentThread.CurrentUICulture.DisplayName);
		}

		/// <summary>
		/// Stops at the first other process with the same name, restores its main window if it is
		/// minimised, and brings it to the foreground.
		/// </summary>
		public static bool ShowOtherInstance()
		{
			using (Process current = Process.GetCurrentProcess())
			{
				Process[] processesByName = Process.GetProcessesByName(current.ProcessName);
				foreach (Process process in processesByName)
				{
					if (current.Id != process.Id)
					{
						if (NativeMethods.IsIconic(process.MainWindowHandle))
						{
							NativeMethods.ShowWindowAsync(process.MainWindowHandle, NativeMethods.SW_RESTORE);
						}
						NativeMethods.SetForegroundWindow(process.MainWindowHandle);
						return true;
					}
				}
				return false;
			}
		}

		private static void WriteStartParameterToLog(string[] args)
		{
			if (args.Length == 0)
			{
				return;
			}
			ServiceInterface.WriteToLog("StartParameter start ");
			foreach (string param in args)
			{
				ServiceInterface.WriteToLog(param);
			}
			ServiceInterface.WriteToLog("StartParameter end");
		}

		public static void InitCommandLine()
		{
			CommandLineArgs.SetArgs(Environment.GetCommandLineArgs());
		}

		public static void LogCommandLine()
		{
			ServiceInterface.WriteToLog("init command line args");
			WriteStartParameterToLog(Environment.GetCommandLineArgs());
		}

		public static void StartAppWorker()
		{
			ServiceInterface.WriteToLog("Starte Backgroundworker");
			// The counter is incremented before RunWorkerAsync so it is positive before any
			// creation routine can decrement it. Example: with both workers started the count is
			// 2; the first to finish takes it to 1 and the flag stays true, and the second takes
			// it to 0 and clears it. In fortress mode only the second worker starts, so the count
			// is 1.
			if (!SharedConfig.IsFortressMode && !backgroundWorkerInstances.IsBusy)
			{
				creatingInstances = true;
				Interlocked.Increment(ref pendingCreations);
				backgroundWorkerInstances.RunWorkerAsync();
			}

			if (!backgroundWorker.IsBusy)
			{
				creatingInstances = true;
				Interlocked.Increment(ref pendingCreations);
				backgroundWorker.RunWorkerAsync();
			}
		}

		public static void backgroundWorkerInstances_DoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				DeleteWindowsAndAppFilesTask.Create();
				DeleteInternetFilesTask.Create();
				// The decrement happens on the success path and in the catch, so a failing Create
				// still releases its share of the count.
				if (Interlocked.Decrement(ref pendingCreations) <= 0)
				{
					creatingInstances = false;
				}
			}
			catch (Exception ex)
			{
				Helper.LogException(ex);
				if (Interlocked.Decrement(ref pendingCreations) <= 0)
				{
					creatingInstances = false;
				}
			}
		}

		public static void CreatingInstances()
		{
			ServiceInterface.WriteToLog("Instanzen der Tasks anlegen");
			try
			{
				// In fortress mode DiskEraseTask is the only task created.
				if (!SharedConfig.IsFortressMode)
				{
					DeleteFilesFoldersTask.Create();
					DeleteReportsTask.Create();

					DiskEraseTask.Create();
					FreeSpaceWipingTask.Create();
					SecureMoveTask.Create();
				}
				else
				{
					DiskEraseTask.Create();
				}

				// Both workers share creatingInstances; whichever finishes its creation last clears it.
				if (Interlocked.Decrement(ref pendingCreations) <= 0)
				{
					creatingInstances = false;
				}
			}
			catch (Exception ex)
			{
				Helper.LogException(ex);

				// The same rule applies on failure.
				if (Interlocked.Decrement(ref pendingCreations) <= 0)
				{
					creatingInstances = false;
				}
			}
		}

		/// <summary>
		/// Returns true without creating anything when the folder exists or fortress mode is on. If
		/// creating the folder fails, it tries DefaultReportFolderPath instead, unless that was
		/// already the path given. The result says only whether some folder was created, not which
		/// one.
		/// </summary>
		public static bool checkFolder(string path)
		{
			if (Directory.Exists(path) || SharedConfig.IsFortressMode)
			{
				return true;
			}
			try
			{
				Directory.CreateDirectory(path);
			}
			catch (Exception e)
			{
				Helper.LogException(e);
				if (path != SharedConfig.DefaultReportFolderPath)
				{
					path = SharedConfig.DefaultReportFolderPath;
					try
					{
						Directory.CreateDirectory(path);
					}
					catch (Exception)
					{
						return false;
					}
				}
				else
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Same process-name check as ShowOtherInstance, but it does not touch any window.
		/// </summary>
		public static bool FindOtherInstance()
		{
			using (Process current = Process.GetCurrentProcess())
			{
				Process[] processesByName = Process.GetProcessesByName(current.ProcessName);
				foreach (Process process in processesByName)
				{
					if (current.Id != process.Id)
					{
						return true;
					}
				}
				return false;
			}
		}

		public static bool PingAndInitService(string product)
		{
			// check if service is running
			if (ServiceInterface.Ping())
			{
				return true;
			}
			return false;
		}

		public static bool CheckForPreviousInstance(Action errorOtherInstance)
		{
			ServiceInterface.WriteToLog("Prüfe ob schon eine Instanz vorhanden");
			AssemblyTitleAttribute assemblyTitle = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute), false);
			// Mutex(true, name) requests initial ownership. WaitOne(TimeSpan.Zero) then returns
			// true at once if this thread owns the mutex, and false if another process holds it.
			singleton = new Mutex(true, assemblyTitle?.Title);
			ServiceInterface.WriteToLog(assemblyTitle?.Title + " " + Constants.AssemblyFileVersion);
			// When the mutex is held elsewhere, the method returns false only if another process
			// is actually found and shown; otherwise it falls through and returns true.
			if (!singleton.WaitOne(TimeSpan.Zero, true))
			{
				_closeMeWhenFinishClicked = false;
				if (CommandLineArgs.StartInSilentMode)
				{
					ServiceInterface.WriteToLog("Andere Instanz beenden fehlgeschlagen, öffne vorhandene Instanz");
					if (FindOtherInstance())
					{
						ServiceInterface.WriteToLog("Hole vorhandene Instanz in Vordergrund trotz silent");
						ShowOtherInstance();
						return false;
					}
				}
				else
				{
					// bring other instance to front if already running
					if (ShowOtherInstance())
					{
						ServiceInterface.WriteToLog("Hole vorhandene Instanz in Vordergrund");
						return false;
					}
				}
			}
			else if (CommandLineArgs.StartInSilentMode)
			{
				_closeMeWhenFinishClicked = true;
			}
			return true;
		}
		#endregion --------------------------------------------------------------------------------
	}
}
