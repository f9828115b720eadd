using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Orchestration.Threading;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Orchestration.Commands
{
	public class EraseDisk : IWorkerItem
	{
		#region Fields

		[SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", Justification = "Not own field",
			MessageId = "Functions.Interface.CommonInterface.EraseStartedOrCanceledHandler")]
		internal static event EventHandler<ExecutionEventArgs> DiskEraseChangedState;

		internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

		private static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;
		private static List<int> _stopProcessingSentToDisk;
		// The disks an error row was reported for by the engine's callback in this run.
		private static HashSet<int> _disksWithReportedError;
		private readonly bool _analyseOnly;
		private readonly EraseMethod _eraseMethod;

		private readonly IEnumerable<EraseTarget>
			_objectsToDelete;

		private readonly CancellationToken _cancellationToken;
		private static List<EraseTarget> _objectDictionary;

		#endregion

		#region Contructors

		/// <summary>
		/// Each instance overwrites the shared static callbacks on ServiceInterface. All instances
		/// register the same static methods, so the last one created wins without changing
		/// behaviour.
		/// </summary>
		private EraseDisk(IEnumerable<EraseTarget> objectToDelete, EraseMethod eraseMethod, bool analyseOnly, CancellationToken cancellationToken = default)
		{
			_objectsToDelete = objectToDelete;
			_eraseMethod = eraseMethod;
			_analyseOnly = analyseOnly;
			_cancellationToken = cancellationToken;
			ServiceInterface._userPrompt = DiskErasePromptCallback;
			ServiceInterface._eraseDiskCallback = DiskEraseCallBack;
		}

		#endregion

		public void Start()
		{
			DeleteObject(_objectsToDelete, _eraseMethod, _analyseOnly, _cancellationToken);
		}

		private enum DeletableObjectsToGet
		{
			Onlinedeletable,
			Offlinedeletable
		}
		private static Collection<EraseTarget> GetDeleteableObjects(IEnumerable<EraseTarget> objectsToGetFrom, DeletableObjectsToGet objectTypeToGet)
		{
			Collection<EraseTarget> returnObjects = new Collection<EraseTarget>();
			foreach (EraseTarget returnObject in objectsToGetFrom)
			{
				if (objectTypeToGet == DeletableObjectsToGet.Offlinedeletable && IsOfflineDeletable(returnObject))
				{
					if (returnObject is PartitionTarget)
					{
						returnObjects.Add(returnObject);
						continue; // this is an Offlinedeletable item so finished considering this item
					}
					// look inside a disk object, as we are only interested in Offlinedeletable actions, there should only be 1 region in the list of regions
					// for the disk that is returned by GetOfflineDeletableRegionsOfDisk because the other unallocated regions on the disk will return -1 and
					// that is the online deletable object so will be placed in the onlineDeletableObjects list.
					if (returnObject is DiskTarget diskObject) // as we have DiskTarget/PartitonTarget in the same list 
					{                                                      // we need to recognize disk object that has RecognizedItems==None
						// GetOfflineDeletableRegionsOfDisk is expected to return a single region
						// here, so only regions[0] is queued; an empty list adds nothing for this
						// disk.
						List<EraseTarget> regions =
							ManagedMethods.GetOfflineDeletableRegionsOfDisk(diskObject.DiskId);
						if (regions.Count > 0)
							returnObjects.Add(regions[0]);
						// as there should only be 1 region to erase only the first element in the returned list is taken
					}
				}
				// The same IsOfflineDeletable test splits the input, so each target lands in
				// exactly one of the two lists across the two calls.
				if (objectTypeToGet == DeletableObjectsToGet.Onlinedeletable && !IsOfflineDeletable(returnObject))
					returnObjects.Add(returnObject);
			}
			return returnObjects;
		}

		private static bool IsOfflineDeletable(EraseTarget target)
		{
			return target switch
			{
				PartitionTarget t when t.IsOnlyDestructableOffline => true,
				DiskTarget =>
					// If the partition check doesn't get a hit then need to
					// check disk regions. If false then the disk should be online deletable
					ManagedMethods.GetRegionsOfDisk(((DiskTarget)target).DiskId).Count > 0 &&
					ManagedMethods.GetOfflineDeletableRegionsOfDisk(((DiskTarget)target).DiskId).Count > 0,
				_ => false
			};
		}

		/// <summary>
		/// Returns the first match in list order. A disk target matches on DiskId alone, and a
		/// partition with RegionId -1 matches any region on its disk, so the order of
		/// _objectDictionary decides which name is shown.
		/// </summary>
		private static EraseTarget GetXmlFileSystemObjectByDiskIdAndRegionId(int diskId, int regionId)
		{
			if (_objectDictionary != null)
				foreach (EraseTarget xfso in _objectDictionary)
				{
					switch (xfso)
					{
						// first we need to sift out the disk targets ...
						case DiskTarget tDisk when tDisk.DiskId == diskId:
							return xfso;
						// ... then go after partitions and do the final matching
						case PartitionTarget tPartition when tPartition.DiskId == diskId && (tPartition.RegionId == regionId || tPartition.RegionId == -1):
							return xfso;
					}
				}

			return null;
		}

		private static void DeleteObject(IEnumerable<EraseTarget> objectsToDelete, EraseMethod methode, bool analyzeOnly, CancellationToken cancellationToken = default)
		{
			foreach (EraseTarget objectToDelete in objectsToDelete)
			{
				// After a stop no further disk or region of this worker is started.
				if (cancellationToken.IsCancellationRequested)
					break;
				EraseMethod selectedErasureMethod = methode;
				// the user wants to use SSD erasure method
				//           IS this a disk object    IS the disk an SSD           IS this a partition object   IS the partition an SSD
				if (SharedConfig.UserSettings.SolidErase && methode != EraseMethod.Solid && ((objectToDelete is DiskTarget oTDisk && oTDisk.DiskType == XmlDiskType.SSD) || (objectToDelete is PartitionTarget oTPartition && oTPartition.DiskType == XmlDiskType.SSD)))
					selectedErasureMethod = EraseMethod.Solid;

				// The identity makes sure the number still names the disk that was chosen.
				bool erased = true;
				switch (objectToDelete)
				{
					case DiskTarget dTarget:
						erased = ServiceInterface.EraseDisk(dTarget.DiskId, (int)selectedErasureMethod, analyzeOnly, cancellationToken, EraseTargetIdentity.From(dTarget), dTarget.FormatAfterErase);
						break;
					case PartitionTarget pTarget:
						erased = ServiceInterface.EraseRegion(pTarget.DiskId, pTarget.RegionId, (int)selectedErasureMethod, analyzeOnly, cancellationToken, EraseTargetIdentity.From(pTarget));
						break;
				}
				if (!erased && !MessageChannel.StopProcessingRequested)
					ReportRequestFailure(objectToDelete);
			}
		}

		/// <summary>
		/// A disk or region whose erasure failed without the engine reporting a failed step (not
		/// found, not opened, another disk under its number) gets its failure row, so it is never
		/// reported as erased.
		/// </summary>
		private static void ReportRequestFailure(EraseTarget target)
		{
			int diskId = target is DiskTarget disk ? disk.DiskId : ((PartitionTarget)target).DiskId;
			if (_disksWithReportedError?.Contains(diskId) == true)
				return;

			InsertItemsIntoReport?.Invoke(null, new InsertItemsIntoReportEventArgs(target.DisplayName, 0, Strings.EraseRequestFailed, diskId));
			DiskEraseChangedState?.Invoke(null, new ExecutionEventArgs(DiskEraseTask.Instance)
			{
				Result = false,
				ExecutionFinished = true,
				ObjectName = target.DisplayName,
				ErrMsg = Strings.EraseRequestFailed,
				DatagridViewLogRowMessage = target.DisplayName + " " + Strings.EraseRequestFailed,
				DiskId = diskId,
				RemainingTime = string.Empty
			});
		}

		internal static void StartProcessing(BaseTask task, EraseMethod engineMethod, bool analyzeOnly, CancellationToken cancellationToken = default)
		{
			// Kept static so the callbacks can resolve disk and region ids to display names; a new
			// StartProcessing replaces it for all running jobs.
			_objectDictionary = task.PredefinedAndUserEraseTargets.ToList();
			Collection<EraseTarget> offlineDeletableObjects = GetDeleteableObjects(_objectDictionary, DeletableObjectsToGet.Offlinedeletable);
			Collection<EraseTarget> onlineDeletableObjects = GetDeleteableObjects(_objectDictionary, DeletableObjectsToGet.Onlinedeletable);
			// Online targets get one worker per disk so disks erase in parallel. All offline
			// targets share one worker, run after them in the list.
			Dictionary<int, List<EraseTarget>> diskDictionary = Controller.GroupEraseTargetsByDisk(onlineDeletableObjects);

			Thread.CurrentThread.CurrentUICulture = CurrentCulture;
			// Reset per run so a stop request is sent to each disk once per run.
			_stopProcessingSentToDisk = [];
			_disksWithReportedError = [];
			List<IWorkerItem> objectsToWorkOn = [];
			foreach (KeyValuePair<int, List<EraseTarget>> pair in diskDictionary)
				objectsToWorkOn.Add(new EraseDisk(pair.Value, engineMethod, analyzeOnly, cancellationToken));
			if (offlineDeletableObjects.Count > 0)
				objectsToWorkOn.Add(new EraseDisk(offlineDeletableObjects, engineMethod, analyzeOnly, cancellationToken));
			// The reboot question is only asked after this call, and only when offline-deletable
			// targets were queued.
			WorkerManager.StartExecution(Constants.GetMaxActionPossibleOneTime(), objectsToWorkOn, cancellationToken);
			if (offlineDeletableObjects.Count > 0)
				ShowRebootWarning();
		}

		private static void ShowRebootWarning()
		{
			if (MessageChannel.QuestionEventListenersExist)
			{
				MessageChannel.QuestionEventArgs questionEvent = new ()
				                                                 {
					                                                 QuestionParameters =
					                                                 {
						                                                 Caption = Strings.ConfirmRestartCaption,
						                                                 MessageText = Strings.DriveIsBootOrSystemRestartNeeded,
						                                                 ButtonRightText = Strings.No,
						                                                 ButtonRightResult = Strings.No,
						                                                 ButtonRightResultChar = Strings.NoAbbreviation[0],
						                                                 ButtonMiddleText = Strings.Yes,
						                                                 ButtonMiddleResult = Strings.Yes,
						                                                 ButtonMiddleResultChar = Strings.YesAbbreviation[0],
						                                                 ButtonLeftText = string.Empty,
						                                                 ButtonLeftResult = string.Empty,
						                                                 MessageIcon = MessageChannel.EIcon.Question,
						                                                 DefaultDialogResult = Strings.Yes
					                                                 }
				                                                 };
				MessageChannel.SendQuestionEvent(questionEvent, true);
				// Any answer other than Yes, including closing the dialog, leaves the machine
				// running.
				if (MessageChannel.PressedButtonResult == Strings.Yes)
					ManagedMethods.DoExitWin(6); // Reboot
			}
		}

		/// <summary>
		/// This function serves as a callback for handling user prompts related to disk erasure.
		/// It determines the appropriate response based on the user's settings and the specific conditions.
		/// </summary>
		/// <param name="args">The prompt callback arguments containing information about the disk and region.</param>
		/// <returns>
		/// An answer indicating how the prompt should be handled (e.g., modify lock status, ignore, retry, or unknown).
		/// </returns>
		private static NativeMethods.ESafeErasePromptAnswer DiskErasePromptCallback(NativeMethods.PROMPT_CALLBACK args)
		{
			// Reset before each prompt so a remember choice from an earlier prompt never applies
			// to this one; the GUI sets it through SetCbLockVolume while SendQuestionEvent is
			// waiting.
			rememberDecision = false;

			// Only force-dismount prompts are answered here; any other reason gets sepaUnknown.
			if (args.iPromptReason == NativeMethods.ESafeErasePrompt.sepForceDismount)
			{
				if (MessageChannel.QuestionEventListenersExist)
				{
					// Get information about the target to be unlocked based on disk and region ID
					EraseTarget target = GetXmlFileSystemObjectByDiskIdAndRegionId(args.iDiskId, args.iRegionId);
					// target may be null when no listed target matches the disk and region, in
					// which case the name part is empty.
					string sTextToShow = string.Format(Strings.DismountVolumeText, target?.DisplayName);
					// Create a question event with relevant information and options for the user
					MessageChannel.QuestionEventArgs questionEvent = new ()
					                                                 {
						                                                 QuestionParameters =
						                                                 {
							                                                 Caption = Strings.UnlockDrive,
							                                                 MessageText = sTextToShow,
							                                                 ButtonRightText = Strings.Unlock,
							                                                 ButtonRightResult = Strings.Yes,
							                                                 ButtonRightResultChar = Strings.UnlockAbbreviation[0],
							                                                 ButtonMiddleText = Strings.Retry,
							                                                 ButtonMiddleResult = Strings.Retry,
							                                                 ButtonMiddleResultChar = Strings.RetryAbbreviation[0],
							                                                 ButtonLeftText = Strings.Ignore,
							                                                 ButtonLeftResult = Strings.Ignore,
							                                                 ButtonLeftResultChar = Strings.IgnoreAbbreviation[0],
							                                                 MessageIcon = MessageChannel.EIcon.Question,
							                                                 DefaultDialogResult = Strings.Yes,
							                                                 ShowRememberchk = true
						                                                 }
					                                                 };

					// Check the user's setting for LOCK_VOLUME
					if (SharedConfig.UserSettings.CbLockVolume == "AlwaysAsk")
					{
						// Ask the user and handle their response
						MessageChannel.SendQuestionEvent(questionEvent, true);
						// Choose to remember the user's decision
						if (rememberDecision)
						{
							// Handle the user's decision based on pressed button
							if (MessageChannel.PressedButtonResult == Strings.Yes)
							{
								// Continue without re-asking to unlock the volume
								SharedConfig.UserSettings.CbLockVolume = "AlwaysUnlock";
								return NativeMethods.ESafeErasePromptAnswer.sepaContinue;
							}

							if (MessageChannel.PressedButtonResult == Strings.Ignore)
							{
								// Ignore without re-asking to unlock the volume
								SharedConfig.UserSettings.CbLockVolume = "AlwaysIgnore";
								return NativeMethods.ESafeErasePromptAnswer.sepaIgnore;
							}

							if (MessageChannel.PressedButtonResult == Strings.Retry)
							{
								// Retry and keep asking
								SharedConfig.UserSettings.CbLockVolume = "AlwaysAsk";
								return NativeMethods.ESafeErasePromptAnswer.sepaRetry;
							}

							// User must have hit escape so treat it as Ignore
							return NativeMethods.ESafeErasePromptAnswer.sepaIgnore;
						}
					
							// Handle the user's decision based on pressed button
							if (MessageChannel.PressedButtonResult == Strings.Yes)
							{
								// Continue and unlock the volume this time
								return NativeMethods.ESafeErasePromptAnswer.sepaContinue;
							}

							if (MessageChannel.PressedButtonResult == Strings.Ignore)
							{
								// Ignore the volume this time
								return NativeMethods.ESafeErasePromptAnswer.sepaIgnore;
							}

							if (MessageChannel.PressedButtonResult == Strings.Retry)
							{
								// Retry this time
								return NativeMethods.ESafeErasePromptAnswer.sepaRetry;
							}

							// User must have hit escape so treat it as Ignore
							return NativeMethods.ESafeErasePromptAnswer.sepaIgnore;
					} else if (SharedConfig.UserSettings.CbLockVolume == "AlwaysUnlock")
					{
						// Volume unlocked by default
						return NativeMethods.ESafeErasePromptAnswer.sepaContinue;
					} else if (SharedConfig.UserSettings.CbLockVolume == "AlwaysIgnore")
					{
						// Volume ignored by default
						return NativeMethods.ESafeErasePromptAnswer.sepaIgnore;
					}
					// An unrecognised setting value asks the engine to retry rather than unlock or
					// skip.
					return NativeMethods.ESafeErasePromptAnswer.sepaRetry;
				}
				
				// With no listener to ask, the volume is left locked and skipped.
				return NativeMethods.ESafeErasePromptAnswer.sepaIgnore;
			}
			
			return NativeMethods.ESafeErasePromptAnswer.sepaUnknown;
		}

		/// <summary>
		/// Passthrough for GUI to set remember decision variable for CbLockVolume setting
		/// </summary>
		/// <param name="remember"></param>
		public static void SetCbLockVolume(bool remember)
		{
			rememberDecision = remember;
		}

		private static bool rememberDecision = false;

		private static bool DiskEraseCallBack(Platform.Eal.DiskEraseCallbackData args)
		{
			// The engine calls back on its own threads, so the UI culture set in StartProcessing
			// does not carry over; resources formatted below would otherwise use the thread's
			// default culture.
			if (!Equals(Thread.CurrentThread.CurrentUICulture, CurrentCulture))
				Thread.CurrentThread.CurrentUICulture = CurrentCulture;

			// On a normal stop, false is returned only on the first callback per disk so each disk
			// is told once; later callbacks for that disk continue reporting. On an immediate stop
			// every callback returns false.
			if (MessageChannel.StopProcessingRequested)
			{
				if (MessageChannel.ImmediateStopRequested)
					return false;
				// The null-conditional guards callbacks that arrive before StartProcessing has
				// created the list; in that case Contains yields null, which is not true, and the
				// Add is skipped.
				if (!MessageChannel.ImmediateStopRequested && _stopProcessingSentToDisk?.Contains(args.DiskId) != true)
				{
					_stopProcessingSentToDisk?.Add(args.DiskId);
					return false;
				}
			}

			EraseTarget xMLFileSystemObject = GetXmlFileSystemObjectByDiskIdAndRegionId(args.DiskId, args.RegionId);
			if (xMLFileSystemObject != null)
				Controller.ErasureRecord?.ReportSectorProgress(xMLFileSystemObject, args.PassCurrent, args.SectorCurrent, args.SectorTotal);

			string strDiskInformation = string.Empty;
			if (xMLFileSystemObject is DiskTarget dt)
				strDiskInformation = " (Disk " + dt.DiskId + ")";

			ExecutionEventArgs callBackArgs =
				new(DiskEraseTask.Instance)
				{
					Result = !args.IsErrorOccurred,
					ProgressInPercent = args.Progress,
					NameOfFileSystemObject = Strings.Sectors,
					ObjectName = xMLFileSystemObject?.DisplayName + strDiskInformation,
					TotalBytesToDo = args.TotalBytesAnalyze,
					DiskId = args.DiskId,
					Itemcount = string.Format(Strings.NOfM, args.SectorCurrent.ToString("#,##0"), args.SectorTotal.ToString("#,##0")),
					RemainingTime = Helper.GetFormatedTimeString(new TimeSpan(0, 0, 0, args.TimeRemaining))
				};

			// A 0 of 0 pass count is shown as blank rather than as "0 of 0".
			if (args.PassCurrent == 0 && args.PassTotal == 0)
				callBackArgs.Pass = string.Empty;
			else
				callBackArgs.Pass = string.Format(Strings.NOfM, args.PassCurrent, args.PassTotal);

			if (args.IsErrorOccurred)
			{
				// An error with both codes zero is reported as a success but still ends the item,
				// so the report row is written with an empty error text.
				if (args.Win32Error == 0 && args.SafeEraseError == 0)
					callBackArgs.Result = true; // random pass on the entire drive can return errmsgid:6 (also IF USER CLICK STOP IN VIEW FRMLOG)
				callBackArgs.ExecutionFinished = true;
				callBackArgs.ErrMsg = ManagedMethods.GetWin32ErrMsg(args.Win32Error);
				callBackArgs.ErrorCode = args.Win32Error;
				callBackArgs.DatagridViewLogRowMessage = callBackArgs.ErrMsg;
				string serialNum = xMLFileSystemObject switch
				{
					DiskTarget dTarget => dTarget.SerialNumber,
					PartitionTarget pTarget => pTarget.SerialNumber,
					_ => null
				};
				string withSerialNr = callBackArgs.ObjectName + " (" + serialNum + ")";
				InsertItemsIntoReportEventArgs insertItemsIntoReportEventArgs = new (withSerialNr, 0, callBackArgs.ErrMsg, args.DiskId);
				InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);
				if (!callBackArgs.Result)
					_disksWithReportedError?.Add(args.DiskId);
				DiskEraseChangedState?.Invoke(null, callBackArgs);
				// Returns true even after an error: the error path has already finished the item
				// and raised both events, so the Done branch below must not run for it.
				return true;
			}

			bool disk = xMLFileSystemObject is DiskTarget;
			if (args.Done)
			{
				callBackArgs.Status = disk ? Strings.DiskErased : Strings.RegionErased;
				callBackArgs.Status = string.Format(callBackArgs.Status, callBackArgs.ObjectName);
				callBackArgs.DatagridViewLogRowMessage = callBackArgs.Status;
				// Status is reused three times: first as the format string, then as the formatted
				// log message, and finally as name plus size for the report. Keep this order or
				// the log row gets the wrong text.
				callBackArgs.Status = callBackArgs.ObjectName + " (" + xMLFileSystemObject?.ReadableSizeString + ")";
				callBackArgs.ExecutionFinished = true;
				// Forced to 100 so the finished row never shows a stale partial percentage.
				callBackArgs.ProgressInPercent = 100;
				callBackArgs.RemainingTime = string.Empty;
				string strErrorMessage = callBackArgs.ErrMsg;
				if (string.IsNullOrEmpty(strErrorMessage))
					strErrorMessage = Strings.SecurelyDeleted;

				string serialNum = xMLFileSystemObject switch
				{
					DiskTarget dTarget => dTarget.SerialNumber,
					PartitionTarget pTarget => pTarget.SerialNumber,
					_ => null
				};
				string withSerialNr = callBackArgs.Status + " (" + serialNum + ")";
				InsertItemsIntoReportEventArgs insertItemsIntoReportEventArgs = new (withSerialNr, 0, strErrorMessage, args.DiskId);
				InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);
			}
			DiskEraseChangedState?.Invoke(null, callBackArgs);
			return true;
		}
	}
}
