/*
 * Securely erases whole disks or disk regions through the native engine, running one worker per
 * disk, and turns the engine's callbacks into state events, report rows and drive-lock questions.
 * StartProcessing copies the task's targets into a static list and splits them into objects that
 * can be erased online, grouped by disk, and one set that can only be erased offline. It then
 * builds an EraseDisk worker for each group, passes all of them to Workermanager and, if there was
 * an offline set, asks whether to restart. Each worker's constructor registers the static
 * callbacks with ServiceInterface, and Start walks its objects, calling EraseRegion or EraseDisk
 * for each. The callbacks find targets by disk and region id in the shared static list and track
 * stop requests per disk id.
 */
using MelsaRa.Log;
using MelsaRa.SafeErase.FunctionNano.Configuration;
using MelsaRa.SafeErase.FunctionNative;
using MelsaRa.SafeErase.Resources.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;

namespace MelsaRa.SafeErase.FunctionNano
{
    public class EraseDisk : IWorkerItem
    {
        /// <summary>
        /// Read once when the type is initialised and applied to callback threads so resource
        /// strings use the configured language.
        /// </summary>
        private static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;

        /// <summary>
        /// Disk ids that have already been sent their normal stop answer; shared by all workers,
        /// created fresh at each StartProcessing and read by both DeleteObject and
        /// DiskEraseCallBack.
        /// </summary>
        private static List<int> _stopProcessingSentToDisk;

        private readonly bool _analyseOnly;

        private readonly NativeMethods.ESafeEraseMethode _eraseMethod;

        private readonly IEnumerable<XmlFileSystemObject> _objectsToDelete;

        /// <summary>
        /// Every target of the current task, filled by StartProcessing and searched by the
        /// callbacks to map engine ids back to objects.
        /// </summary>
        private static List<XmlFileSystemObject> _objectDictionary;

        /// <summary>
        /// Cleared at the start of each prompt and read after the question returns, so
        /// SetCbLockVolume has to be called before SendQuestionEvent returns for the choice to be
        /// remembered.
        /// </summary>
        private static bool rememberDecision;

        // Constructor
        private EraseDisk(IEnumerable<XmlFileSystemObject> objectToDelete, NativeMethods.ESafeEraseMethode eraseMethod, bool analyseOnly)
        {
            this._objectsToDelete = objectToDelete;
            this._eraseMethod = eraseMethod;
            this._analyseOnly = analyseOnly;
            // The callbacks are static, so every worker assigns the same two delegates; they are
            // in place before any worker's Start runs.
            ServiceInterface._userPrompt = DiskErasePromptCallback;
            ServiceInterface._eraseDiskCallback = DiskEraseCallBack;
        }

        public void Start()
        {
            DeleteObject(this._objectsToDelete, this._eraseMethod, this._analyseOnly);
        }

        internal static event EventHandler<ExecutionEventArgs> DiskEraseChangedState;

        internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

        /// <summary>
        /// For the offline set, a disk flagged as only destructible offline is added as it is, and
        /// any other disk is replaced by all its regions.
        /// </summary>
        private static Collection<XmlFileSystemObject> GetDeleteableObjects(IEnumerable<XmlFileSystemObject> objectsToGetFrom,DeletableObjectsToGet objectTypeToGet)
        {
            Collection<XmlFileSystemObject> retVal = new Collection<XmlFileSystemObject>();

            foreach (XmlFileSystemObject xmlObject in objectsToGetFrom)
            {
                // Region objects are taken into the offline set unchanged. The two sets are split
                // on opposite results of IsOfflineDeletable.
                if (objectTypeToGet == DeletableObjectsToGet.Offlinedeletable && IsOfflineDeletable(xmlObject))
                {
                    if (xmlObject.ObjectType == XmlFileSystemObjectType.Region)
                    {
                        retVal.Add(xmlObject);
                    }
                    else if (xmlObject.IsOnlyDestructableOffline)
                    {
                        retVal.Add(xmlObject);
                    }
                    else
                    {
                        foreach (XmlFileSystemObject region in ManagedMethods.GetRegionsOfDisk(xmlObject.DiskId))
                        {
                            retVal.Add(region);
                        }
                    }
                }

                if (objectTypeToGet == DeletableObjectsToGet.Onlinedeletable && !IsOfflineDeletable(xmlObject))
                {
                    retVal.Add(xmlObject);
                }
            }

            return retVal;
        }

        /// <summary>
        /// True when the object is flagged as only destructible offline, or when it is a disk that
        /// has at least one region and at least one offline-deletable region. A disk with three
        /// regions and none of them offline-deletable returns false and is erased online.
        /// </summary>
        private static bool IsOfflineDeletable(XmlFileSystemObject obj)
        {
            if (obj.IsOnlyDestructableOffline)
            {
                return true;
            }

            bool isDiskType = obj.ObjectType == XmlFileSystemObjectType.Disk;
            bool hasRegions = ManagedMethods.GetRegionsOfDisk(obj.DiskId).Count > 0;
            bool hasOfflineDeletableRegions = ManagedMethods.GetOfflineDeletableRegionsOfDisk(obj.DiskId).Count > 0;

            if (isDiskType && hasRegions && hasOfflineDeletableRegions)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Returns the first object in list order with a matching disk id whose region id either
        /// matches or is still -1, so the order of the list decides which one wins. Returns null
        /// when the list was never filled or nothing matches.
        /// </summary>
        private static XmlFileSystemObject GetXmlFileSystemObjectByDiskIdAndRegionId(int diskId, int regionId)
        {
            if (_objectDictionary != null)
            {
                foreach (XmlFileSystemObject xmlObject in _objectDictionary)
                {
                    bool diskIdEquals = xmlObject.DiskId == diskId;
                    bool regionIdEquals = xmlObject.RegionId == regionId;

                    if (diskIdEquals)
                    {
                        if (regionIdEquals)
                        {
                            return xmlObject;
                        }
                        else if (xmlObject.RegionId == -1)
                        {
                            //Sometimes this callback is called too early to set the RegionId
                            return xmlObject;
                        }
                    }
                }
            }

            return null;
        }

        private static void DeleteObject(IEnumerable<XmlFileSystemObject> objectsToDelete, NativeMethods.ESafeEraseMethode methode, bool analyzeOnly)
        {
            foreach (XmlFileSystemObject fileToDelete in objectsToDelete)
            {
                // A disk that has already received its normal stop answer starts no further regions.
                if (MessageChannel.StopProcessingRequested && _stopProcessingSentToDisk?.Contains(fileToDelete.DiskId) == true)
                {
                    continue;
                }

                string reportfullname = string.Empty;

                // Offline objects get the path returned by XmlReport.CreateFullReportNameWithPath
                // for an empty name, and online objects use the configured reports folder.
                if (IsOfflineDeletable(fileToDelete))
                {
                    reportfullname = XmlReport.CreateFullReportNameWithPath(reportfullname);
                }
                else
                {
                    reportfullname = SharedConfig.UserSettings.ReportsFolder;
                }

                // The engine takes unsigned ids, so the signed values are cast here.
                uint diskId = (uint)fileToDelete.DiskId;
                uint regionNumber = (uint)fileToDelete.RegionNumber;

                // Objects of any other type fall through the switch and are not erased.
                switch (fileToDelete.ObjectType)
                {
                    case XmlFileSystemObjectType.Region:
                        ServiceInterface.EraseRegion(diskId, regionNumber, methode, analyzeOnly, reportfullname, !SharedConfig.UserSettings.UseSolid);
                        break;

                    case XmlFileSystemObjectType.Disk:
                        // A whole-disk erase takes no report path, so reportfullname is used only
                        // for regions.
                        ServiceInterface.EraseDisk(diskId, methode, analyzeOnly, !SharedConfig.UserSettings.UseSolid);
                        break;

                }
            }
        }

        internal static void StartProcessing(BaseTask task, NativeMethods.ESafeEraseMethode engineMethod, bool analyzeOnly)
        {
            // A copy of the task's targets, kept in the static field so callbacks from every
            // worker can look objects up by id.
            _objectDictionary = new List<XmlFileSystemObject>(task.PredefinedAndUserTargetObjects);

            Collection<XmlFileSystemObject> offlineDeleteableObjects = GetDeleteableObjects(_objectDictionary, DeletableObjectsToGet.Offlinedeletable);
            // Online objects are grouped by disk so that each disk gets its own worker.
            Dictionary<int, List<XmlFileSystemObject>> dictionaryByDisk = Controller.GroupXmlFileSystemObjectsByDisk(GetDeleteableObjects(_objectDictionary, DeletableObjectsToGet.Onlinedeletable));

            Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            // Reset before any worker starts, so stop answers from an earlier run do not cause
            // disks to be skipped.
            _stopProcessingSentToDisk = new List<int>();

            // Create a new worker manager executing tasks in parallel
            List<IWorkerItem> workersToAdd = new List<IWorkerItem>();

            // One worker per disk lets different disks be erased in parallel, up to the limit
            // given to StartExecution.
            foreach (KeyValuePair<int, List<XmlFileSystemObject>> dictionaryItem in dictionaryByDisk)
            {
                workersToAdd.Add(new EraseDisk(dictionaryItem.Value, engineMethod, analyzeOnly));
            }

            if (offlineDeleteableObjects.Count > 0)
            {
                // All offline objects share a single extra worker, whichever disks they are on.
                workersToAdd.Add(new EraseDisk(offlineDeleteableObjects, engineMethod, analyzeOnly));
            }

            Workermanager.StartExecution(Constants.GetMaxActionPossibleOneTime(), workersToAdd);

            // The restart question is asked only after StartExecution returns, and only when there
            // was an offline set.
            if (offlineDeleteableObjects.Count > 0)
            {
                ShowRebootWarning();
            }
        }

        /// <summary>
        /// The question is asked only when a listener exists; a Yes answer calls
        /// ManagedMethods.DoExitWin with 6.
        /// </summary>
        private static void ShowRebootWarning()
        {
            if (MessageChannel.QuestionEventListenersExist)
            {
                MessageChannel.QuestionEventArgs eventArgs = new MessageChannel.QuestionEventArgs
                {
                    QuestionParameters =
                    {
                        Caption = Resources.Properties.Strings.ConfirmRestartCaption,
                        MessageText = Resources.Properties.Strings.DriveIsBootOrSystemRestartNeeded,

                        ButtonRightText = Resources.Properties.Strings.No,
                        ButtonRightResult = Resources.Properties.Strings.No,
                        ButtonRightResultChar = Resources.Properties.Strings.NoAbbreviation[0],

                        ButtonMiddleText = Resources.Properties.Strings.Yes,
                        ButtonMiddleResult = Resources.Properties.Strings.Yes,
                        ButtonMiddleResultChar = Resources.Properties.Strings.YesAbbreviation[0],

                        ButtonLeftText = string.Empty,
                        ButtonLeftResult = string.Empty,

                        MessageIcon = MessageChannel.EIcon.Question,

                        DefaultDialogResult = Resources.Properties.Strings.Yes
                    }
                };

                MessageChannel.SendQuestionEvent(eventArgs, true);
                if (MessageChannel.PressedButtonResult == Resources.Properties.Strings.Yes)
                {
                    ManagedMethods.DoExitWin(6);
                }
            }
        }

        /// <summary>
        /// Any prompt reason other than a drive lock is answered with Abort, and a lock with no
        /// question listener gets No. Otherwise the CbLockVolume setting decides: AlwaysAsk shows
        /// the question, AlwaysUnlock answers Yes, AlwaysIgnore answers No, and any other stored
        /// value answers Retry.
        /// </summary>
        private static NativeMethods.ESafeErasePromptAnswer DiskErasePromptCallback(NativeMethods.PROMPT_CALLBACK args)
        {
            rememberDecision = false;
            if (args.iPromptReason == NativeMethods.ESafeErasePrompt.eESPromptLockDrive)
            {
                if (MessageChannel.QuestionEventListenersExist)
                {
                    // The lookup may return null, in which case the name in the message is empty.
                    XmlFileSystemObject fileSystemObject = GetXmlFileSystemObjectByDiskIdAndRegionId(args.iDiskId, args.iRegionId);

                    string message = string.Format(Resources.Properties.Strings.DismountVolumeText, fileSystemObject?.ObjectName);

                    MessageChannel.QuestionEventArgs eventArgs = new MessageChannel.QuestionEventArgs
                    {
                        QuestionParameters =
                        {
                            Caption = Resources.Properties.Strings.UnlockDrive,
                            MessageText = message,
                            ButtonRightText = Resources.Properties.Strings.Unlock,
                            ButtonRightResult = Resources.Properties.Strings.Yes,
                            ButtonRightResultChar = Resources.Properties.Strings.UnlockAbbreviation[0],
                            ButtonMiddleText = Resources.Properties.Strings.Retry,
                            ButtonMiddleResult = Resources.Properties.Strings.Retry,
                            ButtonMiddleResultChar = Resources.Properties.Strings.RetryAbbreviation[0],
                            ButtonLeftText = Resources.Properties.Strings.Ignore,
                            ButtonLeftResult = Resources.Properties.Strings.Ignore,
                            ButtonLeftResultChar = Resources.Properties.Strings.IgnoreAbbreviation[0],
                            MessageIcon = MessageChannel.EIcon.Question,
                            DefaultDialogResult = Resources.Properties.Strings.Yes,
                            ShowRememberchk = true
                        }
                    };

                    // The setting is stored as the enum member's name, so it is compared with
                    // ToString() values.
                    if (SharedConfig.UserSettings.CbLockVolume == SharedConfig.CbLockVolume.AlwaysAsk.ToString())
                    {
                        MessageChannel.SendQuestionEvent(eventArgs, true);

                        // With the remember box ticked, the answer is also saved: Unlock stores
                        // AlwaysUnlock and returns Yes, Ignore stores AlwaysIgnore and returns No,
                        // and Retry keeps AlwaysAsk and returns Retry. Any other button returns No
                        // and changes nothing.
                        if (rememberDecision)
                        {
                            if (MessageChannel.PressedButtonResult == Resources.Properties.Strings.Yes)
                            {
                                SharedConfig.UserSettings.CbLockVolume = SharedConfig.CbLockVolume.AlwaysUnlock.ToString();
                                return NativeMethods.ESafeErasePromptAnswer.eESPromptYes;
                            }
                            else if (MessageChannel.PressedButtonResult == Resources.Properties.Strings.Ignore)
                            {
                                SharedConfig.UserSettings.CbLockVolume = SharedConfig.CbLockVolume.AlwaysIgnore.ToString();
                                return NativeMethods.ESafeErasePromptAnswer.eESPromptNo;
                            }
                            else if (MessageChannel.PressedButtonResult == Resources.Properties.Strings.Retry)
                            {
                                SharedConfig.UserSettings.CbLockVolume = SharedConfig.CbLockVolume.AlwaysAsk.ToString();
                                return NativeMethods.ESafeErasePromptAnswer.eESPromptRetry;
                            }

                            return NativeMethods.ESafeErasePromptAnswer.eESPromptNo;
                        }
                        else
                        {
                            // Without the remember box ticked, the same button-to-answer mapping
                            // is used, but the setting is left unchanged.
                            if (MessageChannel.PressedButtonResult == Resources.Properties.Strings.Yes)
                            {
                                return NativeMethods.ESafeErasePromptAnswer.eESPromptYes;
                            }
                            else if (MessageChannel.PressedButtonResult == Resources.Properties.Strings.Ignore)
                            {
                                return NativeMethods.ESafeErasePromptAnswer.eESPromptNo;
                            }
                            else if (MessageChannel.PressedButtonResult == Resources.Properties.Strings.Retry)
                            {
                                return NativeMethods.ESafeErasePromptAnswer.eESPromptRetry;
                            }

                            return NativeMethods.ESafeErasePromptAnswer.eESPromptNo;
                        }
                    }
                    else if (SharedConfig.UserSettings.CbLockVolume == SharedConfig.CbLockVolume.AlwaysUnlock.ToString())
                    {
                        return NativeMethods.ESafeErasePromptAnswer.eESPromptYes;
                    }
                    else if (SharedConfig.UserSettings.CbLockVolume == SharedConfig.CbLockVolume.AlwaysIgnore.ToString())
                    {
                        return NativeMethods.ESafeErasePromptAnswer.eESPromptNo;
                    }

                    return NativeMethods.ESafeErasePromptAnswer.eESPromptRetry;
                }

                return NativeMethods.ESafeErasePromptAnswer.eESPromptNo;
            }

            return NativeMethods.ESafeErasePromptAnswer.eESPromptAbort;
        }

        /// <summary>
        /// Records the state of the remember check box for the prompt that is currently shown.
        /// </summary>
        public static void SetCbLockVolume(bool remember)
        {
            rememberDecision = remember;
        }

        /// <summary>
        /// Handles a progress callback for any disk. A normal stop is answered with 0 once per disk
        /// id, then an event is built from the engine data, and an error or completion adds a
        /// report row. It returns 1 whenever the engine should continue.
        /// </summary>
        private static int DiskEraseCallBack(NativeMethods._DISKEARSE_CALLBACK args)
        {
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
            {
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }

            // After a disk has received its one normal stop answer, its later callbacks continue
            // as usual, and DeleteObject starts no further objects on that disk.
            if (MessageChannel.StopProcessingRequested)
            {
                if (MessageChannel.ImmediateStopRequested)
                {
                    return 0;
                }
                else if (MessageChannel.ImmediateStopRequested == false)
                {
                    if (_stopProcessingSentToDisk?.Contains(args.iDiskId) != true)
                    {
                        _stopProcessingSentToDisk?.Add(args.iDiskId);
                        return 0;
                    }
                }
            }

            // May be null when no target matches; the names and serial shown in events and reports
            // are then empty.
            XmlFileSystemObject xmlObject = GetXmlFileSystemObjectByDiskIdAndRegionId(args.iDiskId, args.iRegionId);

            string driveNumberString = string.Empty;
            if (xmlObject?.ObjectType == XmlFileSystemObjectType.Disk)
            {
                // Whole disks get their drive number appended, for example " (Disk 2)".
                driveNumberString = " (Disk " + xmlObject?.DriveNumber + ")";
            }

            // Progress counts sectors rather than files, and remaining time is in seconds, as in
            // the trash callback.
            ExecutionEventArgs e = new ExecutionEventArgs(DiskEraseTask.Instance)
            {
                Result = !args.bIsErrorOccurred,
                ProgressInPercent = args.iProgress,
                NameOfFileSystemObject = Resources.Properties.Strings.Sectors,
                ObjectName = xmlObject?.ObjectName + driveNumberString,
                TotalBytesToDo = args.llTotalBytesA,
                DiskId = args.iDiskId,
                Itemcount = string.Format(Resources.Properties.Strings.NOfM, args.llSectorCurr.ToString("#,##0"), args.llSectorTotal.ToString("#,##0")),
                RemainingTime = Helper.GetFormatedTimeString(new TimeSpan(0, 0, 0, args.iTimeRemain))
            };

            // Both values at zero means the engine sent no pass data, so the field stays blank.
            if (args.iPassCurr == 0 && args.iPassTotal == 0)
            {
                e.Pass = string.Empty;
            }
            else
            {
                e.Pass = string.Format(Resources.Properties.Strings.NOfM, args.iPassCurr, args.iPassTotal);
            }

            if (args.bIsErrorOccurred)
            {
                // An error callback that carries neither a Win32 code nor an engine code is
                // counted as a success, but it still finishes the item.
                if (args.dwWin32Error == 0 && args.dwSeError == 0)
                {
                    e.Result = true;
                }
                e.ExecutionFinished = true;

                // Only the Win32 code is turned into text; dwSeError is used only in the zero
                // check above.
                e.ErrMsg = ManagedMethods.GetWin32ErrMsg(args.dwWin32Error);

                e.DatagridViewLogRowMessage = e.ErrMsg;

                // The report row adds the serial number to the name and records a size of 0.
                InsertItemsIntoReportEventArgs eventArgsReport = new InsertItemsIntoReportEventArgs(e.ObjectName + " (" + xmlObject?.SerialNumber + ")", 0, e.ErrMsg, args.iDiskId);
                InsertItemsIntoReport?.Invoke(null, eventArgsReport);

                DiskEraseChangedState?.Invoke(null, e);

                return 1;
            }

            bool isDiskType = xmlObject?.ObjectType == XmlFileSystemObjectType.Disk;

            // The status text is formatted with the object name and copied to the log row. After
            // that, Status is replaced by the name and readable size, and the report row is built
            // from that shorter text.
            if (args.bDone)
            {
                e.Status = isDiskType ? Resources.Properties.Strings.DiskErased : Resources.Properties.Strings.RegionErased;
                e.Status = string.Format(e.Status, e.ObjectName);

                e.DatagridViewLogRowMessage = e.Status;
                e.Status = e.ObjectName + " (" + xmlObject?.ReadableSizeString + ")";
                e.ExecutionFinished = true;
                e.ProgressInPercent = 100;
                e.RemainingTime = string.Empty;

                string result = e.ErrMsg;

                // When no error message was set, the report row says the object was securely
                // deleted.
                if (string.IsNullOrEmpty(result))
                {
                    result = Resources.Properties.Strings.SecurelyDeleted;
                }

                InsertItemsIntoReportEventArgs eventArgsReport = new InsertItemsIntoReportEventArgs(e.Status + " (" + xmlObject?.SerialNumber + ")", 0, result, args.iDiskId);
                InsertItemsIntoReport?.Invoke(null, eventArgsReport);
            }
            else
            {
                // While erasing, the status is the action text followed by the object name, and
                // the item is not yet finished.
                e.Status = isDiskType ? Resources.Properties.Strings.ErasingDisk : Resources.Properties.Strings.ErasingPartition;
                e.Status = e.Status + " " + e.ObjectName;
                e.DatagridViewLogRowMessage = e.Status;
                e.ExecutionFinished = false;
            }

            // Raised for both completed and in-progress callbacks; error callbacks have already
            // raised their own event and returned above.
            DiskEraseChangedState?.Invoke(null, e);

            return 1;
        }

        /// <summary>
        /// Chooses which of the two disjoint sets GetDeleteableObjects returns.
        /// </summary>
        private enum DeletableObjectsToGet
        {
            Onlinedeletable,
            Offlinedeletable
        }
    }

}
