/*
 * Runs an analysis on a BackgroundWorker and collects what it finds into a static result and an
 * XML report. It looks for files a native free-space scan reports as not securely deleted on each
 * drive, and for objects still present for the internet and Windows/app erase tasks. StartAnalysis
 * resets the static result and report and starts the worker, and _bgWorker_DoWork fills both, with
 * UneraseCallBack supplying scan progress and found file names. When the worker completes, the
 * result gets a warning level from configured limits, the report is written, and matching erase
 * tasks are queued in TasksToExecute before AnalyserFinishedWorking fires. All state is static, so
 * a second StartAnalysis replaces the fields the first one uses, and CancelAnalyzeProcess acts
 * through the shared result state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using MelsaRa.SafeErase.FunctionNative;
using MelsaRa.SafeErase.FunctionNano.Config;
using MelsaRa.SafeErase.FunctionNano.Configuration;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.FunctionNano
{
    /// <summary>
    /// analyse all regions for undeleted files on given windows tasks (this can be the way after is actualy not integreated in any tasks)
    /// </summary>
    public class Analyser
    {
        #region public subclasses

        /// <summary>
        /// Argument for the <see cref="AnalyserReportingProgress"/> eventhandlers.
        /// </summary>
        public class AnalyserProgressEventArgs : EventArgs
        {
            /// <summary>
            /// Create an instance of AnalyserEventArgs.
            /// </summary>
            /// <param name="progressInPercent">Progress in percent.</param>
            /// <param name="scanProgress">The task beeing reported.</param>
            public AnalyserProgressEventArgs(int progressInPercent, AnalyserScanProgress scanProgress)
            {
                // Both values reach AnalyserReportingProgress subscribers unchanged;
                // _bgWorker_ProgressChanged has already capped the percentage at 100 before
                // building these args.
                ProgressInPercent = progressInPercent;
                ScanProgress = scanProgress;
            }
            /// <summary>
            /// Create an instance of AnalyserEventArgs.
            /// </summary>
            /// <param name="progressInPercent">Progress in percent.</param>
            public AnalyserProgressEventArgs(int progressInPercent)
            {
                // ScanProgress stays null here; _bgWorker_ProgressChanged uses this constructor
                // only when the worker reported no user state.
                ProgressInPercent = progressInPercent;
            }

            /// <summary>
            /// Get or set the AnalyserScanProgress.
            /// </summary>
            public AnalyserScanProgress ScanProgress { get; set; }
            /// <summary>
            /// Get and set the current progress in percent.
            /// </summary>
            public int ProgressInPercent { get; set; }
        }

        /// <summary>
        /// Analyser progress hander.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">Arguments of the event.</param>
        public delegate void AnalyserReportingProgressHandler(object sender, AnalyserProgressEventArgs e);

        /// <summary>
        /// Argument for the <see cref="AnalyserFinishedWorking"/> eventhandlers.
        /// </summary>
        public class AnalyserFinishedEventArgs : EventArgs
        {
            /// <summary>
            /// Initialize an instance of the <see cref="AnalyserFinishedEventArgs"/> object.
            /// </summary>
            /// <param name="res">The result.</param>
            public AnalyserFinishedEventArgs(AnalyserFileSearchResult? res)
            {
                // The argument is a copy of the nullable struct taken when the event fires, so
                // later changes to its scalar fields are not seen, though its lists are shared by
                // reference.
                Result = res;
            }

            /// <summary>
            /// Get or set the Result.
            /// </summary>
            public AnalyserFileSearchResult? Result { get; set; }
        }

        /// <summary>
        /// Analyser result progress hander.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">Arguments of the event.</param>
        public delegate void AnalyserFinishedWorkingHandler(object sender, AnalyserFinishedEventArgs e);

        /// <summary>
        /// State of the analyse result.
        /// </summary>
        public enum AnalyserState
        {
            /// <summary>
            /// Negative values describe the run rather than what it found; GetAnalyserState only
            /// ever yields AnalysisWasAborted or one of the warning levels below.
            /// </summary>
            SafeEraseSinceLastAnalysis = -4,
            /// <summary>
            /// One or more settings for the analysis has been changed.
            /// </summary>
            AnalysisOptionsChanged = -3,
            /// <summary>
            /// Set by CancelAnalyzeProcess and by _bgWorker_RunWorkerCompleted when the worker
            /// ended with an exception; every loop in the worker polls for this value and returns
            /// early when it sees it.
            /// </summary>
            AnalysisWasAborted = -2,
            /// <summary>
            /// No analysis has taken place.
            /// </summary>
            NoAnalysisTakenPlace = -1,
            /// <summary>
            /// GetAnalyserState tests limits from level zero upward and the first level whose
            /// limits all hold wins, with level four as the fallback.
            /// </summary>
            WarningLevelZero = 0,
            WarningLevelOne = 1,
            WarningLevelTwo = 2,
            WarningLevelThree = 3,
            WarningLevelFour = 4

        }

        /// <summary>
        /// Result class.
        /// </summary>
        public class FileSearchResultClass
        {
            /// <summary>
            /// Name the search result.
            /// </summary>
            public string FoundFileName;
            /// <summary>
            /// Name the search region.
            /// </summary>
            public XmlFileSystemObject FoundOnRegion;
            
            /// <summary>
            /// FoundOnRegion is the region object built in AddObjectToAnalyserResult, with an empty
            /// name and the path root as its mnemonic.
            /// </summary>
            internal FileSearchResultClass(string foundFileName, XmlFileSystemObject foundOnRegion)
            {
                FoundFileName = foundFileName;
                FoundOnRegion = foundOnRegion;
            }
        }

        /// <summary>
        /// Struct for result of the AnalyerFunction.
        /// </summary>
        public struct AnalyserFileSearchResult
        {
            /// <summary>
            /// These backing lists are created on first access. Reading the struct out of the
            /// nullable static field yields a copy, so callers copy the value, change it and store
            /// it back, which keeps a newly created list.
            /// </summary>
            List<XmlFileSystemObject> _groupedSSDRegionsWhereCannotBeDeleted;
            List<XmlFileSystemObject> _groupedRegionsOfNotProperlyDeletedFiles;

            /// <summary>
            /// List of internat files found by <see cref="Analyser.StartAnalysis"/>. 
            /// </summary>
            public List<FileSearchResultClass> FoundInternetFiles;
            /// <summary>
            /// The number of found unerased files. 
            /// </summary>
            public ulong FoundNotProperlyDeletedFilesCount;
            /// <summary>
            /// List of windows and app files found by <see cref="Analyser.StartAnalysis"/>. 
            /// </summary>
            public List<FileSearchResultClass> FoundWindowsFiles;

         
            /// <summary>
            /// List of regions with undeleted files
            /// </summary>
            public List<XmlFileSystemObject> GroupedRegionsOfNotProperlyDeletedFiles
            {
                get
                {
                    // Because of this lazy creation the getter never returns null, but a list
                    // created on a copy belongs only to that copy.
                    if(_groupedRegionsOfNotProperlyDeletedFiles == null)
                        _groupedRegionsOfNotProperlyDeletedFiles = new List<XmlFileSystemObject>();

                    return _groupedRegionsOfNotProperlyDeletedFiles;
                }
            }

            /// <summary>
            /// Gets a boolean value for <see cref="AtLeastOneItemFound" />.
            /// </summary>
            /// <value><b>true</b>: at least one item is found.</br><b>false:</b> no item was found.</value>
            public bool AtLeastOneItemFound
            {
                // Expects both lists to be assigned, as StartAnalysis does; on a default struct
                // the Count calls throw NullReferenceException. A non-zero value in any one of the
                // three counts makes this true.
                get { return (FoundInternetFiles.Count != 0) || (FoundWindowsFiles.Count != 0) || (FoundNotProperlyDeletedFilesCount != 0); }
            }

            /// <summary>
            /// Method to set manually the number of found unerased files.
            /// </summary>
            /// <param name="count">Number.</param>
            public void SetFoundNotProperlyDeletedFilesCount (ulong count)
            {
                // This is a struct method, so when it is called on a copy taken from
                // _currentAnalyserResult.Value the copy must be stored back, as _bgWorker_DoWork
                // does.
                FoundNotProperlyDeletedFilesCount = count;
            }
            


            /// <summary>
            /// List of >SSD< storage regions/ disks where has been undeleted files found.
            /// </summary>
            public List<XmlFileSystemObject> GroupedSSDRegionsWhereCannotBeDeleted
            {
                get
                {
                    if (_groupedSSDRegionsWhereCannotBeDeleted == null) {
                        _groupedSSDRegionsWhereCannotBeDeleted = new List<XmlFileSystemObject>();
                    }
                        
                    return _groupedSSDRegionsWhereCannotBeDeleted;
                }
            }

            /// <summary>
            /// The state of the result.
            /// </summary>
            public AnalyserState State { get; set; }

            /// <summary>
            /// Set the state of the result.
            /// </summary>
            /// <param name="state">The state.</param>
            public void SetState(AnalyserState state)
            {
                // Like SetFoundNotProperlyDeletedFilesCount, this changes only the struct value it
                // is called on.
                State = state;
                }
            

            /// <summary>
            /// Get a additional error message dependants of the <see cref="AnalyserState"/>.
            /// </summary>
            /// <value>Additional error message.</value>
            public string AdditionalErrorMessage
            {
                get
                {
                    // Joins the display names of the SSD regions with commas and picks the
                    // singular or plural resource text: exactly one region uses the singular text
                    // and several use the plural; with no regions the message stays empty.
                    var message = string.Empty;

                    // This local shadows the property of the same name, so the loop and the count
                    // check use this. to reach the list. Each region contributes its mnemonic, or
                    // its ObjectName when the mnemonic is empty; mnemonics C: and D: give "C:,D:,"
                    // and TrimEnd turns that into "C:,D:".
                    var GroupedSSDRegionsWhereCannotBeDeleted = string.Empty;
                    foreach (var obj in this.GroupedSSDRegionsWhereCannotBeDeleted)
                    {
                        if(string.IsNullOrEmpty(obj.ObjectMnemonicName))
                            GroupedSSDRegionsWhereCannotBeDeleted += obj.ObjectName + ",";
                        else
                            GroupedSSDRegionsWhereCannotBeDeleted += obj.ObjectMnemonicName + ",";
                    }
                    GroupedSSDRegionsWhereCannotBeDeleted = GroupedSSDRegionsWhereCannotBeDeleted.TrimEnd(',');
                    
                    if(this.GroupedSSDRegionsWhereCannotBeDeleted.Count == 1)
                        message = string.Format(Strings.FilesOnRegionCannotBeDeletedBecausDoesNotSupportTrim, GroupedSSDRegionsWhereCannotBeDeleted);
                    else if(this.GroupedSSDRegionsWhereCannotBeDeleted.Count > 1)
                        message = string.Format(Strings.FilesOnRegionsCannotBeDeletedBecausDoesNotSupportTrim, GroupedSSDRegionsWhereCannotBeDeleted);

                    return message;
                }
            }

            /// <summary>
            /// Get a message which displays the result dependants of the <see cref="AnalyserState"/>.
            /// </summary>
            /// <value>string value.</value>
            public string ResultDisplayString
            {
                get
                {
                    // An aborted run reports only the abort, even if items were found before it
                    // stopped.
                    if(State == AnalyserState.AnalysisWasAborted)
                        return Strings.AnalysisAborted;

                    if(AtLeastOneItemFound)
                    {
                        // The counts are summed as ulong. For example, 3 internet files, 2 Windows
                        // files and 1200 unsafely deleted files give 1205, shown as "1,205" under
                        // an English culture, because "#,##0" uses the culture's group separator.
                        ulong numberOfFoundObjects = 0;
                        numberOfFoundObjects += Convert.ToUInt64(this.FoundInternetFiles.Count);
                        numberOfFoundObjects += Convert.ToUInt64(this.FoundWindowsFiles.Count);
                        // The unsafe-deleted count is read from the static current result rather
                        // than from this instance, and counts as 0 when no result exists.
                        numberOfFoundObjects += Convert.ToUInt64(Analyser._currentAnalyserResult?.FoundNotProperlyDeletedFilesCount ?? 0);

                        return string.Format(Strings.AnalysisFoundProblems, numberOfFoundObjects.ToString("#,##0"));
                    }
                    else
                    {

                        // When nothing was found, a run still in NoAnalysisTakenPlace is reported
                        // as not having run, and every other state is reported as having no
                        // problems.
                        if(State == AnalyserState.NoAnalysisTakenPlace)
                            return Strings.NoAnalysisHasTakenPlace;
                        else
                            return Strings.AnalysisFoundNoProblems;
                    }
                }
            }

            /// <summary>
            /// Adds the region at most once. Duplicates are detected with Equals, so the equality
            /// XmlFileSystemObject defines decides what counts as the same region.
            /// </summary>
            internal void AddRegionWithNotSecureDeletedFiles(XmlFileSystemObject regionToAdd)
            {
                if(_groupedRegionsOfNotProperlyDeletedFiles == null)
                    _groupedRegionsOfNotProperlyDeletedFiles = new List<XmlFileSystemObject>();

                if(_groupedRegionsOfNotProperlyDeletedFiles.Find(q => q.Equals(regionToAdd)) == null)
                    _groupedRegionsOfNotProperlyDeletedFiles.Add(regionToAdd);
            }
        }

        /// <summary>
        /// Current progress of the Analyser.
        /// </summary>
        public class AnalyserScanProgress
        {
            /// <summary>
            /// Current Header.
            /// </summary>
            public string CurrentCaption;
            /// <summary>
            /// The current Id of the reporting tasks.
            /// </summary>
            public Guid CurrentObjectGUID;
            /// <summary>
            /// Current task message.
            /// </summary>
            public string CurrentTaskText;

            /// <summary>
            /// Current Volume name.
            /// </summary>
            public string CurrentObjectName;

            /// <summary>
            /// This overload identifies the reporting task by its Id and leaves CurrentObjectName
            /// null.
            /// </summary>
            internal AnalyserScanProgress(string currentTaskText, string currentCaption, Guid currentObjectGUID)
            {
                CurrentCaption = currentCaption;
                CurrentTaskText = currentTaskText;
                CurrentObjectGUID = currentObjectGUID;
            }

            /// <summary>
            /// This overload names the scanned drive and leaves CurrentObjectGUID at Guid.Empty.
            /// </summary>
            internal AnalyserScanProgress(string currentTaskText, string currentCaption, string currentObjectName)
            {
                CurrentCaption = currentCaption;
                CurrentTaskText = currentTaskText;
                CurrentObjectName = currentObjectName;
            }
        }

        #endregion

        #region private subclasses

        /// <summary>
        /// Analyser parameter.
        /// </summary>
        public struct AnalyserParameter
        {
            /// <summary>
            /// Search for undeleted internet files.
            /// </summary>
            public bool AnalyseForUndeletedInternetFiles;
            /// <summary>
            /// Search for undeleted windows and application files.
            /// </summary>
            public bool AnalyseForUndeletedWindowsAndAppFiles;
            /// <summary>
            /// Search for unsafe deleted files
            /// </summary>
            public SharedConfig.AnalyseUnerasedFilesSettingState AnalyseSettingForUnsafeDeletedFiles;
            /// <summary>
            /// Save report automatically after current analyse process.
            /// Report will get a generated name inside settings.
            /// </summary>
            public bool AutomaticSaveReport;
            /// <summary>
            /// Securer cleaning methode.
            /// </summary>
            public NativeMethods.ESafeEraseMethode CleanMethod;
            /// <summary>
            /// Securer undeleted files after <see cref="Analyser.StartAnalysis"/>.
            /// </summary>
            public bool DoCleanAfterAnalyse;
            /// <summary>
            /// Report saving folder.
            /// </summary>
            public string SaveReportFolder;
        }

        /// <summary>
        /// Internal structure of undeleted files like on InternetFiles or WindowsAndAppsFiles.
        /// </summary>
        enum AnalyserSearchType
        {
            /// <summary>
            /// Selects which result list AddObjectToAnalyserResult fills and which report task type
            /// SearchObjectsOfTaskNotDeleted writes.
            /// </summary>
            InternetFiles,
            WindowsFiles
        }

        #endregion

        /// <summary>
        /// Runs once, before any static member of Analyser is first used, so UneraseCallBack is
        /// already registered with ServiceInterface when _bgWorker_DoWork calls UneraseAnalyze.
        /// </summary>
        static Analyser()
        {
            ServiceInterface._uneraseCallback = new ServiceInterface.UneraseCallback(UneraseCallBack);
        }

        #region public methods

        /// <summary>
        /// Start Analysis.
        /// </summary>
        /// <param name="startParameter">Analyser parameter see <see cref="AnalyserParameter"/>.</param>
        public static void StartAnalysis(AnalyserParameter startParameter)
        {
            
            try
            {
                // Creates a fresh result with empty lists and state NoAnalysisTakenPlace. The
                // state stays so until the worker completes, and CancelAnalyzeProcess can abort
                // only while it does.
                _currentAnalyserResult = new AnalyserFileSearchResult()
                {
                    FoundInternetFiles = new List<FileSearchResultClass>(),
                    FoundNotProperlyDeletedFilesCount = 0,
                    FoundWindowsFiles = new List<FileSearchResultClass>(),
                    State = AnalyserState.NoAnalysisTakenPlace
                };

                ServiceInterface.SetUpdateInterval(100);

                // Creates a new worker on every call. Handlers are attached to this instance only,
                // and _bgWorker from now on points to it.
                _bgWorker = new BackgroundWorker
                {
                    WorkerReportsProgress = true,
                    WorkerSupportsCancellation = true
                };
                _bgWorker.ProgressChanged += _bgWorker_ProgressChanged;
                _bgWorker.RunWorkerCompleted += _bgWorker_RunWorkerCompleted;
                _bgWorker.DoWork += _bgWorker_DoWork;
                // The report starts as Success with no tasks. _bgWorker_DoWork appends tasks and
                // objects, and cancellation or a worker exception switches Status to Aborted.
                _report = new XmlAnalyserReport()
                {
                    Username = WindowsIdentity.GetCurrent().Name,
                    DeleteMethod = Strings.Analysis,
                    DeleteMethodBriefDescription = string.Empty,
                    ProductName = Constants.ProductName,
                    ProductVersion = Constants.AssemblyFileVersion,
                    XmlAnalyserReportTask = new XmlAnalyserReportTask[0],
                    StartTime = DateTime.Now.ToString(),
                    Status = XmlAnalyserReportStatus.Success,
                    ShowLocationAndSignature = SharedConfig.UserSettings.ShowLocationAndSignatureOnReports,
                    ComputerName = Environment.MachineName
                };

                // Stored as a nullable so the worker reads it through ?. checks, where an unset
                // value counts as false. The log line below records the chosen options.
                _startParameter = startParameter;
                ServiceInterface.WriteToLog(string.Format(
                    @"AnalyserParameters: {0}AnalyseForUndeletedInternetFiles {1}{0}AnalyseForUndeletedWindowsAndAppFiles {2}{0}AnalyseSettingForUnsafeDeletedFiles {3}{0}DoCleanAfterAnalyse {4}{0}CleanMethod {5}{0}",
                        Environment.NewLine, startParameter.AnalyseForUndeletedInternetFiles.ToString(),
                        startParameter.AnalyseForUndeletedWindowsAndAppFiles.ToString(),
                        startParameter.AnalyseSettingForUnsafeDeletedFiles.ToString(), startParameter.DoCleanAfterAnalyse.ToString(),
                        startParameter.CleanMethod.ToString()));


                // DoWork runs on a thread-pool thread. ProgressChanged and RunWorkerCompleted are
                // raised through the synchronization context captured here, so in a UI application
                // they run on the UI thread.
                _bgWorker.RunWorkerAsync(); //start analyse on new thread
            }
            catch (Exception ex)
            {
                // Setup failures are logged and rethrown to the caller; failures inside the worker
                // instead arrive as e.Error in _bgWorker_RunWorkerCompleted.
                Helper.LogException(ex);
                throw;
            }
         
        }


        /// <summary>
        /// Abort analysis.
        /// </summary>
        public static void CancelAnalyzeProcess()
        {
            // Cancelling twice does nothing. When no result exists, the != test below is true, so
            // the call also returns without doing anything.
            if(_currentAnalyserResult?.State == AnalyserState.AnalysisWasAborted)
                return;

            // Only a run still in NoAnalysisTakenPlace can be aborted; after completion the state
            // holds a warning level and the call returns.
            if(_currentAnalyserResult?.State != AnalyserState.NoAnalysisTakenPlace)
                return;

            // The value is copied, changed and stored back, because calling SetState on the
            // nullable's Value would change only a temporary copy.
            var result = _currentAnalyserResult.Value;
            result.SetState(AnalyserState.AnalysisWasAborted);
            _currentAnalyserResult = result;

            // Marking the report Aborted makes _bgWorker_RunWorkerCompleted delete the report file
            // after writing it.
            if(_report != null)
                _report.Status = XmlAnalyserReportStatus.Aborted;

            // With a worker, CancelAsync sets CancellationPending, which UneraseCallBack checks,
            // and completion then follows through _bgWorker_RunWorkerCompleted. Without a worker,
            // the finished event is raised here directly.
            if(_bgWorker != null)
                _bgWorker.CancelAsync();
            else
                InvokeAnalyserFinishedWorking(new AnalyserFinishedEventArgs(_currentAnalyserResult));
        }
        #endregion
        
        #region private members

        /// <summary>
        /// Analyser reporting progress event.
        /// </summary>
        public static event AnalyserReportingProgressHandler AnalyserReportingProgress;
        /// <summary>
        /// Eventhandler for <see cref="AnalyserReportingProgress"/>.
        /// </summary>
        static void InvokeAnalyserReportingProgress(AnalyserProgressEventArgs e)
        {
            // Raised with a null sender because the event is static.
            AnalyserReportingProgress?.Invoke(null, e);
        }

        /// <summary>
        /// Analyser work finished event.
        /// </summary>
        public static event AnalyserFinishedWorkingHandler AnalyserFinishedWorking;

        /// <summary>
        /// Eventhandler for <see cref="AnalyserFinishedWorking"/>.
        /// </summary>
        static void InvokeAnalyserFinishedWorking(AnalyserFinishedEventArgs e)
        {
            // Subscribers receive the result copy held in the args, with its lists shared with
            // _currentAnalyserResult.
            AnalyserFinishedWorking?.Invoke(null, e);
        }

        /// <summary>
        /// This is the callback registered in the static constructor. A null filename is a progress
        /// tick for the current drive, and a non-null filename is a found file that gets recorded.
        /// It returns 0 once the worker has a pending cancellation and 1 otherwise.
        /// </summary>
        static int UneraseCallBack(string filename, int progress, ulong foundFiles)
        {
            var culture = CurrentCulture;
            // The callback may run on a thread with a different UI culture, so the culture is set
            // before resource strings are formatted.
            if(Thread.CurrentThread.CurrentUICulture != culture)
                Thread.CurrentThread.CurrentUICulture = culture;

            if(_bgWorker?.CancellationPending ?? false)
                return 0;

            if(filename == null)
            {
                // Builds a two-line text. For example, drive D: at 40% with 1234 files found gives
                // the searching text followed by " (40%)" and a line with "1,234". The count is
                // blank when no list exists, because string.Format writes null as empty.
                var task1 = string.Format(Strings.DriveIsBeingSearched, _currentAnalyzeDriveForUnerase) +
                            string.Format(" ({0}%)", progress) + Environment.NewLine + string.Format(Strings.FoundFiles, _foundAnalyserFiles?.Count.ToString("#,##0"));

                var scanProgress = new AnalyserScanProgress(task1, Strings.AnalyseInProgress, _currentAnalyzeDriveForUnerase ?? string.Empty);
                // The progress value is passed as received; values over 100 are capped in
                // _bgWorker_ProgressChanged.
                _bgWorker?.ReportProgress(progress, scanProgress);
            }
            else
            {
                // Each found file becomes one formatted report line, and _bgWorker_DoWork later
                // counts these lines as that drive's finds.
                _foundAnalyserFiles?.Add(string.Format(Strings.UnsafeDeletedFile, filename));
            }

            return 1;
        }
       
        /// <summary>
        /// The worker body does three things in order: the per-drive scan for unsafely deleted
        /// files, then the internet tasks, then the Windows and app tasks, each only when its
        /// parameter is set. Every loop polls the shared state for AnalysisWasAborted and returns
        /// early, leaving the finishing work to _bgWorker_RunWorkerCompleted.
        /// </summary>
        private static void _bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                ServiceInterface.WriteToLog("Analysis started");

                // Thread-pool threads keep their own UI culture, so without this the resource
                // strings would use that thread's default culture.
                var culture = CurrentCulture;
                if(Thread.CurrentThread.CurrentUICulture != culture)
                {
                    Thread.CurrentThread.CurrentUICulture = culture;
                    ServiceInterface.WriteToLog("Thread Culture started");
                }

                // CancelAnalyzeProcess may already have run between RunWorkerAsync and this point.
                if(_currentAnalyserResult?.State == AnalyserState.AnalysisWasAborted)
                {
                    ServiceInterface.WriteToLog("AnalysisWasAborted");
                    return;
                }

                ServiceInterface.WriteToLog("Try to get Drives and regions");

                // The drive list is kept in _allDisks, and only the drive scan loop below reads
                // it.
                _allDisks = ManagedMethods.GetDrivesAndRegions(true, true, true);

                ServiceInterface.WriteToLog(string.Format("Get {0} drives and regions", _allDisks.Count));

                _currentProgressInPercent = 0;

                // The drive scan needs the setting to be both enabled and set to true, plus the
                // ScanFreeSpace user setting and administrator rights; a missing parameter counts
                // as false.
                if
                (
                    (_startParameter?.AnalyseSettingForUnsafeDeletedFiles.HasFlag(SharedConfig.AnalyseUnerasedFilesSettingState.ANALYSE_SCAN_ENABLED) ?? false) &&
                    (_startParameter?.AnalyseSettingForUnsafeDeletedFiles.HasFlag(SharedConfig.AnalyseUnerasedFilesSettingState.ANALYSE_SCAN_IS_SET_TRUE) ?? false) &&
                    SharedConfig.UserSettings.ScanFreeSpace && Helper.UserIsAdministrator
                ) //search on all drives
                {
                    ServiceInterface.WriteToLog("Start AnalyseUnerasedFiles");
                    // Checked once before the first drive as well, so an abort during the drive
                    // listing stops before any scan starts.
                    if(_currentAnalyserResult?.State == AnalyserState.AnalysisWasAborted)
                    {
                        ServiceInterface.WriteToLog("AnalysisWasAborted");
                        return;
                    }
                    foreach(var drive in _allDisks)
                    {
                        // Boot and RAM disks are skipped here, and again in CleanToDeleteList.
                        if(drive.ObjectName == "X:\\(Boot)" || drive.ObjectName.Contains("Microsoft Corporation RamDisk"))
                            continue;

                        if(_currentAnalyserResult?.State == AnalyserState.AnalysisWasAborted)
                        {
                            ServiceInterface.WriteToLog("AnalysisWasAborted");
                            return;
                        }

                        // Disabled drives are neither scanned nor counted.
                        if(drive.ObjectIsDisabled)
                            continue;
                        
                        //build volume name for report
                        _currentAnalyzeDriveForUnerase = string.IsNullOrEmpty(drive.VolumeLetter) ? Strings.UnnamedDisk : drive.VolumeLetter;
                        ServiceInterface.WriteToLog("Start " + _currentAnalyzeDriveForUnerase);

                        //report starting of analyse of one drive/ volume
                        var progressMessage = string.Format(Strings.DriveIsBeingSearched,_currentAnalyzeDriveForUnerase);
                        _bgWorker?.ReportProgress(0, new AnalyserScanProgress(progressMessage, Strings.AnalyseInProgress, drive.ObjectName));

                        //start analysing
                        if(_foundAnalyserFiles != null)
                            _foundAnalyserFiles = null;
                            
                        // A new list is made per drive, so each drive's count and report lines
                        // start from zero while UneraseCallBack fills the list.
                        _foundAnalyserFiles = new List<string>();
                        // UneraseCallBack is the only code in this class that adds to
                        // _foundAnalyserFiles, and the list is read right after this call.
                        ServiceInterface.UneraseAnalyze((uint)drive.DiskId, (uint)drive.RegionNumber);

                        //add reports
                        if(_foundAnalyserFiles.Count > 0)
                        {
                            // A drive with finds gets its own report task listing every found
                            // line. The drive object is also recorded so that CleanToDeleteList
                            // can queue it for free-space wiping.
                            _report?.InsertNewReportTask(string.Format(Strings.UnsafeDeletedFilesFoundOnDrive,_currentAnalyzeDriveForUnerase), string.Empty, XmlAnalyserReportTaskType.UnsafeDeletedFiles);
                            _report?.InsertNewReportTaskObject(_foundAnalyserFiles);
                            //add drive with undeleted Files for data erasing of all found drives on this analyse method
                            if(_currentAnalyserResult != null)
                            {
                                // The value is copied, changed and stored back, because
                                // AddRegionWithNotSecureDeletedFiles may create the list on the
                                // copy.
                                var regionResult = _currentAnalyserResult.Value;
                                regionResult.AddRegionWithNotSecureDeletedFiles(drive);
                                _currentAnalyserResult = regionResult;
                            }
                        }
                        
                        //set found number or undeleted files
                        if(_currentAnalyserResult != null)
                        {
                            var searchResult = _currentAnalyserResult.Value;
                            // Keeps a running total over all drives: for example, 12 finds on C:
                            // and 3 on D: give 15, and drives with no finds add 0.
                            searchResult.SetFoundNotProperlyDeletedFilesCount(_currentAnalyserResult.Value.FoundNotProperlyDeletedFilesCount + (ulong)_foundAnalyserFiles.Count);
                            _currentAnalyserResult = searchResult;
                        }
                    }
                    ServiceInterface.WriteToLog("End AnalyseUnerasedFiles");
                }
                else
                {
                    // This branch only logs; the run continues with the task searches below.
                    ServiceInterface.WriteToLog("AnalyseUnerasedFiles not performed. EraseFreeSpace is " + SharedConfig.UserSettings.EraseFreeSpace + ", EraseMFT is " + SharedConfig.UserSettings.EraseMFT + ", EraseClusterTips is " + SharedConfig.UserSettings.EraseClusterTips + ", UserIsAdministrator is " + Helper.UserIsAdministrator);
                }
                
                // Runs only when the option is set and the internet task instance exists.
                if(_startParameter?.AnalyseForUndeletedInternetFiles == true && DeleteInternetFilesTask.Instance != null)
                {
                    ServiceInterface.WriteToLog("Start AnalyseForUndeletedInternetFiles");
                    foreach(var task in DeleteInternetFilesTask.Instance.ChildTasks)
                    {
                        if(_currentAnalyserResult?.State == AnalyserState.AnalysisWasAborted)
                        {
                            ServiceInterface.WriteToLog("AnalysisWasAborted");
                            return;
                        }

                        // Password and form data and favorites are never searched, matching the
                        // same exclusions in CleanToDeleteList.
                        if(task.IgnoreId == BaseTask.IgnoreID.PasswordAndFormularFiles)
                        {
                            ServiceInterface.WriteToLog("Password and Formularfiles ignored");
                            continue;
                        }
                        
                        if(task.IgnoreId == BaseTask.IgnoreID.Favorites)
                        {
                            ServiceInterface.WriteToLog("Favorites ignored");
                            continue;
                        }

                        // Skips browsers the user excluded from deletion and programs whose
                        // installed major version is unsupported. CleanToDeleteList applies the
                        // same test, so the tasks it queues are exactly the ones searched here.
                        if
                        (
                            (!SharedConfig.UserSettings.DelChrome && (task.ProgramName?.Contains(GlobalsBrowser.BrowserGoogleChromeName) ?? false)) || 
                            (!SharedConfig.UserSettings.DelFirefox && (task.ProgramName?.Contains(GlobalsBrowser.BrowserMozillaFirefoxName) ?? false)) || 
                            (!SharedConfig.UserSettings.DelEdge && (task.ProgramName?.Contains(GlobalsBrowser.BrowserInternetExplorerName) ?? false)) ||
                            !task.InstalledProgramMajorVersionIsSupported
                        )
                        {
                            ServiceInterface.WriteToLog(task.ProgramName + "  ignored");
                            continue;
                        }

                        ServiceInterface.WriteToLog("Start " + task.Description);

                        //report starting analyse of task
                        var scanProgress = new AnalyserScanProgress(Strings.SearchForInternetFiles, Strings.AnalyseInProgress, task.Id);
                        // The percentage reported here is _currentProgressInPercent, which was
                        // reset to 0 at the start of DoWork.
                        _bgWorker?.ReportProgress(_currentProgressInPercent, scanProgress);

                        //start analyse of task
                        _currentAnalyserResult = SearchObjectsOfTaskNotDeleted(task, AnalyserSearchType.InternetFiles, Strings.SearchForInternetFiles);
                    }
                    ServiceInterface.WriteToLog("End AnalyseForUndeletedInternetFiles");
                }
                // Windows and app tasks have no skip filters, so every child task is searched.
                // SearchObjectsOfTaskNotDeleted returns the static field itself, so its return
                // value need not be stored.
                if(_startParameter?.AnalyseForUndeletedWindowsAndAppFiles == true && DeleteWindowsAndAppFilesTask.Instance != null)
                {
                    ServiceInterface.WriteToLog("Start AnalyseForUndeletedWindowsAndAppFiles");
                    foreach(var task in DeleteWindowsAndAppFilesTask.Instance.ChildTasks)
                    {
                        if(_currentAnalyserResult?.State == AnalyserState.AnalysisWasAborted)
                        {
                            ServiceInterface.WriteToLog("AnalysisWasAborted");
                            return;
                        }

                        ServiceInterface.WriteToLog($"Start {task.Description}");
                        //report starting analyse of task
                        var scanProgress = new AnalyserScanProgress(Strings.SearchForWindowsFiles, Strings.AnalyseInProgress, task.Id);
                        _bgWorker?.ReportProgress(_currentProgressInPercent, scanProgress);
                        //start analyse of task
                        SearchObjectsOfTaskNotDeleted(task, AnalyserSearchType.WindowsFiles, Strings.SearchForWindowsFiles);
                    }
                    ServiceInterface.WriteToLog("End AnalyseForUndeletedWindowsAndAppFiles");
                }
                ServiceInterface.WriteToLog("Analyse Ended");
            }
            catch(Exception ex)
            {
                // Rethrowing lets BackgroundWorker pass the exception to
                // _bgWorker_RunWorkerCompleted as e.Error, which marks the run as aborted.
                Helper.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Maps a task Id to a path fragment. Objects of that task whose path contains the fragment
        /// are left out of its results, while other tasks still report such paths.
        /// </summary>
        private static Dictionary<Guid, string> IgnoreObjectsWhileScanning = new Dictionary<Guid, string>
        {
            { new Guid("{F2451503-CF67-401c-B6EB-1B933781939A}"), "index.dat" },
            { new Guid("{512FFC26-3417-496a-9D04-9E7BCD20DE09}"), "index.dat" },
            { new Guid("{ce1a1a48-1109-4852-9b63-d1be6ae07df9}"), "index.dat" },
            { new Guid("{2D10D36F-61EC-4250-B048-D30F404314BC}"), "FXSAPIDebugLogFile" }
        };

        /// <summary>
        /// search for all non deleted files for one task (BaseTask).
        /// </summary>
        /// <param name="taskToSearch">the task witch tasks needs to be analysed</param>
        /// <param name="searchType">type of search (windows and app related or internet related)</param>
        /// <param name="reportString">Report message</param>
        /// <returns></returns>
        static AnalyserFileSearchResult? SearchObjectsOfTaskNotDeleted(BaseTask taskToSearch, AnalyserSearchType searchType, string reportString)
        {
            // Makes sure the report task header is written once per task, and only when at least
            // one object is not skipped, so a task with nothing found leaves no empty header.
            var firstSearch = true;
            

            foreach(var currentObjectToSearch in GetObjectsToSearch(taskToSearch))
            {
                // The abort check is repeated between steps, so a cancellation takes effect within
                // the current object.
                if(_currentAnalyserResult?.State == AnalyserState.AnalysisWasAborted)
                    return _currentAnalyserResult;
                
                // A task without an entry in the ignore map skips nothing.
                if(IgnoreObjectsWhileScanning.ContainsKey(taskToSearch.Id))
                {
                    var ignoreObject = IgnoreObjectsWhileScanning[taskToSearch.Id];
                    if(currentObjectToSearch.ObjectPath.Contains(ignoreObject)) //if Object is ignored by this task skip it
                        continue;
                }
                
                if(firstSearch) //print them a tasks less time
                {
                    if(searchType == AnalyserSearchType.WindowsFiles)
                        _report?.InsertNewReportTask(taskToSearch.NameForAnalyser, taskToSearch.ProgramName, XmlAnalyserReportTaskType.Windows);
                    else
                        _report?.InsertNewReportTask(taskToSearch.NameForAnalyser, taskToSearch.ProgramName, XmlAnalyserReportTaskType.Internet);

                    firstSearch = false;
                }

                if(_currentAnalyserResult?.State == AnalyserState.AnalysisWasAborted)
                    return _currentAnalyserResult;
                var reportTaskName = string.Empty;
                // Registry keys are listed by full path, and files and folders by name; any type
                // other than RegistryKey or File uses the folder text.
                switch(currentObjectToSearch.ObjectType)
                {
                    case XmlFileSystemObjectType.RegistryKey:
                        reportTaskName = "Registry Key: {0}";
                         _report?.InsertNewReportTaskObject(string.Format(reportTaskName, currentObjectToSearch.ObjectPath)); //print found Registry object
                        break;
                    case XmlFileSystemObjectType.File:
                        reportTaskName = Strings.TemporaryFile;
                         _report?.InsertNewReportTaskObject(string.Format(reportTaskName, currentObjectToSearch.ObjectName)); //print found file object
                        break;
                    default:
                        reportTaskName = Strings.TemporaryFolder;
                         _report?.InsertNewReportTaskObject(string.Format(reportTaskName, currentObjectToSearch.ObjectName)); //print found folder object
                        break;
                }

                if(_currentAnalyserResult?.State == AnalyserState.AnalysisWasAborted)
                    return _currentAnalyserResult;
                 // Every listed object counts as one find, and the size of each list is what
                 // IsInLimit compares to the thresholds.
                 AddObjectToAnalyserResult(currentObjectToSearch, searchType); //add found file/ object to search result.

                if(_currentAnalyserResult?.State == AnalyserState.AnalysisWasAborted)
                    return _currentAnalyserResult;
                         // Reports progress once per object, naming the task by its Id.
                         var scanProgress = new AnalyserScanProgress(reportString, Strings.AnalyseInProgress, taskToSearch.Id);
                        _bgWorker?.ReportProgress(_currentProgressInPercent, scanProgress); //report current search progress.
            }
            // Always returns the static field itself, whether or not the loop stopped early.
            return _currentAnalyserResult;
        }

        /// <summary>
        /// Create list with all undeleted files from one task.
        /// </summary>
        /// <param name="taskToSearch">Task what needs to be searched.</param>
        /// <returns></returns>
        static List<XmlFileSystemObject> GetObjectsToSearch(BaseTask taskToSearch)
            {
            // Recycler tasks are resolved from the trash listing here; every other task resolves
            // its own targets.
            var listOfObjects = new List<XmlFileSystemObject>();

            if(taskToSearch is DeleteRecyclerTask)
            {
                if(_currentAnalyserResult?.State == AnalyserState.AnalysisWasAborted)
                    return listOfObjects;

                var files = ManagedMethods.ListTrashFiles(false); //list all trash files (without recycler files!).

                if(_currentAnalyserResult?.State == AnalyserState.AnalysisWasAborted)
                    return listOfObjects;

                foreach(var file in files)
                {
                    XmlFileSystemObject anObject;
                    // Paths that exist as files get their length, and anything else is measured as
                    // a directory. If the size lookup throws, the object is created without a
                    // size: as a File when the path is a file and as a Folder otherwise.
                    if(File.Exists(file))
                    {
                        try
                        {
                            var fileSize = new FileInfo(file).Length;
                            anObject = new XmlFileSystemObject(file, XmlFileSystemObjectType.File, fileSize);
                        }
                        catch
                        {
                            anObject = new XmlFileSystemObject(file, XmlFileSystemObjectType.File);
                        }
                    }
                    else
                    {
                        try
                        {
                            var fileSize = Helper.GetDirectorySize(file);
                            anObject = new XmlFileSystemObject(file, XmlFileSystemObjectType.File, fileSize);
                        }
                        catch
                        {
                            anObject = new XmlFileSystemObject(file, XmlFileSystemObjectType.Folder);
                        }
                    }

                    // Objects are added one at a time, so an abort returns the part listed so far.
                    listOfObjects.Add(anObject);
                    if(_currentAnalyserResult?.State == AnalyserState.AnalysisWasAborted)
                        return listOfObjects;
                }
            }
            else
                listOfObjects = taskToSearch.ResolveTargetObjects(); //will list all files and folders in task which needs to be 
            
            return listOfObjects;
        }

        /// <summary>
        /// add all not deleted files to result.
        /// </summary>
        /// <param name="objectToAdd">object which needs to be add</param>
        /// <param name="searchType">type of search</param>
        static void AddObjectToAnalyserResult(XmlFileSystemObject objectToAdd, AnalyserSearchType searchType) 
        {
            // The mnemonic is the path's root, for example C:\ for C:\Users\x\a.tmp. If reading
            // the path throws, the mnemonic stays empty and the object is still added.
            var mnemonic = string.Empty;

            if(objectToAdd.ObjectType == XmlFileSystemObjectType.File)
            {
                try
                {
                    var fileInfo = new FileInfo(objectToAdd.ObjectPath);
                    // A file path with no parent directory is dropped without being counted.
                    if(fileInfo.Directory == null)
                        return;
                    mnemonic = fileInfo.Directory.Root.Name;

                }
                catch(Exception)
                {
                    //don't report
                }
            }
            else
            {
                try
                {
                    var directoryInfo = new DirectoryInfo(objectToAdd.ObjectPath);
                    mnemonic = directoryInfo.Root.Name;
                }
                catch(Exception)
                {
                    //don't report
                }
            }

            // Each find gets its own region object with an empty name, so only the mnemonic
            // identifies the drive.
            var nameOfNotDeletedFile = new XmlFileSystemObject(string.Empty, XmlFileSystemObjectType.Region)
            {
                ObjectMnemonicName = mnemonic,
            };

            var foundFileResult = new FileSearchResultClass(objectToAdd.ObjectName, nameOfNotDeletedFile);


            // Going through the nullable copy, Add still reaches the shared list because List is a
            // reference type; with no current result nothing is added.
            switch(searchType)
            {
                case AnalyserSearchType.InternetFiles:
                    _currentAnalyserResult?.FoundInternetFiles.Add(foundFileResult);
                    break;

                case AnalyserSearchType.WindowsFiles:
                    _currentAnalyserResult?.FoundWindowsFiles.Add(foundFileResult);
                    break;
            }
        }

        /// <summary>
        /// Analyse <see cref="_currentAnalyserResult"/> to <see cref="AnalyserState"/>.
        /// </summary>
        /// <returns>New state.</returns>
        static AnalyserState GetAnalyserState()
        {
            // A limits object is required; a null one stops the state calculation with a
            // NullReferenceException.
            var readAnalyserStatusLimits = GetAnalyzerStatusLimit();

            if(readAnalyserStatusLimits == null)
                throw new NullReferenceException("analyserStatusLimits");
            try
            {
                // Levels are tested from least to most severe. For example, if level zero allows 0
                // Windows files with its other thresholds at -1 and level one allows 10, a result
                // with 4 Windows files fails level zero and passes level one, giving
                // WarningLevelOne.
                if(IsInLimit(readAnalyserStatusLimits.WarningLevelZero, _currentAnalyserResult))
                {
                    // For levels zero to two, a run cancelled through CancelAnalyzeProcess keeps
                    // AnalysisWasAborted instead of the level.
                    if(_currentAnalyserResult?.State == AnalyserState.AnalysisWasAborted)
                        return AnalyserState.AnalysisWasAborted;
                    
                    return AnalyserState.WarningLevelZero;
                }
                    

                if(IsInLimit(readAnalyserStatusLimits.WarningLevelOne, _currentAnalyserResult))
                {
                    if(_currentAnalyserResult?.State == AnalyserState.AnalysisWasAborted)
                        return AnalyserState.AnalysisWasAborted;
                    
                    return AnalyserState.WarningLevelOne;
                }
                
                if(IsInLimit(readAnalyserStatusLimits.WarningLevelTwo, _currentAnalyserResult))
                {
                    if(_currentAnalyserResult?.State == AnalyserState.AnalysisWasAborted)
                        return AnalyserState.AnalysisWasAborted;
                    
                    return AnalyserState.WarningLevelTwo;
                }
                    

                if(IsInLimit(readAnalyserStatusLimits.WarningLevelThree, _currentAnalyserResult))
                    return AnalyserState.WarningLevelThree;

                // Any result that exceeds level three's limits ends here at level four.
                IsInLimit(readAnalyserStatusLimits.WarningLevelFour, _currentAnalyserResult);

                return AnalyserState.WarningLevelFour;

            }
            catch(Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// A threshold of -1 disables that check. A count above an enabled threshold fails the
        /// level, and a count equal to it passes: with threshold 5, 5 internet files pass and 6
        /// fail. With a null result every lifted comparison is false, so the level passes.
        /// </summary>
        static bool IsInLimit(AnalyserStatusLimit limit, AnalyserFileSearchResult? result)
        {
            if(limit.FoundWindowsFilesThreshold != -1 && result?.FoundWindowsFiles.Count > limit.FoundWindowsFilesThreshold)
                return false;

            if(limit.FoundInternetFilesThreshold != -1 && result?.FoundInternetFiles.Count > limit.FoundInternetFilesThreshold)
                return false;

            if(limit.FoundNotProperlyDeletedFilesThreshold != -1 && (long?)result?.FoundNotProperlyDeletedFilesCount > limit.FoundNotProperlyDeletedFilesThreshold)
                return false;

            return true;
        }

        /// <summary>
        /// Clean toDelete List and put new result on it.
        /// </summary>
        static void CleanToDeleteList()
        {
            // Queues erase work for each kind of find the run produced. It runs after every
            // completed run, aborted ones included, using whatever had been found by then.
            if((_currentAnalyserResult?.FoundNotProperlyDeletedFilesCount ?? 0) != 0)
            {
                //reset file list for undeleted files of one clean process
                if(FreeSpaceWipingTask.Instance != null && TasksToExecute.Add(FreeSpaceWipingTask.Instance, true))
                {
                    // Only when TasksToExecute.Add accepts the wiping task are its earlier
                    // selections cleared and replaced by the drives recorded in _bgWorker_DoWork.
                    FreeSpaceWipingTask.Instance.UserSelectedFileSystemObjects?.Clear();
                    //add undeleted files list to recycler/ drive-cleaning task (current only drive cleaning)
                    if(_currentAnalyserResult.HasValue)
                    {
                        var result = _currentAnalyserResult.Value;
                        foreach(var fsObj in result.GroupedRegionsOfNotProperlyDeletedFiles)
                        {
                            // Applies the same boot and RAM disk exclusion as the drive scan.
                            if(fsObj.ObjectName == "X:\\(Boot)" || fsObj.ObjectName.Contains("Microsoft Corporation RamDisk"))
                                continue;

                            FreeSpaceWipingTask.Instance.UserSelectedFileSystemObjects?.Add(fsObj);
                        }
                    }
                }
            }

            // This is a lifted comparison on a nullable, so it is false when no result exists.
            if(_currentAnalyserResult?.FoundInternetFiles.Count > 0)
            {
                //add unerased internet files to erase
                if(DeleteInternetFilesTask.Instance != null)
                {
                    foreach(var task in DeleteInternetFilesTask.Instance.ChildTasks)
                    {
                        // Uses the same filter as _bgWorker_DoWork, so every searched internet
                        // task is queued, whether or not that task had finds of its own.
                        if(task.IgnoreId == BaseTask.IgnoreID.PasswordAndFormularFiles || task.IgnoreId == BaseTask.IgnoreID.Favorites)
                            continue;

                        if
                        (
                            (!SharedConfig.UserSettings.DelChrome && (task.ProgramName?.Contains(GlobalsBrowser.BrowserGoogleChromeName) ?? false)) || 
                            (!SharedConfig.UserSettings.DelFirefox && (task.ProgramName?.Contains(GlobalsBrowser.BrowserMozillaFirefoxName) ?? false)) || 
                            (!SharedConfig.UserSettings.DelEdge && (task.ProgramName?.Contains(GlobalsBrowser.BrowserInternetExplorerName) ?? false)) || 
                            !task.InstalledProgramMajorVersionIsSupported
                            ) 
                            continue;

                        TasksToExecute.Add(task);
                    }
                }
            }
            if(_currentAnalyserResult?.FoundWindowsFiles.Count > 0)
            {
                // add unerased windows and app files to erase
                if(DeleteWindowsAndAppFilesTask.Instance != null)
                {
                    // Every Windows and app child task is queued as soon as any Windows file was
                    // found.
                    foreach(var task in DeleteWindowsAndAppFilesTask.Instance.ChildTasks)
                    {
                        TasksToExecute.Add(task);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the report and keeps it in cachedReport; _bgWorker_RunWorkerCompleted then uses
        /// cachedReport to delete the file of an aborted run.
        /// </summary>
        static void CacheReport()
        {
            XmlAnalyserReport.ToFileSystem(_report);
            cachedReport = _report;
        }

        /// <summary>
        /// Runs through the synchronization context captured by RunWorkerAsync. It sets the UI
        /// culture so that subscribers formatting resource strings get the configured culture.
        /// </summary>
        static void _bgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var culture = CurrentCulture;
            if(Thread.CurrentThread.CurrentUICulture != culture)
                Thread.CurrentThread.CurrentUICulture = culture;

            var progress = e.ProgressPercentage;
            // UneraseCallBack passes progress on unchanged, so values are capped here: for
            // example, 130 becomes 100.
            if(progress > 100)
                progress = 100;

            
            // No user state means a bare percentage; a user state that is not an
            // AnalyserScanProgress is dropped without raising the event.
            if(e.UserState == null)
            {
                InvokeAnalyserReportingProgress(new AnalyserProgressEventArgs(progress));
                return;
            }

            var task = e.UserState as AnalyserScanProgress;
            if(task != null)
                InvokeAnalyserReportingProgress(new AnalyserProgressEventArgs(progress, task));
        }

        /// <summary>
        /// The order of steps matters. The report is finalized before CacheReport writes it, the
        /// result state is set before CleanToDeleteList and the finished event read it, and an
        /// aborted report file is deleted only after it has been written.
        /// </summary>
        static void _bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var culture = CurrentCulture;
            if(Thread.CurrentThread.CurrentUICulture != culture)
                Thread.CurrentThread.CurrentUICulture = culture;


            if(_report != null)
            {
                _report.EndTime = DateTime.Now.ToString();
                // Empty unless SSD regions were recorded in the result.
                _report.AdditionalErrorMessage = _currentAnalyserResult?.AdditionalErrorMessage;
                if(e.Error != null)
                    _report.Status = XmlAnalyserReportStatus.Aborted;
            }
            if(_currentAnalyserResult != null)
            {
                var result = _currentAnalyserResult.Value;
                // A worker exception aborts the run; otherwise the warning level comes from the
                // configured limits.
                result.SetState(e.Error != null ? AnalyserState.AnalysisWasAborted : GetAnalyserState());
                _currentAnalyserResult = result;
            }
            // Runs before CleanToDeleteList and the event, so subscribers already find
            // cachedReport updated.
            CacheReport();
            CleanToDeleteList();
            InvokeAnalyserFinishedWorking(new AnalyserFinishedEventArgs(_currentAnalyserResult));


            // Reports of aborted runs, whether from cancellation or a worker exception, are
            // written and then removed from the reports folder.
            if(cachedReport != null && cachedReport.Status == XmlAnalyserReportStatus.Aborted)
            {
                File.Delete((SharedConfig.UserSettings.ReportsFolder + "\\" + cachedReport.FileNameOfReport));
            }
            // The next StartAnalysis creates a new report.
            _report = null;
        }


        /// <summary>
        /// Gets a AnalyserStatusLimits struct from SharedGlobals
        /// </summary>
        /// <returns>Struct with analyser settings</returns>
        public static AnalyserStatusLimits GetAnalyzerStatusLimit()
        {
            // Reads the limits text from SharedGlobals. If reading throws, the error is logged and
            // an empty string is parsed instead.
            string analyserStatusLimits;
            try
            {
                analyserStatusLimits = SharedGlobals.AnalyserStatusLimits;
            }
            catch(Exception ex)
            {
                analyserStatusLimits = "";
                Helper.LogException(ex);
            }
            return AnalyserStatusLimits.ToObject(analyserStatusLimits);
        }

        #endregion

        #region private members

        /// <summary>
        /// Captured once when the type is initialized, so a later reassignment of
        /// SharedConfig.CurrentCulture is not seen by the analyser's threads.
        /// </summary>
        static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;


        /// <summary>
        /// Holds the drives and regions from the last worker run.
        /// </summary>
        static List<XmlFileSystemObject> _allDisks;
        /// <summary>
        /// The worker of the latest StartAnalysis. It is null before any run, in which case
        /// CancelAnalyzeProcess raises the finished event itself.
        /// </summary>
        static BackgroundWorker _bgWorker;

        /// <summary>
        /// Result of the current analysis.
        /// </summary>
        public static AnalyserFileSearchResult? _currentAnalyserResult;
        /// <summary>
        /// Current Volume for the result.
        /// </summary>
        static string _currentAnalyzeDriveForUnerase;

        /// <summary>
        /// Current task progress in percent.
        /// </summary>
        static int _currentProgressInPercent;
        /// <summary>
        /// List of filenames of found not properly deleted files.
        /// </summary>
        static List<string> _foundAnalyserFiles;
        /// <summary>
        /// The report built by the current run; it is null again once a run has completed.
        /// </summary>
        static XmlAnalyserReport _report;

        /// <summary>
        /// The parameters of the latest StartAnalysis; while unset, the ?. checks in the worker
        /// read as false.
        /// </summary>
        static AnalyserParameter? _startParameter;

        /// <summary>
        /// Cached report of the last analysis.
        /// </summary>
        public static XmlAnalyserReport cachedReport;


        #endregion
    }
}
