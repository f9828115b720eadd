/*
 * Runs a background analysis that counts traces a secure-erase run could still remove, grades the
 * result and queues the matching clean-up tasks. StartAnalysis resets the shared static state,
 * builds a report header and starts a BackgroundWorker. The worker scans unsafely deleted files
 * per drive region through a native callback, then internet tasks, then Windows/app tasks, adding
 * report entries and result items as it goes. When the worker completes, the result gets a warning
 * level from resource-defined thresholds and is saved to settings. The report is written to disk,
 * the clean-up tasks are queued, and AnalyserFinishedWorking fires. Cancellation works by setting
 * the shared result State to AnalysisWasAborted, which every scan loop polls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Threading;
using FunctionCore;
using Microsoft.Win32.SafeHandles;
using QUALERIO.Function.Properties;
using QUALERIO.Function.Task;
using QUALERIO.Function.Xml;
using Debug = System.Diagnostics.Debug;

// ReSharper disable InconsistentNaming

namespace QUALERIO.Function
{
    public delegate void AnalyserReportingProgress(object sender, Analyser.AnalyserProgressEventArgs e);

    public delegate void AnalyserFinishedWorking(object sender, Analyser.AnalyserFinishedEventArgs e);

    public class Analyser
    {
        #region Variables

        /// <summary>
        /// Culture built from the configured language; the worker, the progress and completion
        /// handlers and the native callback each set it on their thread so Strings lookups come out
        /// in that language.
        /// </summary>
        private static readonly CultureInfo CurrentCulture = new CultureInfo(SettingsClass.Language);
        /// <summary>
        /// Maps a task Id to a path substring; objects of that task whose ObjectPath contains the
        /// substring are skipped in SearchObjectsOfTaskNotDeleted. Only the four entries from the
        /// static constructor exist.
        /// </summary>
        private static readonly Dictionary<Guid, string> IgnoreObjectsWhileScanning;
        /// <summary>
        /// Drive and region list filled at the start of each DoWork run; CanBeSafelyDeleted checks
        /// in both the region scan and the task scan read it, so it must be loaded before either.
        /// </summary>
        private static List<XmlFileSystemObject> _allDisks;
        private static BackgroundWorker _bgWorker;
        /// <summary>
        /// Shared result of the current or last run. It is a struct held in a static field, so the
        /// code changes it through the field itself; a copy taken into a local would not see later
        /// changes.
        /// </summary>
        public static AnalyserFileSearchResult _currentAnalyserResult;
        /// <summary>
        /// Display name of the region being scanned, read by UneraseCallBack to build its progress
        /// text.
        /// </summary>
        private static string _currentAnalyzeDriveForUnerase;
        /// <summary>
        /// Percentage passed with progress reports during the task scans; DoWork sets it to 0 and
        /// the task scans report it without changing it.
        /// </summary>
        private static int _currentProgressInPercent;
        /// <summary>
        /// Collects the formatted file lines that UneraseCallBack receives for the region being
        /// scanned; DoWork replaces it with a new list before each region.
        /// </summary>
        private static List<string> _foundAnalyserFiles;
        /// <summary>
        /// Report under construction; created in StartAnalysis, saved in CacheReport and set to
        /// null at the end of completion.
        /// </summary>
        private static XmlAnalyserReport _report;
        private static AnalyserParameter _startParameter;
        /// <summary>
        /// Last report saved to disk; the completion handler points it at the finished report
        /// before the null-out of _report.
        /// </summary>
        public static XmlAnalyserReport cachedReport; 

        #endregion

        #region Constructor

        /// <summary>
        /// Fills the skip table and registers UneraseCallBack with ServiceInterface once per
        /// process, before the first analysis can start.
        /// </summary>
        static Analyser()
        {
            IgnoreObjectsWhileScanning = new Dictionary<Guid, string>
                {
                    {new Guid("{F2451503-CF67-401c-B6EB-1B933781939A}"), "index.dat"},
                    {new Guid("{512FFC26-3417-496a-9D04-9E7BCD20DE09}"), "index.dat"},
                    {new Guid("{ce1a1a48-1109-4852-9b63-d1be6ae07df9}"), "index.dat"},
                    {new Guid("{2D10D36F-61EC-4250-B048-D30F404314BC}"), "FXSAPIDebugLogFile"}
                };
            ServiceInterface._uneraseCallback = UneraseCallBack;
        } 

        #endregion

        #region Public events

        public static event AnalyserReportingProgress AnalyserReportingProgress;

        /// <summary>
        /// Copies the event to a local first so a handler removed on another thread between the
        /// null check and the call cannot cause a null call; sender is always null because the
        /// class is static.
        /// </summary>
        private static void InvokeAnalyserReportingProgress(AnalyserProgressEventArgs e)
        {
            AnalyserReportingProgress handler = AnalyserReportingProgress;
            if (handler != null) handler(null, e);
        }

        public static event AnalyserFinishedWorking AnalyserFinishedWorking;

        private static void InvokeAnalyserFinishedWorking(AnalyserFinishedEventArgs e)
        {
            AnalyserFinishedWorking handler = AnalyserFinishedWorking;
            if (handler != null) handler(null, e);
        }

        #endregion

        #region Enums

        /// <summary>
        /// Negative values mark states without a graded result; zero to four are warning levels
        /// picked by GetAnalyserState. SaveAnalyserResult stores the value as an int, so the
        /// numbers must stay stable.
        /// </summary>
        public enum AnalyserState
        {
            SafeEraseSinceLastAnalysis = -4,
            AnalysisOptionsChanged = -3,
            AnalysisWasAborted = -2,
            NoAnalysisTakenPlace = -1,
            WarningLevelZero,
            WarningLevelOne,
            WarningLevelTwo,
            WarningLevelThree,
            WarningLevelFour
        }

        private enum AnalyserSearchType
        {
            InternetFiles,
            WindowsFiles
        }

        #endregion

        #region Structs

        /// <summary>
        /// Outcome of one run: items found per search kind, the count of unsafely deleted files,
        /// regions with such files, and regions where deletion cannot be guaranteed. StartAnalysis
        /// sets both lists, and ResultDisplayString reads them without a null check.
        /// </summary>
        public struct AnalyserFileSearchResult
        {
            private List<XmlFileSystemObject> _groupedSSDRegionsWhereCannotBeDeleted;
            private List<XmlFileSystemObject> _groupedRegionsOfNotProperlyDeletedFiles;

            /// <summary>
            /// Created on first read so callers never see null, including on a default struct
            /// value.
            /// </summary>
            public List<XmlFileSystemObject> GroupedRegionsOfNotProperlyDeletedFiles
            {
                get
                {
                    if (_groupedRegionsOfNotProperlyDeletedFiles == null)
                    {
                        _groupedRegionsOfNotProperlyDeletedFiles = new List<XmlFileSystemObject>();
                    }

                    return _groupedRegionsOfNotProperlyDeletedFiles;
                }
            }

            public List<XmlFileSystemObject> GroupedSSDRegionsWhereCannotBeDeleted
            {
                get
                {
                    if (_groupedSSDRegionsWhereCannotBeDeleted == null)
                    {
                        _groupedSSDRegionsWhereCannotBeDeleted = new List<XmlFileSystemObject>();
                    }

                    return _groupedSSDRegionsWhereCannotBeDeleted;
                }
            }

            public List<FileSearchResultClass> FoundInternetFiles;
            public List<FileSearchResultClass> FoundWindowsFiles;

            public AnalyserState State { get; set; }

            /// <summary>
            /// Joins the names of the regions that cannot be deleted, preferring the mnemonic name
            /// over ObjectName, and picks the singular or plural message. For regions "C:" and "D:"
            /// the list is "C:,D:" with the plural text; with none it returns an empty string.
            /// </summary>
            public string AdditionalErrorMessage
            {
                get
                {
                    var retString = string.Empty;

                    var regionsCannotBeDeleted = string.Empty;
                    foreach (var regionOfNotProperlyDeletedFiles in GroupedSSDRegionsWhereCannotBeDeleted)
                    {
                        if (string.IsNullOrEmpty(regionOfNotProperlyDeletedFiles.ObjectMnemonicName))
                        {
                            regionsCannotBeDeleted += regionOfNotProperlyDeletedFiles.ObjectName + @",";
                        }
                        else
                        {
                            regionsCannotBeDeleted += regionOfNotProperlyDeletedFiles.ObjectMnemonicName + @",";
                        }
                    }

                    // Drops the trailing comma left by the loop; "C:,D:," becomes "C:,D:".
                    regionsCannotBeDeleted = regionsCannotBeDeleted.TrimEnd(',');

                    if (GroupedSSDRegionsWhereCannotBeDeleted.Count == 1)
                    {
                        retString = string.Format(Strings.FilesOnRegionCannotBeDeletedBecausDoesNotSupportTrim,
                            regionsCannotBeDeleted);
                    }
                    else if (GroupedSSDRegionsWhereCannotBeDeleted.Count > 1)
                    {
                        retString = string.Format(Strings.FilesOnRegionsCannotBeDeletedBecausDoesNotSupportTrim,
                            regionsCannotBeDeleted);
                    }

                    return retString;
                }
            }

            public string CreatedReportPath { get; set; }

            public ulong FoundNotProperlyDeletedFilesCount;

            /// <summary>
            /// Checks in a fixed order: aborted first, then any findings, then no run yet, else no
            /// problems. Findings win over NoAnalysisTakenPlace, so a cancelled-but-graded run with
            /// items still shows a count.
            /// </summary>
            public string ResultDisplayString
            {
                get
                {
                    if (State == AnalyserState.AnalysisWasAborted)
                    {
                        return Strings.AnalysisAborted;
                    }

                    if (FoundInternetFiles.Count != 0 || FoundWindowsFiles.Count != 0 || FoundNotProperlyDeletedFilesCount != 0)
                    {
                        // Sums all three kinds of findings; for example 3 internet items, 2
                        // Windows items and 1000 unsafe files give 1005, formatted with "#,##0"
                        // under the current culture.
                        ulong foundCounter = 0;

                        foundCounter += Convert.ToUInt64(FoundInternetFiles.Count);
                        foundCounter += Convert.ToUInt64(FoundWindowsFiles.Count);
                        foundCounter += _currentAnalyserResult.FoundNotProperlyDeletedFilesCount;

                        return string.Format(Strings.AnalysisFoundProblems, foundCounter.ToString("#,##0"));
                    }

                    if (State == AnalyserState.NoAnalysisTakenPlace)
                    {
                        return Strings.NoAnalysisHasTakenPlace;
                    }

                    return Strings.AnalysisFoundNoProblems;
                }
            }

            /// <summary>
            /// Adds a region only if no Equals match is already in the list, so a region found
            /// twice is listed once; CleanToDeleteList later hands this list to the free-space
            /// wipe.
            /// </summary>
            internal void AddRegionWithNotSecureDeletedFiles(XmlFileSystemObject regionToAdd)
            {
                if (_groupedRegionsOfNotProperlyDeletedFiles == null)
                    _groupedRegionsOfNotProperlyDeletedFiles = new List<XmlFileSystemObject>();

                var matchedObject = _groupedRegionsOfNotProperlyDeletedFiles.Find(q => q.Equals(regionToAdd));
                if (matchedObject == null)
                {
                    _groupedRegionsOfNotProperlyDeletedFiles.Add(regionToAdd);
                }
            }

            /// <summary>
            /// Same duplicate check as above; this list feeds AdditionalErrorMessage.
            /// </summary>
            internal void AddRegionWhereCannotBeDeleted(XmlFileSystemObject regionToAdd)
            {
                if (_groupedSSDRegionsWhereCannotBeDeleted == null)
                    _groupedSSDRegionsWhereCannotBeDeleted = new List<XmlFileSystemObject>();

                var matchedObject = _groupedSSDRegionsWhereCannotBeDeleted.Find(q => q.Equals(regionToAdd));
                if (matchedObject == null)
                {
                    _groupedSSDRegionsWhereCannotBeDeleted.Add(regionToAdd);
                }
            }
        }

        /// <summary>
        /// Options for one run; StartAnalysis copies it into _startParameter, which DoWork reads.
        /// The flag bits of AnalyseSettingForUnsafeDeletedFiles are tested one by one.
        /// </summary>
        public struct AnalyserParameter
        {
            public bool AnalyseForUndeletedInternetFiles;
            public bool AnalyseForUndeletedWindowsAndAppFiles;
            public SettingsClass.AnalyseUnerasedFilesSettingState AnalyseSettingForUnsafeDeletedFiles;
            public bool AutomaticSaveReport;
            public MelsaRa.SafeErase.FunctionNative.NativeMethods.ESafeEraseMethode CleanMethod;
            public bool DoCleanAfterAnalyse;
            public string SaveReportFolder;
        }

        #endregion

        #region Public classes

        public class AnalyserProgressEventArgs : EventArgs
        {
            public AnalyserProgressEventArgs(int progressInPercent, AnalyserScanProgress scanProgress)
            {
                ProgressInPercent = progressInPercent;
                ScanProgress = scanProgress;
            }

            public AnalyserProgressEventArgs(int progressInPercent)
            {
                ProgressInPercent = progressInPercent;
                ScanProgress = null;
            }

            public AnalyserScanProgress ScanProgress { get; set; }

            public int ProgressInPercent { get; set; }
        }

        /// <summary>
        /// Progress detail for a report; one constructor sets the object GUID and leaves
        /// CurrentObjectName null, the other sets the name and leaves the GUID empty.
        /// </summary>
        public class AnalyserScanProgress
        {
            public string CurrentCaption;
            public Guid CurrentObjectGUID;
            public string CurrentTaskText;
            public string CurrentObjectName;

            internal AnalyserScanProgress(string currentTaskText, string currentCaption, Guid currentObjectGUID)
            {
                CurrentCaption = currentCaption;
                CurrentTaskText = currentTaskText;
                CurrentObjectGUID = currentObjectGUID;
            }

            internal AnalyserScanProgress(string currentTaskText, string currentCaption, string currentObjectName)
            {
                CurrentCaption = currentCaption;
                CurrentTaskText = currentTaskText;
                CurrentObjectName = currentObjectName;
            }
        }

        public class AnalyserFinishedEventArgs : EventArgs
        {
            public AnalyserFinishedEventArgs(AnalyserFileSearchResult res)
            {
                Result = res;
            }

            public AnalyserFileSearchResult Result { get; set; }
        }

        /// <summary>
        /// One found item: its name and a stand-alone object whose ObjectMnemonicName holds the
        /// root of the item's path.
        /// </summary>
        public class FileSearchResultClass
        {
            public string FoundFileName;
            public XmlFileSystemObject FoundOnRegion;

            internal FileSearchResultClass(string foundFileName, XmlFileSystemObject foundOnRegion)
            {
                FoundFileName = foundFileName;
                FoundOnRegion = foundOnRegion;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Resets the shared result to NoAnalysisTakenPlace with empty lists, then makes a new
        /// worker and report for this run. CancelAnalyzeProcess only acts while State is
        /// NoAnalysisTakenPlace, so this reset is what makes a running analysis cancellable. Any
        /// exception is logged and rethrown to the caller.
        /// </summary>
        public static void StartAnalysis(AnalyserParameter startParameter)
        {
            try
            {
                _currentAnalyserResult = new AnalyserFileSearchResult
                                             {
                                                 FoundInternetFiles = new List<FileSearchResultClass>(),
                                                 FoundNotProperlyDeletedFilesCount = 0,
                                                 FoundWindowsFiles = new List<FileSearchResultClass>(),
                                                 State = AnalyserState.NoAnalysisTakenPlace
                                             };

                ServiceInterface.SetUpdateInterval(100);

                // A new worker each call; progress and cancellation support are both needed, since
                // ReportProgress and CancelAsync are used later.
                _bgWorker = new BackgroundWorker
                                {
                                    WorkerReportsProgress = true,
                                    WorkerSupportsCancellation = true
                                };
                _bgWorker.ProgressChanged += _bgWorker_ProgressChanged;
                _bgWorker.RunWorkerCompleted += _bgWorker_RunWorkerCompleted;
                _bgWorker.DoWork += _bgWorker_DoWork;

                // Report header; the task list starts empty and InsertNewReportTask adds to it
                // during the scan. Status starts as Success and is switched to Aborted by cancel
                // or by a worker error.
                _report = new XmlAnalyserReport
                              {
                                  Username = WindowsIdentity.GetCurrent().Name,
                                  DeleteMethod = Strings.Analysis,
                                  DeleteMethodBriefDescription = string.Empty,
                                  ProductName = Constants.ProductName,
                                  ProductVersion = Constants.AssemblyFileVersion,
                                  XmlAnalyserReportTask = new XmlAnalyserReportTask[0],
                                  StartTime = DateTime.Now.ToString(),
                                  Status = XmlAnalyserReportStatus.Success,
                                  ShowLocationAndSignature = Settings.Default.ShowLocationAndSignatureOnReports,
                                  ComputerName = Environment.MachineName
                              };

                // Stored before RunWorkerAsync so DoWork sees this run's options.
                _startParameter = startParameter;

                ServiceInterface.WriteToLog(
                    string.Format(
                        @"AnalyserParameters: {0}AnalyseForUndeletedInternetFiles {1}{0}AnalyseForUndeletedWindowsAndAppFiles {2}{0}AnalyseSettingForUnsafeDeletedFiles {3}{0}DoCleanAfterAnalyse {4}{0}CleanMethod {5}{0}",
                        Environment.NewLine, startParameter.AnalyseForUndeletedInternetFiles,
                        startParameter.AnalyseForUndeletedWindowsAndAppFiles, startParameter.AnalyseSettingForUnsafeDeletedFiles,
                        startParameter.DoCleanAfterAnalyse, startParameter.CleanMethod));

                _bgWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                Helper.LogException(ex);
                throw;
            }
        }

        #endregion

        #region Private events

        /// <summary>
        /// Runs on the worker thread. Order: unsafe-file scan per region when allowed, then
        /// internet tasks, then Windows/app tasks. Every loop checks the shared State and returns
        /// early once it is aborted. Exceptions are logged and rethrown, which makes them reach
        /// RunWorkerCompleted as e.Error.
        /// </summary>
        private static void _bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                ServiceInterface.WriteToLog("Analyse started");
                if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
                {
                    Thread.CurrentThread.CurrentUICulture = CurrentCulture;
                    ServiceInterface.WriteToLog("Thread Culture started");
                }

                // A cancel that arrived between StartAnalysis and this point ends the run before
                // any disk access.
                if (_currentAnalyserResult.State == AnalyserState.AnalysisWasAborted)
                {
                    ServiceInterface.WriteToLog("AnalysisWasAborted");
                    return;
                }

                // get allDisks
                ServiceInterface.WriteToLog("Try to get Drives and regions");
                // Loaded on every run so region checks see the current drives.
                _allDisks = ManagedMethods.GetDrivesAndRegions(true, true, true, false);
                ServiceInterface.WriteToLog(string.Format("Get {0} drives and regions", _allDisks.Count));

                _currentProgressInPercent = 0;

                // The unsafe-file scan needs all four conditions: the Enabled and AsAdmin bits
                // both set in the option, the ScanFreeSpace setting and an administrator user. If
                // any one is missing, only the log line in the else branch is written.
                if ((_startParameter.AnalyseSettingForUnsafeDeletedFiles & SettingsClass.AnalyseUnerasedFilesSettingState.Enabled) ==
                    SettingsClass.AnalyseUnerasedFilesSettingState.Enabled
                    &&
                    (_startParameter.AnalyseSettingForUnsafeDeletedFiles & SettingsClass.AnalyseUnerasedFilesSettingState.AsAdmin) ==
                    SettingsClass.AnalyseUnerasedFilesSettingState.AsAdmin
                    && Settings.Default.ScanFreeSpace
                    && Helper.UserIsAdministrator)
                {
                    ServiceInterface.WriteToLog("Start AnalyseUnerasedFiles");
                    if (_currentAnalyserResult.State == AnalyserState.AnalysisWasAborted)
                    {
                        ServiceInterface.WriteToLog("AnalysisWasAborted");
                        return;
                    }

                    foreach (XmlFileSystemObject region in _allDisks)
                    {
                        // This region name is skipped here and again in CleanToDeleteList, so it
                        // is neither scanned nor wiped.
                        if (region.ObjectName == @"X:\(Boot)")
                        {
                            // dont know why this happens, but it happened to me and to another user.
                            continue;
                        }

                        if (region.ObjectName.Contains("Microsoft Corporation RamDisk"))
                        {
                            continue;
                        }

                        //stop search after task is cancelled
                        if (_currentAnalyserResult.State == AnalyserState.AnalysisWasAborted)
                        {
                            ServiceInterface.WriteToLog("AnalysisWasAborted");
                            return;
                        }

                        // Disabled regions are left out of the scan and of the counts.
                        if (region.ObjectIsDisabled)
                        {
                            // If the object is disabled (as for some image files), then the region should be ignored
                            continue;
                        }
                        _currentAnalyzeDriveForUnerase = string.IsNullOrEmpty(region.ObjectMnemonicName)
                                                    ? Strings.UnnamedDisk
                                                    : region.ObjectMnemonicName;
                        ServiceInterface.WriteToLog(string.Format("Start {0}", _currentAnalyzeDriveForUnerase));
                        //da das einlesen der daten etwas länger dauert wird der text geupdatet
                        string reportString = string.Format(Strings.DriveIsBeingSearched, _currentAnalyzeDriveForUnerase);
                        // Progress 0 resets the bar for each region; UneraseCallBack then reports
                        // the real percentage.
                        _bgWorker.ReportProgress(0, new AnalyserScanProgress(reportString, Strings.AnalyseInProgress, region.ObjectName));

                        if (_foundAnalyserFiles != null)
                        {
                            _foundAnalyserFiles = null;
                        }
                        // A new list per region, so the count below holds only the files of this
                        // region.
                        _foundAnalyserFiles = new List<string>();

                        // Regions where safe deletion is not possible are recorded even if no
                        // files are found on them; AdditionalErrorMessage reports them later.
                        if (!region.CanBeSafelyDeleted(_allDisks).CheckResult)
                        {
                            _currentAnalyserResult.AddRegionWhereCannotBeDeleted(region);
                        }

                        // Scans the region; found files and progress arrive through
                        // UneraseCallBack, which fills _foundAnalyserFiles. The count check below
                        // relies on that list being filled by the time this call returns.
                        ServiceInterface.UneraseAnalyze(region.DiskId, region.RegionNumber);

                        // A report section and a region entry are added only when files were
                        // found, so only such regions are later queued for the free-space wipe.
                        if (_foundAnalyserFiles.Count > 0)
                        {
                            _report.InsertNewReportTask(
                                string.Format(Strings.UnsafeDeletedFilesFoundOnDrive, _currentAnalyzeDriveForUnerase), string.Empty,
                                XmlAnalyserReportTaskType.UnsafeDeletedFiles);
                            _report.InsertNewReportTaskObject(_foundAnalyserFiles, false);

                            _currentAnalyserResult.AddRegionWithNotSecureDeletedFiles(region);
                        }

                        _currentAnalyserResult.FoundNotProperlyDeletedFilesCount += (ulong) _foundAnalyserFiles.Count;
                    }
                    ServiceInterface.WriteToLog("End AnalyseUnerasedFiles");
                }
                else
                {
                    ServiceInterface.WriteToLog("AnalyseUnerasedFiles not performed. EraseFreeSpace is " + Settings.Default.EraseFreeSpace.ToString() + ", EraseMFT is " + Settings.Default.EraseMFT.ToString()
                        + ", EraseClusterTips is " + Settings.Default.EraseClusterTips.ToString() + ", UserIsAdministrator is " + Helper.UserIsAdministrator.ToString());
                }

                // hier müssen gleich einzelne Analysen laufen. 
                if (_startParameter.AnalyseForUndeletedInternetFiles)
                {
                    ServiceInterface.WriteToLog("Start AnalyseForUndeletedInternetFiles");
                    // Skips task kinds and browsers turned off in settings, and tasks whose
                    // installed program version is not supported. CleanToDeleteList uses the same
                    // filters, so both must be kept alike to queue only tasks that were scanned.
                    foreach (BaseTask task in DeleteInternetFilesTask.Instance.ChildTasks)
                    {
                        //stop search after task is cancelled
                        if (_currentAnalyserResult.State == AnalyserState.AnalysisWasAborted)
                        {
                            ServiceInterface.WriteToLog("AnalysisWasAborted");
                            return;
                        }

                        if (task.IgnoreId == BaseTask.IgnoreID.PasswordAndFormularfiles)
                        {
                            ServiceInterface.WriteToLog("Password and Formularfiles ignored");
                            continue;
                        }
                        if (task.IgnoreId == BaseTask.IgnoreID.Favorites)
                        {
                            ServiceInterface.WriteToLog("Favorites ignored");
                            continue;
                        }
                        if ((!Settings.Default.DelChrome && task.ProgramName.Contains("Chrome")) 
                            || (!Settings.Default.DelFirefox && task.ProgramName.Contains("Firefox"))
                            || (!Settings.Default.DelEdge && task.ProgramName.Contains("Internet Explorer")))
                        {
                            ServiceInterface.WriteToLog(task.ProgramName + "  ignored");
                            continue;
                        }

                        if (!task.InstalledProgramMajorVersionIsSupported)
                        {
                            ServiceInterface.WriteToLog(task.ProgramName + "  ignored");
                            continue;
                        }

                        ServiceInterface.WriteToLog(string.Format("Start {0}", task.Description));

                        //da das einlesen der daten etwas länger dauert wird der text geupdatet
                        _bgWorker.ReportProgress(_currentProgressInPercent,
                                                 new AnalyserScanProgress(Strings.SearchForInternetFiles, Strings.AnalyseInProgress, task.Id));

                        // The method changes the shared field itself and returns it, so this
                        // assignment stores the same value again; the Windows loop below drops the
                        // return value with the same effect.
                        _currentAnalyserResult = SearchObjectsOfTaskNotDeleted(task, AnalyserSearchType.InternetFiles, Strings.SearchForInternetFiles);
                    }

                    ServiceInterface.WriteToLog("End AnalyseForUndeletedInternetFiles");
                }

                if (_startParameter.AnalyseForUndeletedWindowsAndAppFiles)
                {
                    ServiceInterface.WriteToLog("Start AnalyseForUndeletedWindowsAndAppFiles");
                    // All Windows/app child tasks are scanned with no settings filter, matching
                    // CleanToDeleteList, which queues them all.
                    foreach (BaseTask task in DeleteWindowsAndAppFilesTask.Instance.ChildTasks)
                    {
                        //stop search after task is cancelled
                        if (_currentAnalyserResult.State == AnalyserState.AnalysisWasAborted)
                        {
                            ServiceInterface.WriteToLog("AnalysisWasAborted");
                            return;
                        }

                        ServiceInterface.WriteToLog(string.Format("Start {0}", task.Description));

                        //da das einlesen der daten etwas länger dauert wird der text geupdatet
                        _bgWorker.ReportProgress(_currentProgressInPercent,
                                                 new AnalyserScanProgress(Strings.SearchForWindowsFiles, Strings.AnalyseInProgress, task.Id));

                        SearchObjectsOfTaskNotDeleted(task, AnalyserSearchType.WindowsFiles, Strings.SearchForWindowsFiles);
                    }
                    ServiceInterface.WriteToLog("End AnalyseForUndeletedWindowsAndAppFiles");
                }

                ServiceInterface.WriteToLog("Analyse Ended");
            }
            catch (Exception ex)
            {
                Helper.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Clamps the percentage to 100 and forwards it. A null UserState sends the percent only; a
        /// UserState of another type is dropped with no event raised.
        /// </summary>
        private static void _bgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;

            int progressInPercent = e.ProgressPercentage;

            if (progressInPercent > 100)
            {
                progressInPercent = 100;
            }

            if (e.UserState == null)
            {
                InvokeAnalyserReportingProgress(new AnalyserProgressEventArgs(progressInPercent));
                return;
            }

            if (e.UserState is AnalyserScanProgress)
            {
                AnalyserScanProgress progress = (AnalyserScanProgress) e.UserState;
                InvokeAnalyserReportingProgress(new AnalyserProgressEventArgs(progressInPercent, progress));
            }
        }

        /// <summary>
        /// Finishing steps in order: end time and message, Aborted status on error, then the State.
        /// SaveAnalyserResult and CleanToDeleteList read that State and the counts, so they must
        /// come after it. The report is saved and cached before the event fires, and a report
        /// marked Aborted is deleted from the reports folder afterwards.
        /// </summary>
        private static void _bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;

            _report.EndTime = DateTime.Now.ToString();
            _report.AdditionalErrorMessage = _currentAnalyserResult.AdditionalErrorMessage;
            if (e.Error != null)
                _report.Status = XmlAnalyserReportStatus.Aborted;
            // A worker error counts as aborted; otherwise the level comes from the thresholds,
            // even after a cancel, because DoWork returns normally then.
            _currentAnalyserResult.State = e.Error != null ? AnalyserState.AnalysisWasAborted : GetAnalyserState();
            
            SaveAnalyserResult();
            CacheReport();
            CleanToDeleteList();

            InvokeAnalyserFinishedWorking(new AnalyserFinishedEventArgs(_currentAnalyserResult));

            // cachedReport is the report just saved; its status is Aborted after a cancel or an
            // error, so that file is removed.
            if (cachedReport != null && cachedReport.Status == XmlAnalyserReportStatus.Aborted)
            {
                File.Delete(Settings.Default.ReportsFolder + @"\" + cachedReport.FileNameOfReport);
            }

            // Cleared so a later run cannot write to this report; StartAnalysis makes a new one.
            _report = null;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Adds a step and sets any value outside 0..100 to 100; for example 95 plus 10 gives 105
        /// and becomes 100, and a negative result also becomes 100.
        /// </summary>
        private static void IncreaseProgress(int step)
        {
            _currentProgressInPercent = _currentProgressInPercent + step;
            if (_currentProgressInPercent < 0 || _currentProgressInPercent > 100)
            {
                _currentProgressInPercent = 100;
            }
        }

        /// <summary>
        /// Acts only while a run is under way, that is while State is still NoAnalysisTakenPlace; a
        /// finished or already aborted run is left unchanged. Setting State is what stops the scan
        /// loops; CancelAsync also makes UneraseCallBack return 0. With no worker yet, the finished
        /// event is raised here directly.
        /// </summary>
        public static void CancelAnalyzeProcess()
        {
            if (_currentAnalyserResult.State == AnalyserState.AnalysisWasAborted)
            {
                return;
            }

            if (_currentAnalyserResult.State != AnalyserState.NoAnalysisTakenPlace)
            {
                return;
            }

            _currentAnalyserResult.State = AnalyserState.AnalysisWasAborted;
            
            if (_report != null)
            {
                _report.Status = XmlAnalyserReportStatus.Aborted;
            }

            if (_bgWorker != null)
            {
                _bgWorker.CancelAsync();
            }
            else
            {
                InvokeAnalyserFinishedWorking(new AnalyserFinishedEventArgs(_currentAnalyserResult));
            }
        }

        /// <summary>
        /// Called through ServiceInterface during UneraseAnalyze. A null filename means a progress
        /// tick, which reports the drive, the found count and the percentage. A non-null filename
        /// is a found file added to the list. It returns 0 once cancellation is pending, otherwise
        /// 1.
        /// </summary>
        private static int UneraseCallBack(string filename, int progress, UInt64 foundFiles)
        {
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
            {
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }

            if (_bgWorker.CancellationPending)
            {
                return (0);
            }

            if (filename == null)
            {
                // Takes the last found file name, or empty if none yet; this value is not used in
                // the progress text built below.
                filename = _foundAnalyserFiles.Count == 0 ? string.Empty : _foundAnalyserFiles[_foundAnalyserFiles.Count - 1];
                string repstr = string.Format(Strings.DriveIsBeingSearched, _currentAnalyzeDriveForUnerase);
                repstr += Environment.NewLine;
                // Shows the running count for this region; with 1234 files the text holds "1,234"
                // under a culture with comma grouping.
                repstr += string.Format(Strings.FoundFiles, _foundAnalyserFiles.Count.ToString("#,##0"));
                _bgWorker.ReportProgress(progress, new AnalyserScanProgress(repstr, Strings.AnalyseInProgress, _currentAnalyzeDriveForUnerase));
            }
            else
            {
                _foundAnalyserFiles.Add(string.Format(Strings.UnsafeDeletedFile, filename));
            }

            return (1);
        }

        /// <summary>
        /// Adds one report section per task and one report line and one result item per found
        /// object. The header is written only on the first object that is not skipped, so tasks
        /// with nothing found leave no empty section. Abort is checked between steps so a cancel
        /// takes effect within the object being handled.
        /// </summary>
        private static AnalyserFileSearchResult SearchObjectsOfTaskNotDeleted(BaseTask taskToSearch, AnalyserSearchType searchType,
                                                                              string reportString)
        {
            bool createNewHeader = true;

            foreach (XmlFileSystemObject obj in GetObjectsToSearch(taskToSearch))
            {
                if (_currentAnalyserResult.State == AnalyserState.AnalysisWasAborted)
                {
                    return _currentAnalyserResult;
                }

                // check SearchException List
                if (IgnoreObjectsWhileScanning.ContainsKey(taskToSearch.Id))
                {
                    var exceptionString = IgnoreObjectsWhileScanning[taskToSearch.Id];
                    if (obj.ObjectPath.Contains(exceptionString))
                    {
                        continue;
                    }
                }

                if (createNewHeader)
                {
                    if (searchType == AnalyserSearchType.WindowsFiles)
                    {
                        _report.InsertNewReportTask(taskToSearch.NameForAnalyser, taskToSearch.ProgramName,
                                                    XmlAnalyserReportTaskType.Windows);
                    }
                    else
                    {
                        _report.InsertNewReportTask(taskToSearch.NameForAnalyser, taskToSearch.ProgramName,
                                                    XmlAnalyserReportTaskType.Internet);
                    }

                    createNewHeader = false;
                }

                if (_currentAnalyserResult.State == AnalyserState.AnalysisWasAborted)
                {
                    return _currentAnalyserResult;
                }

                string objectToInsert = string.Empty;

                // Files and folders are shown by ObjectName, registry keys by their full
                // ObjectPath.
                if (obj.ObjectType == XmlFileSystemObjectType.File)
                {
                    objectToInsert = Strings.TemporaryFile;
                    _report.InsertNewReportTaskObject(string.Format(objectToInsert, obj.ObjectName), false);
                }
                else if (obj.ObjectType == XmlFileSystemObjectType.RegistryKey)
                {
                    objectToInsert = "Registry Key: {0}";
                    _report.InsertNewReportTaskObject(string.Format(objectToInsert, obj.ObjectPath), false);
                }
                else
                {
                    objectToInsert = Strings.TemporaryFolder;
                    _report.InsertNewReportTaskObject(string.Format(objectToInsert, obj.ObjectName), false);
                }

                if (_currentAnalyserResult.State == AnalyserState.AnalysisWasAborted)
                {
                    return _currentAnalyserResult;
                }

                AddObjectToAnalyserResult(obj, searchType);

                if (_currentAnalyserResult.State == AnalyserState.AnalysisWasAborted)
                {
                    return _currentAnalyserResult;
                }

                // Only regions with a mnemonic name are recorded here, so objects with an unnamed
                // or missing region add nothing to the message about regions that cannot be
                // deleted.
                if (!obj.CanBeSafelyDeleted(_allDisks).CheckResult)
                {
                    XmlFileSystemObject fileSystemObject = obj.GetRegionOfObject();
                    if (fileSystemObject != null && !string.IsNullOrEmpty(fileSystemObject.ObjectMnemonicName))
                    {
                        _currentAnalyserResult.AddRegionWhereCannotBeDeleted(fileSystemObject);
                    }
                }

                if (_currentAnalyserResult.State == AnalyserState.AnalysisWasAborted)
                {
                    return _currentAnalyserResult;
                }

                //da das einlesen der daten etwas länger dauert wird der text geupdatet
                _bgWorker.ReportProgress(_currentProgressInPercent,
                                         new AnalyserScanProgress(reportString, Strings.AnalyseInProgress, taskToSearch.Id));
            }

            return _currentAnalyserResult;
        }

        /// <summary>
        /// The recycler task builds its own list from the trash listing; every other task resolves
        /// its targets itself. An abort returns the objects gathered so far.
        /// </summary>
        private static List<XmlFileSystemObject> GetObjectsToSearch(BaseTask taskToSearch)
        {
            var result = new List<XmlFileSystemObject>();

            if (taskToSearch is DeleteRecyclerTask)
            {
                if (_currentAnalyserResult.State == AnalyserState.AnalysisWasAborted)
                {
                    return result;
                }

                string[] trashFiles = ManagedMethods.ListTrashFiles(false);

                if (_currentAnalyserResult.State == AnalyserState.AnalysisWasAborted)
                {
                    return result;
                }

                foreach (string fileName in trashFiles)
                {
                    XmlFileSystemObject fileSystemObject;

                    // Paths that exist as files get their length. Any other path is measured as a
                    // directory and typed File if that works, or Folder without a size if it
                    // fails.
                    if (File.Exists(fileName))
                    {
                        try
                        {
                            long fileSize = new FileInfo(fileName).Length;
                            fileSystemObject = new XmlFileSystemObject(fileName, XmlFileSystemObjectType.File, fileSize);
                        }
                        catch
                        {
                            fileSystemObject = new XmlFileSystemObject(fileName, XmlFileSystemObjectType.File);
                        }
                    }
                    else
                    {
                        try
                        {
                            long fileSize = Helper.GetDirectorySize(fileName, false);
                            fileSystemObject = new XmlFileSystemObject(fileName, XmlFileSystemObjectType.File, fileSize);
                        }
                        catch
                        {
                            fileSystemObject = new XmlFileSystemObject(fileName, XmlFileSystemObjectType.Folder);
                        }
                    }

                    result.Add(fileSystemObject);

                    if (_currentAnalyserResult.State == AnalyserState.AnalysisWasAborted)
                    {
                        return result;
                    }
                }
            }
            else
            {
                result = taskToSearch.ResolveTargetObjects();
            }

            return result;
        }

        /// <summary>
        /// Records an item with its path root, for example "C:\" for C:\Temp\a.tmp. If the root
        /// cannot be read the item is still added with an empty root, but a file whose Directory is
        /// null is not added at all.
        /// </summary>
        private static void AddObjectToAnalyserResult(XmlFileSystemObject objectToAdd, AnalyserSearchType searchType)
        {
            string driveString = string.Empty;
            if (objectToAdd.ObjectType == XmlFileSystemObjectType.File)
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(objectToAdd.ObjectPath);
                    if (fileInfo.Directory == null)
                    {
                        return;
                    }
                    driveString = fileInfo.Directory.Root.Name;
                }
                catch (Exception)
                {
                }
            }
            else
            {
                try
                {
                    DirectoryInfo di = new DirectoryInfo(objectToAdd.ObjectPath);
                    driveString = di.Root.Name;
                }
                catch (Exception)
                {
                }
            }

            // A stand-alone object carrying only the root name in ObjectMnemonicName, not a real
            // region from _allDisks.
            XmlFileSystemObject placeholder = new XmlFileSystemObject(string.Empty, XmlFileSystemObjectType.Undefined)
                                                {
                                                    ObjectMnemonicName = driveString
                                                };

            switch (searchType)
            {
                case AnalyserSearchType.InternetFiles:
                    _currentAnalyserResult.FoundInternetFiles.Add(new FileSearchResultClass(objectToAdd.ObjectName, placeholder));
                    break;
                case AnalyserSearchType.WindowsFiles:
                    _currentAnalyserResult.FoundWindowsFiles.Add(new FileSearchResultClass(objectToAdd.ObjectName, placeholder));
                    break;
            }
        }

        /// <summary>
        /// Tries an exclusive read-write open and closes it at once. An access error or any
        /// IOException counts as locked, so a missing file, which throws FileNotFoundException, an
        /// IOException, also returns true.
        /// </summary>
        protected static bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;
            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
            catch (IOException)
            {
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// Tries the levels from zero to three in order, and the first whose thresholds all hold
        /// wins; if none fits, the result is WarningLevelFour. For levels zero to two an aborted
        /// State is kept instead of the level. A missing limits object throws.
        /// </summary>
        private static AnalyserState GetAnalyserState()
        {
            AnalyserStatusLimits analyserStatusLimits = GetAnalyzerStatusLimit();

            if (analyserStatusLimits == null)
            {
                throw new NullReferenceException("analyserStatusLimits");
            }

            try
            {
                if (IsInLimit(analyserStatusLimits.WarningLevelZero, _currentAnalyserResult))
                {
                    if (_currentAnalyserResult.State == AnalyserState.AnalysisWasAborted) return AnalyserState.AnalysisWasAborted;
                    return AnalyserState.WarningLevelZero;
                }

                if (IsInLimit(analyserStatusLimits.WarningLevelOne, _currentAnalyserResult))
                {
                    if (_currentAnalyserResult.State == AnalyserState.AnalysisWasAborted) return AnalyserState.AnalysisWasAborted;
                    return AnalyserState.WarningLevelOne;
                }

                if (IsInLimit(analyserStatusLimits.WarningLevelTwo, _currentAnalyserResult))
                {
                    if (_currentAnalyserResult.State == AnalyserState.AnalysisWasAborted) return AnalyserState.AnalysisWasAborted;
                    return AnalyserState.WarningLevelTwo;
                }

                if (IsInLimit(analyserStatusLimits.WarningLevelThree, _currentAnalyserResult))
                {
                    return AnalyserState.WarningLevelThree;
                }
                IsInLimit(analyserStatusLimits.WarningLevelFour, _currentAnalyserResult);

                return AnalyserState.WarningLevelFour;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// A threshold of -1 turns that check off; a limit fails as soon as any count is over its
        /// threshold. For example a threshold of 5 Windows files with 6 found returns false, while
        /// 5 found passes.
        /// </summary>
        private static bool IsInLimit(AnalyserStatusLimit limit, AnalyserFileSearchResult result)
        {
            if (limit.FoundWindowsFilesThreshold != -1 && result.FoundWindowsFiles.Count > limit.FoundWindowsFilesThreshold)
            {
                return false;
            }

            if (limit.FoundInternetFilesThreshold != -1 && result.FoundInternetFiles.Count > limit.FoundInternetFilesThreshold)
            {
                return false;
            }

            if (limit.FoundNotProperlyDeletedFilesThreshold != -1 &&
                (long) result.FoundNotProperlyDeletedFilesCount > limit.FoundNotProperlyDeletedFilesThreshold)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stores the text, the state as an int and the message in settings; ResultDisplayString
        /// reads State, so it must be set first.
        /// </summary>
        private static void SaveAnalyserResult()
        {
            Settings.Default.LastAnalysisResultString = _currentAnalyserResult.ResultDisplayString;
            Settings.Default.LastAnalysisState = (int)_currentAnalyserResult.State;
            Settings.Default.LastAnalysisAdditionalErrorMessage = _currentAnalyserResult.AdditionalErrorMessage;
        }

        /// <summary>
        /// Queues the tasks that match the findings. The free-space wipe is queued when unsafe
        /// files were found; if TasksToExecute.Add accepts it, its selection is replaced with the
        /// affected regions, minus the same names skipped in the scan. Internet tasks are queued
        /// with the scan's filters; all Windows/app tasks are queued when any were found.
        /// </summary>
        private static void CleanToDeleteList()
        {
            if (_currentAnalyserResult.FoundNotProperlyDeletedFilesCount > 0
                && TasksToExecute.Add(FreeSpaceWipingTask.Instance, true))
            {
                FreeSpaceWipingTask.Instance.UserSelectedFileSystemObjects.Clear();

                foreach (XmlFileSystemObject region in _currentAnalyserResult.GroupedRegionsOfNotProperlyDeletedFiles)
                {
                    if (region.ObjectName == @"X:\(Boot)")
                    {
                        // dont know why this happens, but it happened to me and to another user.
                        continue;
                    }

                    if (region.ObjectName.Contains("Microsoft Corporation RamDisk"))
                    {
                        continue;
                    }

                    FreeSpaceWipingTask.Instance.UserSelectedFileSystemObjects.Add(region);
                }
            }

            if (_currentAnalyserResult.FoundInternetFiles.Count > 0)
            {
                foreach (BaseTask task in DeleteInternetFilesTask.Instance.ChildTasks)
                {
                    if (task.IgnoreId == BaseTask.IgnoreID.PasswordAndFormularfiles)
                    {
                        continue;
                    }
                    if (task.IgnoreId == BaseTask.IgnoreID.Favorites)
                    {
                        continue;
                    }
                    if ((!Settings.Default.DelChrome && task.ProgramName.Contains("Chrome"))
                        || (!Settings.Default.DelFirefox && task.ProgramName.Contains("Firefox"))
                        || (!Settings.Default.DelEdge && task.ProgramName.Contains("Internet Explorer")))
                    {
                        continue;
                    }

                    if (!task.InstalledProgramMajorVersionIsSupported)
                    {
                        continue;
                    }
                    else
                    {
                        TasksToExecute.Add(task);
                    }
                }
            }

            if (_currentAnalyserResult.FoundWindowsFiles.Count <= 0) return;

            foreach (BaseTask task in DeleteWindowsAndAppFilesTask.Instance.ChildTasks)
            {
                TasksToExecute.Add(task);
            }
        }
        #endregion

        #region Internal methods

        /// <summary>
        /// Writes the report to the file system, then keeps it as cachedReport for the completion
        /// handler's abort check.
        /// </summary>
        private static void CacheReport()
        {
            XmlAnalyserReport.ToFileSystem(_report);
            cachedReport = _report;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Reads the threshold text from resources; if reading fails, the error is logged and an
        /// empty string is parsed instead, leaving the result to AnalyserStatusLimits.ToObject.
        /// </summary>
        public static AnalyserStatusLimits GetAnalyzerStatusLimit()
        {
            string analyserStatusLimits;
            try
            {
                analyserStatusLimits = Resources.AnalyserStatusLimits;
            }
            catch (Exception ex)
            {
                analyserStatusLimits = "";
                Helper.LogException(ex);
            }
            return AnalyserStatusLimits.ToObject(analyserStatusLimits);
        }

        #endregion
    }

}
