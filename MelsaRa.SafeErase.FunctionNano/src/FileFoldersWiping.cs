/*
 * Securely erases a list of files and folders through ServiceInterface.RunList and turns each
 * native progress callback into events for the UI state and the report. StartProcessing stores the
 * task, the analyse flag and a reset stop flag in static fields, registers DelFileCallback as the
 * list callback and runs the list. DelFileCallback reads those fields on every call, so only one
 * run at a time can use them. After a real (non-analysing) run, the task Id selects an extra
 * Internet Explorer cleanup, which may first delete one table ("history", "cookies" or "cache")
 * from WebCacheV01.dat and report the outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using MelsaRa.SafeErase.FunctionNano.Configuration;
using MelsaRa.SafeErase.FunctionNative;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.FunctionNano
{
	internal class FileFoldersWiping
	{
		/// <summary>
		/// Read once when the type is initialised; both StartProcessing and the callback apply it
		/// as the thread UI culture so resource strings come out in the configured language.
		/// </summary>
		private static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;

		/// <summary>
		/// Set by StartProcessing; in the callback it turns found items into "can be securely
		/// deleted" report rows instead of deletions.
		/// </summary>
		private static bool _analyseOnly;

		/// <summary>
		/// Lets a non-immediate stop request answer 0 to the callback only once per run; reset to
		/// false by StartProcessing.
		/// </summary>
		private static bool _stopProcessingSent;

		/// <summary>
		/// Last non-empty item name seen by the callback, used when an ErasingError step arrives
		/// without a name; cleared at the start of each run.
		/// </summary>
		private static string _cachedObjectName;

		/// <summary>
		/// Task attached to every ExecutionEventArgs the callback raises; it keeps the value from
		/// the last StartProcessing call.
		/// </summary>
		private static BaseTask _task;

		/// <summary>
		/// Both events are raised with a null sender, from StartProcessing and from inside the
		/// native list callback.
		/// </summary>
		internal static event EventHandler<ExecutionEventArgs> FileFoldersWipingChangedState;
		internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

		/// <summary>
		/// Erases one path with the user's standard method, never in analyse mode; solid mode is
		/// the inverse of UseSolid. It does not reset the static state, so the callback reuses
		/// _task and _analyseOnly from the previous StartProcessing. It returns true or logs and
		/// rethrows, so false is never returned.
		/// </summary>
		internal static bool SecureDeleteFile(string path)
		{
			try
			{
				NativeMethods.ESafeEraseMethode safeEraseMethode = SharedConfig.UserSettings.StdMethod;
				ServiceInterface._listCallback = DelFileCallback;
				ServiceInterface.RunList(path, safeEraseMethode, false, !SharedConfig.UserSettings.UseSolid);

				return true;
			}
			catch (Exception ex)
			{
				Helper.LogException(ex);
				throw;
			}
		}

		internal static void StartProcessing(NativeMethods.ESafeEraseMethode method, bool analyzeOnly,
			string fileFoldersSplitted, BaseTask taskToDo)
		{
			// Set before RunList so that events raised on this thread use the configured UI
			// culture.
			System.Threading.Thread.CurrentThread.CurrentUICulture = CurrentCulture;
			_task = taskToDo;
			_analyseOnly = analyzeOnly;
			_cachedObjectName = string.Empty;
			_stopProcessingSent = false;

			// With a null or empty list RunList is skipped, but the task-specific cleanup below
			// still runs when not analysing.
			if (!string.IsNullOrEmpty(fileFoldersSplitted))
			{
				ServiceInterface._listCallback = DelFileCallback;
				ServiceInterface.RunList(fileFoldersSplitted, method, analyzeOnly, !SharedConfig.UserSettings.UseSolid);
			}

			// Analysis never touches the WebCache database or the IE cleanup helpers.
			if (analyzeOnly)
				return;

			// Each GUID branch repeats the same pattern with a different WebCache table: 0 is
			// reported as securely deleted, -1032 as locked with the locking process names, and
			// anything else as a database error. The IEHelper cleanup runs afterwards whatever the
			// result was.
			if (taskToDo.Id == Guid.Parse("{F2451503-CF67-401c-B6EB-1B933781939A}"))
			{
				string localApplicationDataFolder =
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
				// The relative path starts with a backslash because it is appended directly to the
				// LocalApplicationData folder.
				string webCacheFile = @"\Microsoft\Windows\WebCache\WebCacheV01.dat";
				string fullPathToDirectory = localApplicationDataFolder + webCacheFile;

				int result = ServiceInterface.DelFromWebcacheV01(fullPathToDirectory, "history");
				if (result == 0)
				{
					InsertItemsIntoReportEventArgs insertItemsIntoReportEventArgs =
						new InsertItemsIntoReportEventArgs(
							fullPathToDirectory, 0, Strings.SecurelyDeleted);
					if (InsertItemsIntoReport != null)
						InsertItemsIntoReport(null, insertItemsIntoReportEventArgs);
					FileFoldersWipingChangedState?.Invoke(null,
						new ExecutionEventArgs(taskToDo)
						{
							Result = result == 0,
							ObjectName = fullPathToDirectory,
							DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, fullPathToDirectory)
						});
				}
				else
				{
					// The code treats this value as the locked-file result of DelFromWebcacheV01
					// and looks up the processes holding the file.
					const int ERROR_SHARING_VIOLATION = -1032; //0xFFFFFBF8
					if (result == ERROR_SHARING_VIOLATION)
					{
						string errMsg = Strings.LockedBy + " ";

						// Writes the shared static field; the lambda reads its Count. "; " is
						// added after every name only when there are several, so one process "a"
						// gives "LockedBy a", while "a" and "b" give "LockedBy a; b; ".
						lockingProcesses = ServiceInterface.WhoIsLocking(fullPathToDirectory);
						lockingProcesses.ForEach(name =>
						{
							errMsg += name;
							if (lockingProcesses.Count > 1)
							{
								errMsg += "; ";
							}
						});

						// Always false here, because this branch is only reached when result is
						// nonzero.
						bool resultSecureErase = result == 0;
						ServiceInterface.WriteToLog("res ist " + resultSecureErase);
						FileFoldersWipingChangedState?.Invoke(null,
							new ExecutionEventArgs(taskToDo)
							{
								Result = resultSecureErase,
								ObjectName = fullPathToDirectory,
								DatagridViewLogRowMessage = fullPathToDirectory + @" " + errMsg,
								ErrMsg = errMsg
							});

						var insertItemsIntoReportEventArgs =
							new InsertItemsIntoReportEventArgs(fullPathToDirectory, 0, errMsg);
						InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);
					}
					else
					{
						// For the database-error case, the report row is raised before the state
						// event; in the locked case the order is reversed.
						var insertItemsIntoReportEventArgs =
							new InsertItemsIntoReportEventArgs(fullPathToDirectory, 0, Strings.DatabaseError);
						InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);
						FileFoldersWipingChangedState?.Invoke(null,
							new ExecutionEventArgs(taskToDo)
							{
								Result = result == 0,
								ObjectName = fullPathToDirectory,
								DatagridViewLogRowMessage = fullPathToDirectory + " " + Strings.DatabaseError,
								ErrMsg = Strings.DatabaseError
							});
					}
				}

				// Runs after the WebCache table deletion regardless of its outcome.
				IEHelper.CleanUpIEBrowsingHistory();
			}
			else if (taskToDo.Id == Guid.Parse("{452BA196-319E-4AE4-BB10-CB1118838062}"))
			{
				IEHelper.CleanUpIEDownloads();
			}
			else if (taskToDo.Id == Guid.Parse("{de666b05-ed4b-4bea-a16a-50b3b6a3adc3}"))
			{
				// This branch has no WebCache step; it calls the password cleanup with false and
				// then clears form data.
				IEHelper.CleanUpIEPasswords(false);
				IEHelper.CleanUpIEFormData();
			}
			else if (taskToDo.Id == Guid.Parse("{512FFC26-3417-496a-9D04-9E7BCD20DE09}"))
			{
				string localApplicationDataFolder =
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
				string webCacheFile = @"\Microsoft\Windows\WebCache\WebCacheV01.dat";
				string fullPathToDirectory = String.Format("{0}{1}", localApplicationDataFolder, webCacheFile);

				// Same database as the history branch, but the "cookies" table; the result is also
				// written to the service log.
				int result = ServiceInterface.DelFromWebcacheV01(fullPathToDirectory, "cookies");
				ServiceInterface.WriteToLog("result ist " + result);
				if (result == 0)
				{
					InsertItemsIntoReportEventArgs insertItemsIntoReportEventArgs =
						new InsertItemsIntoReportEventArgs(fullPathToDirectory, 0,
							Strings.SecurelyDeleted);
					if (InsertItemsIntoReport != null)
						InsertItemsIntoReport(null, insertItemsIntoReportEventArgs);
					FileFoldersWipingChangedState?.Invoke(null,
						new ExecutionEventArgs(taskToDo)
						{
							Result = result == 0,
							ObjectName = fullPathToDirectory,
							DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, fullPathToDirectory)
						});
				}
				else
				{
					const int ERROR_SHARING_VIOLATION = -1032; //0xFFFFFBF8
					if (result == ERROR_SHARING_VIOLATION)
					{
						string errMsg = Strings.LockedBy + " ";

						lockingProcesses = ServiceInterface.WhoIsLocking(fullPathToDirectory);
						lockingProcesses.ForEach(name =>
						{
							errMsg += name;
							if (lockingProcesses.Count > 1)
							{
								errMsg += "; ";
							}
						});

						FileFoldersWipingChangedState?.Invoke(null,
							new ExecutionEventArgs(taskToDo)
							{
								Result = result == 0,
								ObjectName = fullPathToDirectory,
								DatagridViewLogRowMessage = fullPathToDirectory + @" " + errMsg,
								ErrMsg = errMsg
							});

						var insertItemsIntoReportEventArgs =
							new InsertItemsIntoReportEventArgs(fullPathToDirectory, 0, errMsg);
						InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);
					}
					else
					{
						var insertItemsIntoReportEventArgs =
							new InsertItemsIntoReportEventArgs(fullPathToDirectory, 0,Strings.DatabaseError);
						InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);
						
						FileFoldersWipingChangedState?.Invoke(null,
							new ExecutionEventArgs(taskToDo)
							{
								Result = result == 0,
								ObjectName = fullPathToDirectory,
								DatagridViewLogRowMessage = fullPathToDirectory + " " + Strings.DatabaseError,
								ErrMsg = Strings.DatabaseError
							});
					}
				}

				IEHelper.CleanUpIECookies();
			}
			else if (taskToDo.Id == Guid.Parse("{CE1A1A48-1109-4852-9B63-D1BE6AE07DF9}"))
			{
				string localApplicationDataFolder =
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
				string webCacheFile = @"\Microsoft\Windows\WebCache\WebCacheV01.dat";
				string fullPathToDirectory = String.Format("{0}{1}", localApplicationDataFolder, webCacheFile);

				// "cache" table; the IE temporary-files cleanup follows at the end of the branch.
				int result = ServiceInterface.DelFromWebcacheV01(fullPathToDirectory, "cache");

				if (result == 0)
				{
					InsertItemsIntoReportEventArgs insertItemsIntoReportEventArgs =
						new InsertItemsIntoReportEventArgs(fullPathToDirectory, 0, Strings.SecurelyDeleted);
					if (InsertItemsIntoReport != null)
						InsertItemsIntoReport(null, insertItemsIntoReportEventArgs);
					FileFoldersWipingChangedState?.Invoke(null,
						new ExecutionEventArgs(taskToDo)
						{
							Result = result == 0,
							ObjectName = fullPathToDirectory,
							DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, fullPathToDirectory)
						});
				}
				else
				{
					const int ERROR_SHARING_VIOLATION = -1032; //0xFFFFFBF8
					if (result == ERROR_SHARING_VIOLATION)
					{
						string errMsg = Strings.LockedBy + " ";

						lockingProcesses = ServiceInterface.WhoIsLocking(fullPathToDirectory);
						lockingProcesses.ForEach(name =>
						{
							errMsg += name;
							if (lockingProcesses.Count > 1)
							{
								errMsg += "; ";
							}
						});

						FileFoldersWipingChangedState?.Invoke(null,
							new ExecutionEventArgs(taskToDo)
							{
								Result = result == 0,
								ObjectName = fullPathToDirectory,
								DatagridViewLogRowMessage = fullPathToDirectory + @" " + errMsg,
								ErrMsg = errMsg
							});
						var insertItemsIntoReportEventArgs =
							new InsertItemsIntoReportEventArgs(fullPathToDirectory, 0, errMsg);
						InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);
					}
					else
					{
						var insertItemsIntoReportEventArgs =
							new InsertItemsIntoReportEventArgs(fullPathToDirectory, 0, Strings.DatabaseError);
						InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);
						FileFoldersWipingChangedState?.Invoke(null,
							new ExecutionEventArgs(taskToDo)
							{
								Result = result == 0,
								ObjectName = fullPathToDirectory,
								DatagridViewLogRowMessage = fullPathToDirectory + " " + Strings.DatabaseError,
								ErrMsg = Strings.DatabaseError
							});
					}
				}

				IEHelper.CleanUpIETempFiles();
			}
		}

		/// <summary>
		/// Shared by StartProcessing and DelFileCallback; each locked-file lookup replaces it.
		/// </summary>
		private static List<string> lockingProcesses;

		/// <summary>
		/// Native progress callback. A stop request is answered with 0; every other path returns 1.
		/// After the stop and cancel checks it builds one ExecutionEventArgs and picks the first
		/// matching case in this order: error, found item while analysing, item being erased, item
		/// done, deletion finished, erasing error, counting objects.
		/// </summary>
		private static int DelFileCallback(ServiceInterface.ListEventArgs listEventArgs)
		{
			// The callback may run on a thread other than the one StartProcessing configured, so
			// the culture is checked and set on each call.
			if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
			{
				Thread.CurrentThread.CurrentUICulture = CurrentCulture;
			}

			//Stop request?
			if (MessageChannel.StopProcessingRequested)
			{
				// An immediate stop answers 0 on every call until the request is cleared.
				if (MessageChannel.ImmediateStopRequested)
				{
					return 0;
				}

				// A normal stop answers 0 only on the first call after the request; later calls
				// fall through and keep reporting progress.
				if (!MessageChannel.ImmediateStopRequested && !_stopProcessingSent)
				{
					_stopProcessingSent = true;
					return 0;
				}
			}

			// A cancel-only poll gets no progress handling once the stop checks have passed.
			if (listEventArgs.checkForCancelOnly)
				return 1;

			// Both flags can be set together, in which case two status events are raised before
			// the progress event below.
			if (listEventArgs.isStepChange)
			{
				if (listEventArgs.processStep.HasFlag(NativeMethods.EProcessingStep.CalculatingTimeRemaining))
				{
					ExecutionEventArgs e = new ExecutionEventArgs(_task)
					{
						Status = Strings.CalculatingRemainingTime,
						Result = true
					};
					FileFoldersWipingChangedState?.Invoke(null, e);
				}

				if (listEventArgs.processStep.HasFlag(NativeMethods.EProcessingStep.DeleteObjects))
				{
					ExecutionEventArgs e = new ExecutionEventArgs(_task)
					{
						Status = Strings.DeletingObjects,
						Result = true
					};
					FileFoldersWipingChangedState?.Invoke(null, e);
				}
			}

			ExecutionEventArgs myProgress = new ExecutionEventArgs(_task)
			{
				Result = !listEventArgs.isErrorOccured
			};
			// timeRemain is treated as seconds; for example, 3725 gives 1 h 2 min 5 s before
			// Helper formats it.
			TimeSpan ts = new TimeSpan(0, 0, 0, (int)listEventArgs.timeRemain);
			myProgress.RemainingTime = Helper.GetFormatedTimeString(ts);

			// A 0-of-0 pass or item count means there is nothing to show, so the column is blank
			// rather than "0 of 0".
			if (listEventArgs.passCurrent == 0 && listEventArgs.passTotal == 0)
			{
				myProgress.Pass = string.Empty;
			}
			else
			{
				myProgress.Pass = string.Format(Strings.NOfM, listEventArgs.passCurrent,
					listEventArgs.passTotal);
			}

			if (listEventArgs.itemCurrent == 0 && listEventArgs.itemTotal == 0)
			{
				myProgress.Itemcount = string.Empty;
			}
			else
			{
				// "#,##0" adds group separators, so 12345 becomes "12,345" under an English
				// culture.
				myProgress.Itemcount = string.Format(Strings.NOfM, listEventArgs.itemCurrent.ToString("#,##0"),
					listEventArgs.itemTotal.ToString("#,##0"));
			}

			myProgress.ProgressInPercent = (int)listEventArgs.progress;
			myProgress.ObjectName = listEventArgs.itemName;
			myProgress.Status = Strings.DeletingObjects;

			myProgress.TotalBytesToDo = (long)listEventArgs.totalBytesA;

			// Only non-empty names are cached, so an unnamed later callback cannot erase the last
			// known object.
			if (!string.IsNullOrEmpty(myProgress.ObjectName))
			{
				_cachedObjectName = myProgress.ObjectName;
			}

			//ERROR
			if (listEventArgs.isErrorOccured && (listEventArgs.win32Error != 0))
			{
				myProgress.ExecutionFinished = true;
				// Codes with both 0x20000000 and 0x40000000 set are resolved through the
				// user-defined message table rather than as Win32 errors.
				if ((listEventArgs.win32Error & 0x60000000u) == 0x60000000u)
				{
					myProgress.ErrMsg = ManagedMethods.GetUserDefinedErrorMessage(listEventArgs.win32Error);
				}
				else if (listEventArgs.win32Error == 32)
				{
					// For code 32 the message lists the processes holding the file.
					myProgress.ErrMsg = Strings.LockedBy + " ";

					lockingProcesses = ServiceInterface.WhoIsLocking(myProgress.ObjectName);
					lockingProcesses.ForEach(name =>
					{
						myProgress.ErrMsg += name;
						if (lockingProcesses.Count > 1)
						{
							myProgress.ErrMsg += "; ";
						}
					});

					// If no locking process was found, the bare prefix is replaced by the ordinary
					// Win32 message.
					if (myProgress.ErrMsg == Strings.LockedBy + " ")
					{
						myProgress.ErrMsg = ManagedMethods.GetWin32ErrMsg(listEventArgs.win32Error);
					}
				}
				else
				{
					myProgress.ErrMsg = ManagedMethods.GetWin32ErrMsg(listEventArgs.win32Error);
				}

				myProgress.DatagridViewLogRowMessage = myProgress.ObjectName + @" " + myProgress.ErrMsg;

				// The error path marks execution finished, adds a report row with the item size
				// and error text, and still returns 1.
				if (InsertItemsIntoReport != null)
				{
					InsertItemsIntoReportEventArgs insertItemsIntoReportEventArgs = new
						InsertItemsIntoReportEventArgs(myProgress.ObjectName, listEventArgs.itemDoneSize,
							myProgress.ErrMsg);
					InsertItemsIntoReport(null, insertItemsIntoReportEventArgs);
				}

				FileFoldersWipingChangedState?.Invoke(null, myProgress);
				return 1;
			}
			else if (listEventArgs.isItemFound && _analyseOnly)
			{
				// In analyse mode a found item only produces a report row and a log line; nothing
				// is deleted.
				if (InsertItemsIntoReport != null)
				{
					InsertItemsIntoReportEventArgs insertItemsIntoReportEventArgs = new
						InsertItemsIntoReportEventArgs(myProgress.ObjectName, listEventArgs.itemDoneSize,
							Strings.CanSecurelyDeleted);
					InsertItemsIntoReport(null, insertItemsIntoReportEventArgs);
				}

				myProgress.DatagridViewLogRowMessage =
					String.Format(Strings.DeletingObject, myProgress.ObjectName);

				FileFoldersWipingChangedState?.Invoke(null, myProgress);
				return 1;
			}
			else if (listEventArgs.isItemErase)
			{
				myProgress.DatagridViewLogRowMessage =
					String.Format(Strings.DeletingObject, myProgress.ObjectName);

				FileFoldersWipingChangedState?.Invoke(null, myProgress);
				return 1;
			}
			else if (listEventArgs.isItemDone)
			{
				// A finished item only gets a report row; no state event is raised for it.
				if (InsertItemsIntoReport != null)
				{
					InsertItemsIntoReportEventArgs insertItemsIntoReportEventArgs = new
						InsertItemsIntoReportEventArgs(myProgress.ObjectName, listEventArgs.itemDoneSize,
							Strings.SecurelyDeleted);
					InsertItemsIntoReport(null, insertItemsIntoReportEventArgs);
				}

				return 1;
			}
			else if (listEventArgs.processStep.HasFlag(NativeMethods.EProcessingStep.DeleteObjectsFinished))
			{
				// Forces 100 percent and a successful result, and clears the time and log text, so
				// the UI shows a clean finish.
				myProgress.ProgressInPercent = 100;
				myProgress.Result = true;
				myProgress.RemainingTime = "";
				myProgress.DatagridViewLogRowMessage = "";

				FileFoldersWipingChangedState?.Invoke(null, myProgress);
				return 1;
			}
			else if (listEventArgs.processStep.HasFlag(NativeMethods.EProcessingStep.ErasingError))
			{
				// Falls back to the cached name so that the log row still names an object.
				if (string.IsNullOrEmpty(myProgress.ObjectName))
				{
					myProgress.ObjectName = _cachedObjectName;
				}

				myProgress.DatagridViewLogRowMessage =
					String.Format(Strings.DeletingObject, myProgress.ObjectName);

				FileFoldersWipingChangedState?.Invoke(null, myProgress);
				return 1;
			}
			else if (listEventArgs.processStep.HasFlag(NativeMethods.EProcessingStep.CalculatingObjectCount))
			{
				// During counting the log row is blanked so that only the status text changes.
				myProgress.Status = Strings.CalculatingObjectCount;
				myProgress.DatagridViewLogRowMessage = string.Empty;

				FileFoldersWipingChangedState?.Invoke(null, myProgress);
				return 1;
			}

			// Callbacks that match no case are still acknowledged with 1, but raise no progress
			// event.
			return 1;
		}
	}
}
