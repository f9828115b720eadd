namespace QUALERIO.Function.Engine.Commands
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Threading;

    using FunctionCore;

    using QUALERIO.Function.Properties;
    using QUALERIO.Function.Task;
    using QUALERIO.Function.Xml;

    using MelsaRa.SafeErase.FunctionNative;

    /// <summary>
    ///   The erase disk.
    /// </summary>
    public class EraseDisk : IWorkerItem
    {
        /// <summary>
        /// Selects which half of the target list GetDeleteableObjects returns.
        /// </summary>
        private enum DeletableObjectsToGet
        {
            Onlinedeletable, 
            Offlinedeletable
        }

        /// <summary>
        /// Built once from the configured language and re-applied on engine callback threads.
        /// </summary>
        private static readonly CultureInfo CurrentCulture = new CultureInfo(SettingsClass.Language);

        /// <summary>
        /// Exit windows flags: reboot, forced.
        /// </summary>
        private const int ExitWindowsForcedReboot = 6;

        /// <summary>
        /// Contains the diskIds of disks, where it was requested to stop their processing.
        /// </summary>
        private static List<int> _stopProcessingSentToDisk;

        #region Constructors and Destructors

        /// <summary>
        ///   Initializes a new instance of the <see cref="EraseDisk" /> class.
        /// </summary>
        /// <param name="objectToDelete"> The object to delete. </param>
        /// <param name="eraseMethod"> The erase method. </param>
        /// <param name="analyseOnly"> The analyse only. </param>
        private EraseDisk(List<XmlFileSystemObject> objectToDelete, NativeMethods.ESafeEraseMethode eraseMethod, bool analyseOnly)
        {
            // Every instance registers the same static callbacks on ServiceInterface, so creating
            // several workers replaces them with identical handlers.
            _objectsToDelete = objectToDelete;
            _eraseMethod = eraseMethod;
            _analyseOnly = analyseOnly;

            ServiceInterface._userPrompt = DiskErasePromptCallback;
            ServiceInterface._eraseDiskCallback = DiskEraseCallBack;
        }

        #endregion

        #region Public Methods

        /// <summary>
        ///   Starts the processing.
        /// </summary>
        public void Start()
        {
            DeleteObject(_objectsToDelete, _eraseMethod, _analyseOnly);
        }

        #endregion

        #region Events

        /// <summary>
        ///   Will be raised when the process changed his state
        /// </summary>
        internal static event EventHandler<ExecutionEventArgs> DiskEraseChangedState;

        internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

        #endregion

        #region Methods

        /// <summary>
        /// </summary>
        /// <param name="objectsToGetFrom"> </param>
        /// <param name="objectTypeToGet"> The object type to get. </param>
        /// <returns> The Collection </returns>
        private static Collection<XmlFileSystemObject> GetDeleteableObjects(IEnumerable<XmlFileSystemObject> objectsToGetFrom, DeletableObjectsToGet objectTypeToGet)
        {
            // Splits the targets into two groups, and each object lands in at most one of them.
            // For the offline group, partitions are added as they are, while a disk is added as it is
            // when it is itself flagged offline-only, and is otherwise replaced by all its regions.
            var collection = new Collection<XmlFileSystemObject>();

            foreach (XmlFileSystemObject obj in objectsToGetFrom)
            {
                if (objectTypeToGet == DeletableObjectsToGet.Offlinedeletable && IsOfflineDeletable(obj))
                {
                    if (obj.ObjectType == XmlFileSystemObjectType.Partition)
                    {
                        collection.Add(obj);
                    }
                    else if (obj.IsOnlyDestructableOffline)
                    {
                        collection.Add(obj);
                    }
                    else
                    {
                        foreach (var region in ManagedMethods.GetRegionsOfDisk(obj.DiskId))
                        {
                            collection.Add(region);
                        }
                    }
                }

                if (objectTypeToGet == DeletableObjectsToGet.Onlinedeletable && !IsOfflineDeletable(obj))
                {
                    collection.Add(obj);
                }
            }

            return collection;
        }

        /// <summary>
        /// Determines whether the object is an offline deletable object, which means, it has to be removed on first boot through the user.
        /// </summary>
        /// <param name="obj">The object to check.</param>
        /// <returns>True if the object is an offline deletable object, false otherwise.</returns>
        private static bool IsOfflineDeletable(XmlFileSystemObject obj)
        {
            // An object flagged for offline-only destruction, or a disk owning at least one
            // offline-only region, must be erased on reboot.
            if (obj.IsOnlyDestructableOffline)
            {
                return true;
            }

            // A disk that has regions, of which at least one is only offline deletable, is offline deletable as well.
            if (obj.ObjectType == XmlFileSystemObjectType.Disk
                && ManagedMethods.GetRegionsOfDisk(obj.DiskId).Count > 0
                && ManagedMethods.GetOfflineDeletableRegionsOfDisk(obj.DiskId).Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        ///   Gets the xml file system object by diskId and regionId from a list of file system objects.
        /// </summary>
        /// <param name="diskId">The diskId.</param>
        /// <param name="regionId">The regionId.</param>
        /// <returns>The file system object in this list, or null if there was and error.</returns>
        private static XmlFileSystemObject GetXmlFileSystemObjectByDiskIdAndRegionId(int diskId, int regionId)
        {
            // The first match in list order wins. An entry on the same disk with RegionId -1
            // matches any region id, so a whole-disk entry listed before its partitions is
            // returned for them. Returns null when no entry has the disk id.
            foreach (XmlFileSystemObject iterateXmlFileSystemObject in _objectDictionary)
            {
                bool diskIdIsEqual = iterateXmlFileSystemObject.DiskId == diskId;
                bool regionIdIsEqual = iterateXmlFileSystemObject.RegionId == regionId;

                if (diskIdIsEqual)
                {
                    if (regionIdIsEqual)
                    {
                        return iterateXmlFileSystemObject;
                    }

                    if (iterateXmlFileSystemObject.RegionId == -1)
                    {
                        return iterateXmlFileSystemObject;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Overwrites the objects but not the marked for deletion ones.
        /// </summary>
        /// <param name="objectsToDelete">
        /// The Objects To Delete.
        /// </param>
        /// <param name="engineMethod">
        /// The engine Method.
        /// </param>
        /// <param name="analyzeOnly">
        /// The analyze Only.
        /// </param>
        private static void DeleteObject(IEnumerable<XmlFileSystemObject> objectsToDelete, NativeMethods.ESafeEraseMethode engineMethod, bool analyzeOnly)
        {
            // Offline objects get a full report file name built from an empty base, while online
            // ones get the reports folder. The disk branch passes neither.
            foreach (XmlFileSystemObject objectToDelete in objectsToDelete)
            {
                // A disk that has already received its normal stop answer starts no further regions.
                if (MessageChannel.StopProcessingRequested && _stopProcessingSentToDisk.Contains(objectToDelete.DiskId))
                {
                    continue;
                }

                string reportFileForOfflineDeletion = string.Empty;
                reportFileForOfflineDeletion = IsOfflineDeletable(objectToDelete)
                                                   ? Xml.XmlReport.CreateFullReportNameWithPath(reportFileForOfflineDeletion)
                                                   : Settings.Default.ReportsFolder;

                switch (objectToDelete.ObjectType)
                {
                    case XmlFileSystemObjectType.Partition:
                        ServiceInterface.EraseRegion((uint)objectToDelete.DiskId, (uint)objectToDelete.RegionNumber, engineMethod, analyzeOnly, reportFileForOfflineDeletion, !Settings.Default.UseSolid);
                        break;
                    case XmlFileSystemObjectType.Disk:
                        ServiceInterface.EraseDisk((uint)objectToDelete.DiskId, engineMethod, analyzeOnly, !Settings.Default.UseSolid);
                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Starts the process of deleting objects.
        /// </summary>
        /// <param name="task"> </param>
        /// <param name="engineMethod"> The engine method. </param>
        /// <param name="analyzeOnly"> The analyze only. </param>
        internal static void StartProcessing(BaseTask task, NativeMethods.ESafeEraseMethode engineMethod, bool analyzeOnly)
        {
            // This snapshot is what the callbacks search to map engine disk and region ids back to
            // target objects.
            _objectDictionary = new List<XmlFileSystemObject>(task.PredefinedAndUserTargetObjects);

            // Online erasables (normal deletes) goes first
            Collection<XmlFileSystemObject> offlineErasables = GetDeleteableObjects(task.PredefinedAndUserTargetObjects, DeletableObjectsToGet.Offlinedeletable);
            // The offline set is computed first but is queued after all online workers.
            Collection<XmlFileSystemObject> onlineErasables = GetDeleteableObjects(task.PredefinedAndUserTargetObjects, DeletableObjectsToGet.Onlinedeletable);

            // One worker per disk keeps all online objects of a disk in the same worker.
            Dictionary<int, List<XmlFileSystemObject>> groupedXmlObjectsByDisk = Controller.GroupXmlFileSystemObjectsByDisk(onlineErasables);

            Thread.CurrentThread.CurrentUICulture = CurrentCulture;

            // Group the volume cover objects by disk and fill the single VolumeErases
            _stopProcessingSentToDisk = new List<int>();
            // Each worker is started through IWorkerItem.Start, which erases its own object list.
            var erases = new List<IWorkerItem>();
            foreach (KeyValuePair<int, List<XmlFileSystemObject>> volumeCoverObjects in groupedXmlObjectsByDisk)
            {
                erases.Add(new EraseDisk(volumeCoverObjects.Value, engineMethod, analyzeOnly));
            }

            // Add the object to delete after reboot to the list
            if (offlineErasables.Count > 0)
            {
                // All offline objects share a single worker, regardless of their disk.
                erases.Add(new EraseDisk(new List<XmlFileSystemObject>(offlineErasables), engineMethod, analyzeOnly));
            }

            // Start the erasing process
            Workermanager.StartExecution(Constants.GetMaxActionPossibleOneTime(), erases);

            // The restart question appears only when offline objects exist, after StartExecution
            // has returned.
            if (offlineErasables.Count > 0)
            {
                ShowRebootWarning();
            }
        }

        /// <summary>
        /// Shows the reboot warning.
        /// </summary>
        private static void ShowRebootWarning()
        {
            // Without a question listener, no dialog is shown and no reboot happens.
            if (MessageChannel.QuestionEventListenersExist)
            {
                var eventArgs = new MessageChannel.QuestionEventArgs();
                eventArgs.QuestionParameters.Caption = Strings.ConfirmRestartCaption;
                eventArgs.QuestionParameters.MessageText = Strings.DriveIsBootOrSystemRestartNeeded;
                eventArgs.QuestionParameters.ButtonRightText = Strings.No;
                eventArgs.QuestionParameters.ButtonRightResult = Strings.No;
                // The first character of each abbreviation is used as the button's key.
                eventArgs.QuestionParameters.ButtonRightResultChar = Strings.NoAbbreviation[0];
                eventArgs.QuestionParameters.ButtonMiddleText = Strings.Yes;
                eventArgs.QuestionParameters.ButtonMiddleResult = Strings.Yes;
                eventArgs.QuestionParameters.ButtonMiddleResultChar = Strings.YesAbbreviation[0];
                eventArgs.QuestionParameters.ButtonLeftText = string.Empty;
                eventArgs.QuestionParameters.ButtonLeftResult = string.Empty;
                eventArgs.QuestionParameters.MessageIcon = MessageChannel.EIcon.Question;
                // Yes is the default result, so the default choice leads to a forced reboot.
                eventArgs.QuestionParameters.DefaultDialogResult = Strings.Yes;
                MessageChannel.SendQuestionEvent(eventArgs, true);

                // Acquire the user decision, whether the system has to be rebooted, if the volume is offline deletable
                if (MessageChannel.PressedButtonResult == Strings.Yes)
                {
                    // A forced reboot does not wait for applications to close.
                    ManagedMethods.DoExitWin(ExitWindowsForcedReboot);
                }
            }
        }

        private static NativeMethods.ESafeErasePromptAnswer DiskErasePromptCallback(NativeMethods.PROMPT_CALLBACK args)
        {
            // Cleared for each prompt, so only the checkbox state set through SetCbLockVolume
            // during this dialog counts.
            rememberDecision = false;
            // Only locked-volume prompts are answered. Any other reason gets the out-of-range
            // answer.
            if (args.iPromptReason == NativeMethods.ESafeErasePrompt.VolumeLocked)
            {
                // Ask the user whether the locked volume should be unlocked
                if (MessageChannel.QuestionEventListenersExist)
                {
                    // The drive name comes from the target lookup for the engine's disk and region
                    // ids.
                    string question = string.Format(Strings.DismountVolumeText, GetXmlFileSystemObjectByDiskIdAndRegionId(args.iDiskId, args.iRegionId).ObjectName);

                    var eventArgs = new MessageChannel.QuestionEventArgs();
                    eventArgs.QuestionParameters.Caption = Strings.UnlockDrive;
                    eventArgs.QuestionParameters.MessageText = question;
                    eventArgs.QuestionParameters.ButtonRightText = Strings.Unlock;
                    // The Unlock button reports Strings.Yes, so the checks below compare against
                    // Yes to detect an unlock.
                    eventArgs.QuestionParameters.ButtonRightResult = Strings.Yes;
                    eventArgs.QuestionParameters.ButtonRightResultChar = Strings.UnlockAbbreviation[0];
                    eventArgs.QuestionParameters.ButtonMiddleText = Strings.Retry;
                    eventArgs.QuestionParameters.ButtonMiddleResult = Strings.Retry;
                    eventArgs.QuestionParameters.ButtonMiddleResultChar = Strings.RetryAbbreviation[0];
                    eventArgs.QuestionParameters.ButtonLeftText = Strings.Ignore;
                    eventArgs.QuestionParameters.ButtonLeftResult = Strings.Ignore;
                    eventArgs.QuestionParameters.ButtonLeftResultChar = Strings.IgnoreAbbreviation[0];
                    eventArgs.QuestionParameters.MessageIcon = MessageChannel.EIcon.Question;
                    eventArgs.QuestionParameters.DefaultDialogResult = Strings.Yes;
                    eventArgs.QuestionParameters.ShowRememberchk = true;
                    MessageChannel.QuestionEventArgs qarg = eventArgs;

                    // If "always ask" is stored, show a question dialog and memorize the users decision if he whants to
                    if (Settings.Default.CbLockVolume == "AlwaysAsk")
                    {
                        // This call shows the dialog and sets PressedButtonResult and the remember
                        // flag, so both are read only after it.
                        MessageChannel.SendQuestionEvent(qarg, true);
                        if (rememberDecision)
                        {
                            // Remember the decision
                            if (MessageChannel.PressedButtonResult == Strings.Yes)
                            {
                                Settings.Default.CbLockVolume = "AlwaysUnlock";
                                return NativeMethods.ESafeErasePromptAnswer.VolumeUnlock;
                            }

                            if (MessageChannel.PressedButtonResult == Strings.Ignore)
                            {
                                Settings.Default.CbLockVolume = "AlwaysIgnore";
                                return NativeMethods.ESafeErasePromptAnswer.VolumeIgnore;
                            }

                            if (MessageChannel.PressedButtonResult == Strings.Retry)
                            {
                                // Don't remember the settings because showing a messagebox again, would be an annoyance loop
                                Settings.Default.CbLockVolume = "AlwaysAsk";
                                // Retry is never stored as a standing choice, which keeps the
                                // prompt appearing.
                                return NativeMethods.ESafeErasePromptAnswer.VolumeAskUser;
                            }

                            // Any other button result, such as a closed dialog, counts as ignore.
                            return NativeMethods.ESafeErasePromptAnswer.VolumeIgnore;
                        }

                        // Just answer the question and don't save the answer
                        if (MessageChannel.PressedButtonResult == Strings.Yes)
                        {
                            return NativeMethods.ESafeErasePromptAnswer.VolumeUnlock;
                        }

                        if (MessageChannel.PressedButtonResult == Strings.Ignore)
                        {
                            return NativeMethods.ESafeErasePromptAnswer.VolumeIgnore;
                        }

                        if (MessageChannel.PressedButtonResult == Strings.Retry)
                        {
                            return NativeMethods.ESafeErasePromptAnswer.VolumeAskUser;
                        }

                        return NativeMethods.ESafeErasePromptAnswer.VolumeIgnore;
                    }

                    // Get the decision from settings
                    if (Settings.Default.CbLockVolume == "AlwaysUnlock")
                    {
                        return NativeMethods.ESafeErasePromptAnswer.VolumeUnlock;
                    }

                    if (Settings.Default.CbLockVolume == "AlwaysIgnore")
                    {
                        return NativeMethods.ESafeErasePromptAnswer.VolumeIgnore;
                    }

                    // A stored value other than the three known ones sends the question back to
                    // the engine.
                    return NativeMethods.ESafeErasePromptAnswer.VolumeAskUser;
                }

                // With no question listener, locked volumes are skipped.
                return NativeMethods.ESafeErasePromptAnswer.VolumeIgnore;
            }

            return NativeMethods.ESafeErasePromptAnswer.SafeErasePromptOutOfRange;
        }

        /// <summary>
        /// Written by SetCbLockVolume from the dialog and read right after SendQuestionEvent
        /// returns.
        /// </summary>
        private static bool rememberDecision = false;

        /// <summary>
        /// Sets whether the decision about a locked volume, made by the user in the question dialog, should be remembered.
        /// </summary>
        /// <param name="remember"></param>
        public static void SetCbLockVolume(bool remember)
        {
            rememberDecision = remember;
        }

        /// <summary>
        /// Callback that will be called by the engine, to pass informations about the progress of erasing a disk or region.
        /// </summary>
        /// <param name="args">
        /// The args.
        /// </param>
        /// <returns>
        /// Returns 0 (cancel process) or 1 (continue process)
        /// </returns>
        private static int DiskEraseCallBack(NativeMethods._DISKEARSE_CALLBACK args)
        {
            // Engine callbacks may arrive on threads without the configured UI culture.
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
            {
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }

            if (MessageChannel.StopProcessingRequested)
            {
                if (MessageChannel.ImmediateStopRequested)
                {
                    return 0;
                }

                // A graceful stop is answered with 0 once per disk, and later callbacks for that
                // disk return 1.
                if (!MessageChannel.ImmediateStopRequested && !_stopProcessingSentToDisk.Contains(args.iDiskId))
                {
                    _stopProcessingSentToDisk.Add(args.iDiskId);
                    return 0;
                }
            }

            // The lookup can return a whole-disk entry for a region callback.
            XmlFileSystemObject objectToProcess = GetXmlFileSystemObjectByDiskIdAndRegionId(args.iDiskId, args.iRegionId);

            // The "(Disk n)" suffix is appended only to disks, and it becomes part of the report
            // names below.
            var executionEventArgs = new ExecutionEventArgs(DiskEraseTask.Instance)
                                         {
                                             Result = !args.bIsErrorOccurred, 
                                             ProgressInPercent = args.iProgress, 
                                             NameOfFileSystemObject = Strings.Sectors, 
                                             ObjectName =
                                                 objectToProcess.ObjectName
                                                 + (objectToProcess.ObjectType == XmlFileSystemObjectType.Disk
                                                        ? " (Disk " + objectToProcess.DriveNumber + ")"
                                                        : string.Empty), 
                                             TotalBytesToDo = args.llTotalBytesA, 
                                             DiskId = args.iDiskId, 
                                             Itemcount = string.Format(Strings.Of, args.llSectorCurr.ToString("#,##0"), args.llSectorTotal.ToString("#,##0")), 
                                             RemainingTime = Helper.GetFormatedTimeString(new TimeSpan(0, 0, 0, args.iTimeRemain))
                                         };

            if (args.iPassCurr == 0 && args.iPassTotal == 0)
            {
                executionEventArgs.Pass = string.Empty;
            }
            else
            {
                executionEventArgs.Pass = string.Format(Strings.Of, args.iPassCurr, args.iPassTotal);
            }

            // An error flag with no Win32 or engine error code is recorded as success. The item is
            // still finished and reported.
            if (args.bIsErrorOccurred)
            {
                // Without any error code the result counts as successful
                if (args.dwWin32Error == 0 && args.dwSeError == 0)
                {
                    executionEventArgs.Result = true;
                }

                executionEventArgs.ExecutionFinished = true;
                // The message is built only from the Win32 code.
                executionEventArgs.ErrMsg = ManagedMethods.GetWin32ErrMsg(args.dwWin32Error);
                executionEventArgs.DatagridViewLogRowMessage = executionEventArgs.ErrMsg;

                // The serial number is appended so report rows for drives with the same name stay
                // distinguishable.
                InsertItemsIntoReport(null, new InsertItemsIntoReportEventArgs(executionEventArgs.ObjectName + " (" + objectToProcess.SerialNumber + ")", 0, DateTime.Now, executionEventArgs.ErrMsg, false, args.iDiskId));
                DiskEraseChangedState(null, executionEventArgs);

                return 1;
            }

            // Status is reused three times: first as the erased template, then formatted into the
            // log row, and finally replaced by the name and size shown in the report.
            if (args.bDone)
            {
                executionEventArgs.Status = objectToProcess.ObjectType == XmlFileSystemObjectType.Disk ? Strings.DiskErased : Strings.RegionErased;
                executionEventArgs.Status = string.Format(executionEventArgs.Status, executionEventArgs.ObjectName);
                executionEventArgs.DatagridViewLogRowMessage = executionEventArgs.Status;
                executionEventArgs.Status = executionEventArgs.ObjectName + " (" + objectToProcess.ReadableSizeString + ")";
                executionEventArgs.ExecutionFinished = true;
                executionEventArgs.ProgressInPercent = 100;
                executionEventArgs.RemainingTime = string.Empty;

                // ErrMsg is not assigned in this method, so the result falls back to the
                // securely-deleted text unless the args constructor set one.
                string result = executionEventArgs.ErrMsg;

                if (string.IsNullOrEmpty(result))
                {
                    result = Strings.SecurelyDeleted;
                }

                InsertItemsIntoReport(null, new InsertItemsIntoReportEventArgs(executionEventArgs.Status + " (" + objectToProcess.SerialNumber + ")", 0, DateTime.Now, result, false, args.iDiskId));
            }
            else
            {
                executionEventArgs.Status = objectToProcess.ObjectType == XmlFileSystemObjectType.Disk ? Strings.ErasingDisk : Strings.ErasingPartition;
                executionEventArgs.Status = string.Format("{0} {1}", executionEventArgs.Status, executionEventArgs.ObjectName);
                executionEventArgs.DatagridViewLogRowMessage = executionEventArgs.Status;
                // Progress callbacks leave the item open, and only done or error callbacks finish
                // it.
                executionEventArgs.ExecutionFinished = false;
            }

            DiskEraseChangedState(null, executionEventArgs);
            return 1;
        }

        #region Fields

        private readonly bool _analyseOnly;

        private readonly NativeMethods.ESafeEraseMethode _eraseMethod;

        private readonly List<XmlFileSystemObject> _objectsToDelete;

        /// <summary>
        /// Despite its name this is a list, filled in StartProcessing and searched in order.
        /// </summary>
        private static List<XmlFileSystemObject> _objectDictionary;

        #endregion
    }
}
