/*
 * Scans the system for files that the product's erase tasks would target and for deleted files
 * that can still be recovered from disk partitions, then turns the findings into an XML report.
 * RunAnalysisAsync runs the enabled phases in a fixed order: internet files, Windows and
 * application files, then free space. All phases write into one shared AnalyzerResult and report
 * progress on a single 0–100 scale, and each phase takes an equal slice of that scale. The warning
 * level and extra messages are derived only after the phases finish. GenerateReport and SaveReport
 * can then be called separately, or together through GenerateAndSaveReport, which also records the
 * latest report, path and result on the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.SafeErase.Function.Agent.Executors;
using MelsaRa.SafeErase.Function.Browser;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.UnErase.Engine;

namespace MelsaRa.SafeErase.Function.Analysis
{
    /// <summary>
    /// RunAnalysisAsync leaves the Last* properties untouched. Only GenerateAndSaveReport sets
    /// them, and it does so after the report has been saved.
    /// </summary>
    public class AnalyzerService
    {
        private readonly WarningLevelCalculator _warningLevelCalculator;

        /// <summary>
        /// Maps a child task's Id to one file name that is skipped when that task's targets are
        /// enumerated. The match is on the file name alone and ignores case, so a file with that
        /// name in any folder is skipped, but only for that task.
        /// </summary>
        private static readonly Dictionary<Guid, string> IgnoreObjectsWhileScanning = new Dictionary<Guid, string>
        {
            { new Guid("{F2451503-CF67-401c-B6EB-1B933781939A}"), "index.dat" },
            { new Guid("{512FFC26-3417-496a-9D04-9E7BCD20DE09}"), "index.dat" },
            { new Guid("{ce1a1a48-1109-4852-9b63-d1be6ae07df9}"), "index.dat" },
            { new Guid("{2D10D36F-61EC-4250-B048-D30F404314BC}"), "FXSAPIDebugLogFile" }
        };

        /// <summary>
        /// Log compares these values, so their order matters: only Warning and Error messages reach
        /// the console, and Debug and Info messages are dropped.
        /// </summary>
        private enum LogLevel
        {
            Debug = 0,
            Info = 1,
            Warning = 2,
            Error = 3
        }

        #region Public Properties

        public string LastReportPath { get; set; }

        public XmlAnalyserReport LastReport { get; set; }

        public AnalyzerResult LastResult { get; set; }

        #endregion

        #region Public Methods

        public AnalyzerService()
        {
            // The calculator is built once and then reused for every analysis this instance runs.
            _warningLevelCalculator = new WarningLevelCalculator(null);
        }

        /// <summary>
        /// Runs each enabled phase in turn, checking for cancellation before each one. The phases
        /// fill the same result object, and the method then derives its final State. If anything
        /// fails or is cancelled, State is set to AnalysisWasAborted and EndTime is stamped, then
        /// the exception is rethrown, so no result is returned in that case.
        /// </summary>
        public async Task<AnalyzerResult> RunAnalysisAsync(
            AnalyzerOptions options,
            IProgress<AnalyzerProgress> progress,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(options);
            // Rejects options that fail IsValid before any scanning or progress reporting starts.
            if (!options.IsValid())
                throw new ArgumentException("At least one analysis option must be enabled.", nameof(options));

            // This initial State stays in place unless the warning calculator returns a value.
            var result = new AnalyzerResult
            {
                StartTime = DateTime.Now,
                State = AnalyzerState.NoAnalysisTakenPlace
            };

            try
            {
                ReportProgress(progress, 0, Strings.AnalysisInProgress, Strings.Analysis);

                // The phase count divides the progress bar. With all three phases enabled, the
                // phases cover 0–33, 33–66 and 66–100.
                int totalMainSteps = CountEnabledSteps(options);
                int currentMainStep = 0;

                // currentMainStep rises only after a phase that actually ran, so a disabled phase
                // does not leave a gap in the progress range.
                if (options.AnalyzeInternetFiles)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await AnalyzeInternetFilesAsync(result, options, progress, cancellationToken, currentMainStep, totalMainSteps);
                    currentMainStep++;
                }

                if (options.AnalyzeWindowsAndAppFiles)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await AnalyzeWindowsAndAppFilesAsync(result, progress, cancellationToken, currentMainStep, totalMainSteps);
                    currentMainStep++;
                }

                if (options.AnalyzeFreeSpaceForRecoverableFiles)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await AnalyzeFreeSpaceAsync(result, progress, cancellationToken, currentMainStep, totalMainSteps);
                    currentMainStep++;
                }

                // Calculate final warning level
                var warningLevel = _warningLevelCalculator.CalculateWarningLevel(result);
                // A null warning level leaves State as NoAnalysisTakenPlace.
                if (warningLevel.HasValue)
                {
                    result.State = warningLevel.Value;
                }

                result.EndTime = DateTime.Now;

                // Generate additional messages
                GenerateAdditionalMessages(result);

                // The final update always reports exactly 100 and shows the summary text from the
                // result.
                ReportProgress(progress, 100, result.ResultDisplayString, Strings.Analysis);

                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is recorded on the result and then rethrown unchanged, so callers
                // can still tell it apart from a failure.
                result.State = AnalyzerState.AnalysisWasAborted;
                result.EndTime = DateTime.Now;
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure adds the exception message to AdditionalErrorMessage and then
                // propagates.
                result.State = AnalyzerState.AnalysisWasAborted;
                result.EndTime = DateTime.Now;
                result.AdditionalErrorMessage = $"Analysis failed: {ex.Message}";
                throw;
            }
        }

        /// <summary>
        /// Enumerates the targets of each eligible child task under the internet-files task and
        /// adds every target that is not ignored to FoundInternetFiles. A failure in one child task
        /// is logged and the loop moves on to the next, but cancellation stops the whole phase.
        /// </summary>
        private async Task AnalyzeInternetFilesAsync(
            AnalyzerResult result,
            AnalyzerOptions options,
            IProgress<AnalyzerProgress> progress,
            CancellationToken cancellationToken,
            int currentMainStep,
            int totalMainSteps)
        {
            var internetFilesTask = DeleteInternetFilesTask.Instance;
            // With no task instance, the phase adds nothing to the result, but the caller still
            // advances the step counter.
            if (internetFilesTask == null) return;

            // A child task is scanned only if it is enabled, if its browser is one the user chose
            // in the options, and if it has no IgnoreId. The list is built up front so that
            // totalTasks is known for the progress arithmetic.
            var enabledChildTasks = internetFilesTask.ChildTasks
                .Where(t => t.Enabled && IsBrowserSelectedByUser(t, options) && !IsProtectedByIgnoreId(t))
                .ToList();

            int totalTasks = enabledChildTasks.Count;
            int currentTaskIndex = 0;

            foreach (var childTask in enabledChildTasks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                currentTaskIndex++;

                // The progress is reported after currentTaskIndex is incremented, so it marks the
                // end of the task's share. For example, with 3 steps at step 1 and 4 tasks: base
                // 33, step 66, and task 2 gives 33 + (int)(2*33/4.0) = 49.
                int baseProgress = (int)(currentMainStep * 100.0 / totalMainSteps);
                int stepProgress = (int)((currentMainStep + 1) * 100.0 / totalMainSteps);
                int taskProgressWithinStep = baseProgress + (int)(currentTaskIndex * (stepProgress - baseProgress) / (double)totalTasks);

                var progressUpdate = new AnalyzerProgress(
                    taskProgressWithinStep,
                    Strings.SearchForInternetFiles,
                    Strings.AnalysisInProgress)
                {
                    CurrentObjectGuid = childTask.Id,
                    CurrentObjectName = childTask.Name
                };
                progress?.Report(progressUpdate);

                try
                {
                    // A null first argument asks the child task for its targets without any extra
                    // context.
                    var foundTargets = await childTask.EnumerateTargetsAsync(null, cancellationToken);
                    int filesFoundForTask = 0;

                    foreach (var eraseTarget in foundTargets)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Null targets, targets that are neither files nor folders, and files
                        // listed for this task in IgnoreObjectsWhileScanning are skipped and do
                        // not count as found.
                        if (ShouldIgnoreFile(childTask.Id, eraseTarget))
                            continue;

                        await ProcessEraseTargetAsync(eraseTarget, result.FoundInternetFiles, cancellationToken);
                        filesFoundForTask++;
                    }

                    // filesFoundForTask counts targets, not individual files, so a folder target
                    // counts once even if it expands to many files. The Contains check keeps each
                    // task Id in the list at most once.
                    if (filesFoundForTask > 0 && !result.TasksWithFoundFiles.Contains(childTask.Id))
                    {
                        result.TasksWithFoundFiles.Add(childTask.Id);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // A per-task error is only logged at Warning. Any targets already added for
                    // that task stay in the result.
                    Log($"Error analyzing {childTask.Name}: {ex.Message}", LogLevel.Warning);
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as the internet phase, but it applies no browser filter and
        /// adds its targets to FoundWindowsFiles.
        /// </summary>
        private async Task AnalyzeWindowsAndAppFilesAsync(
            AnalyzerResult result,
            IProgress<AnalyzerProgress> progress,
            CancellationToken cancellationToken,
            int currentMainStep,
            int totalMainSteps)
        {
            var windowsFilesTask = DeleteWindowsAndAppFilesTask.Instance;
            if (windowsFilesTask == null) return;

            var enabledChildTasks = windowsFilesTask.ChildTasks
                .Where(t => t.Enabled && !IsProtectedByIgnoreId(t))
                .ToList();

            int totalTasks = enabledChildTasks.Count;
            int currentTaskIndex = 0;

            foreach (var childTask in enabledChildTasks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                currentTaskIndex++;

                int baseProgress = (int)(currentMainStep * 100.0 / totalMainSteps);
                int stepProgress = (int)((currentMainStep + 1) * 100.0 / totalMainSteps);
                // This uses the same end-of-share calculation as the internet phase, spread over
                // this phase's own child task count.
                int taskProgressWithinStep = baseProgress + (int)(currentTaskIndex * (stepProgress - baseProgress) / (double)totalTasks);

                var progressUpdate = new AnalyzerProgress(
                    taskProgressWithinStep,
                    Strings.SearchForWindowsFiles,
                    Strings.AnalysisInProgress)
                {
                    CurrentObjectGuid = childTask.Id,
                    CurrentObjectName = childTask.Name
                };
                progress?.Report(progressUpdate);

                try
                {
                    var foundTargets = await childTask.EnumerateTargetsAsync(null, cancellationToken);
                    int filesFoundForTask = 0;

                    foreach (var eraseTarget in foundTargets)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        if (ShouldIgnoreFile(childTask.Id, eraseTarget))
                            continue;

                        await ProcessEraseTargetAsync(eraseTarget, result.FoundWindowsFiles, cancellationToken);
                        filesFoundForTask++;
                    }

                    if (filesFoundForTask > 0 && !result.TasksWithFoundFiles.Contains(childTask.Id))
                    {
                        result.TasksWithFoundFiles.Add(childTask.Id);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log($"Error analyzing {childTask.Name}: {ex.Message}", LogLevel.Warning);
                }
            }
        }

        /// <summary>
        /// Asks the operation executor for the partitions, scans each usable one for deleted files,
        /// and records the region, its file details and the deleted-file count on the result. On
        /// platforms other than Windows, or when no executor is available, the phase logs and
        /// returns without adding anything.
        /// </summary>
        private async Task AnalyzeFreeSpaceAsync(
            AnalyzerResult result,
            IProgress<AnalyzerProgress> progress,
            CancellationToken cancellationToken,
            int currentMainStep,
            int totalMainSteps)
        {
            if (!OperatingSystem.IsWindows())
            {
                Log("UnErase functionality requires Windows", LogLevel.Warning);
                return;
            }

            try
            {
                // If the executor is missing or reports that it is unavailable, the phase ends
                // quietly, and the overall analysis still counts as successful.
                var executor = ServiceInterface.GetExecutor();
                if (executor == null || !executor.IsAvailable)
                {
                    Log("Operation executor not available for UnErase analysis", LogLevel.Warning);
                    return;
                }

                // The token passed to Task.Run only stops a delegate that has not yet started. A
                // partition query that is already running is not interrupted.
                var partitions = await Task.Run(() => executor.QueryUnErasePartitions(), cancellationToken);
                if (partitions.Count == 0)
                {
                    Log("No partitions found for UnErase analysis", LogLevel.Info);
                    return;
                }

                Log($"Found {partitions.Count} partition(s) for UnErase analysis", LogLevel.Info);

                int totalPartitions = partitions.Count;
                int currentPartitionIndex = 0;

                foreach (var partitionData in partitions)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    currentPartitionIndex++;

                    // Locked BitLocker volumes are skipped, but their index still counts toward
                    // the progress share, so the bar jumps past them.
                    if (partitionData.IsBitLockerEncrypted && !partitionData.IsBitLockerUnlocked)
                    {
                        Log($"Skipping BitLocker encrypted partition {partitionData.DriveLetter ?? '?'} (locked)", LogLevel.Info);
                        continue;
                    }

                    string partitionName = GetPartitionDisplayName(partitionData);
                    Log($"Scanning partition {partitionName} for recoverable files...", LogLevel.Info);

                    // Each partition gets its own sub-range of the phase. For example, in step 1
                    // of 3 with 2 partitions, partition 1 covers 33–49 and partition 2 covers
                    // 49–66.
                    int baseProgress = (int)(currentMainStep * 100.0 / totalMainSteps);
                    int stepProgress = (int)((currentMainStep + 1) * 100.0 / totalMainSteps);
                    int partitionBaseProgress = baseProgress + (int)((currentPartitionIndex - 1) * (stepProgress - baseProgress) / (double)totalPartitions);
                    int partitionEndProgress = baseProgress + (int)(currentPartitionIndex * (stepProgress - baseProgress) / (double)totalPartitions);

                    var progressUpdate = new AnalyzerProgress(
                        partitionBaseProgress,
                        string.Format(Strings.DriveIsBeingSearched ?? "Searching {0}...", partitionName),
                        Strings.AnalysisInProgress)
                    {
                        CurrentObjectName = partitionName
                    };
                    progress?.Report(progressUpdate);

                    try
                    {
                        // The lambda below captures this variable and updates it.
                        // DateTime.MinValue makes the very first callback pass the 100 ms check.
                        DateTime lastProgressUpdate = DateTime.MinValue;
                        var (scanSuccess, deletedFileCount, deletedFolderCount, files) = await Task.Run(() =>
                            executor.ScanPartitionForDeletedFiles(
                                partitionData,
                                true,
                                percent =>
                                {
                                    // Once cancellation is requested, the callback returns false
                                    // instead of true, and it stops sending progress updates.
                                    if (cancellationToken.IsCancellationRequested) return false;
                                    var now = DateTime.UtcNow;
                                    // Throttles the UI updates to at most one every 100 ms. A
                                    // callback that arrives sooner only returns true.
                                    if ((now - lastProgressUpdate).TotalMilliseconds >= 100)
                                    {
                                        lastProgressUpdate = now;
                                        // Maps the scanner's 0–100 value into this partition's
                                        // sub-range. With the range 33–49 and a value of 50, this
                                        // gives 33 + (int)(50*16/100.0) = 41.
                                        int partitionProgress = partitionBaseProgress + (int)(percent.Progress * (partitionEndProgress - partitionBaseProgress) / 100.0);
                                        // Clamped as well, so a scanner value outside 0–100 cannot
                                        // push the bar outside 0–100.
                                        partitionProgress = Math.Max(0, Math.Min(100, partitionProgress));
                                        var partitionProgressUpdate = new AnalyzerProgress(
                                            partitionProgress,
                                            string.Format(Strings.DriveIsBeingSearched ?? "Searching {0}... {1}%", partitionName, percent),
                                            Strings.AnalysisInProgress)
                                        {
                                            CurrentObjectName = partitionName
                                        };
                                        progress?.Report(partitionProgressUpdate);
                                    }
                                    return true;
                                }),
                            cancellationToken);

                        // A failed scan skips the partition and adds nothing to the result for it.
                        if (!scanSuccess)
                        {
                            Log($"Scan failed for partition {partitionName}", LogLevel.Warning);
                            continue;
                        }

                        // The scan may finish after cancellation was requested, and this check
                        // keeps its results from being recorded in that case.
                        cancellationToken.ThrowIfCancellationRequested();

                        Log($"Found {deletedFileCount} deleted file(s) on partition {partitionName}", LogLevel.Info);

                        // Partitions with no deleted files are not added as regions at all.
                        if (deletedFileCount > 0)
                        {
                            await Task.Run(() =>
                            {
                                // The region is looked up by device name before its files are
                                // attached, so every recoverable file from this partition points
                                // to the same region object.
                                var regionObject = CreateRegionObjectFromPartition(partitionData);
                                result.AddRegionWithRecoverableFiles(regionObject);

                                if (files != null && files.Count > 0)
                                {
                                    foreach (var file in files)
                                    {
                                        cancellationToken.ThrowIfCancellationRequested();
                                        DateTime? lastModified = null;
                                        // A write time of zero means no timestamp. Values that
                                        // FromFileTimeUtc rejects are also turned into null rather
                                        // than failing the whole partition.
                                        if (file.WriteTime != 0)
                                        {
                                            try { lastModified = DateTime.FromFileTimeUtc((long)file.WriteTime); } catch { lastModified = null; }
                                        }
                                        result.AddRecoverableFile(file.FullPath, regionObject, (long)file.Size, lastModified);
                                    }
                                    Log($"Collected {files.Count} file details from partition {partitionName}", LogLevel.Info);
                                }

                                // The count comes from the scanner, not from the number of file
                                // details, so it can differ from files.Count.
                                result.FoundNotProperlyDeletedFilesCount += deletedFileCount;
                            }, cancellationToken);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        // Access errors on one partition are logged and the remaining partitions
                        // are still scanned.
                        Log($"Access denied scanning partition {partitionName}: {ex.Message}", LogLevel.Warning);
                    }
                    catch (Exception ex)
                    {
                        Log($"Error scanning partition {partitionName}: {ex.Message}", LogLevel.Warning);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure ends the free-space phase after it is logged as an Error.
                // Results already added stay, and RunAnalysisAsync goes on to compute the warning
                // level.
                Log($"Error during free space analysis: {ex.Message}", LogLevel.Error);
            }
        }

        /// <summary>
        /// Picks a label in order of preference: the drive letter with a colon (for example "C:"),
        /// then the volume name, then the localized "unnamed" text.
        /// </summary>
        private static string GetPartitionDisplayName(PartitionData partitionData)
        {
            if (partitionData.DriveLetter.HasValue)
                return $"{partitionData.DriveLetter.Value}:";
            if (!string.IsNullOrEmpty(partitionData.VolumeName))
                return partitionData.VolumeName;
            return Strings.UnnamedDisk ?? "Unnamed Disk";
        }

        /// <summary>
        /// Enumerates drives and regions again for every partition with deleted files, and picks
        /// the first PartitionTarget whose DeviceName matches.
        /// </summary>
        private static PartitionTarget CreateRegionObjectFromPartition(PartitionData partitionData)
        {
            var drivesAndRegions = ManagedMethods.GetDrivesAndRegions(true, true, true, false);
            var region = drivesAndRegions
                .Where(r => r is PartitionTarget p && p.DeviceName.Equals(partitionData.DeviceName))
                .FirstOrDefault();

            // If no region matches, an empty PartitionTarget is used so that the recoverable files
            // still have a non-null region.
            return region as PartitionTarget ?? new PartitionTarget();
        }

        /// <summary>
        /// Builds the report from the result alone and does not write any file. A section is
        /// included for each analysis type only when that option was enabled and at least one file
        /// was found, and each section lists only file names.
        /// </summary>
        public static XmlAnalyserReport GenerateReport(AnalyzerResult result, AnalyzerOptions options)
        {
            ArgumentNullException.ThrowIfNull(result);

            // The timestamps use a sortable local-time format. A missing EndTime becomes an empty
            // string, and every state other than AnalysisWasAborted is reported as Success.
            var report = new XmlAnalyserReport
            {
                ProductName = Constants.ProductName,
                ProductVersion = Constants.AssemblyFileVersion,
                Username = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().Name : Environment.UserName,
                ComputerName = Environment.MachineName,
                DeleteMethod = "Analysis",
                DeleteMethodBriefDescription = string.Empty,
                StartTime = result.StartTime.ToString("yyyy-MM-dd HH:mm:ss"),
                EndTime = result.EndTime.HasValue ? result.EndTime.Value.ToString("yyyy-MM-dd HH:mm:ss") : string.Empty,
                Status = result.State == AnalyzerState.AnalysisWasAborted ? XmlAnalyserReportStatus.Aborted : XmlAnalyserReportStatus.Success,
                StatusString = WarningLevelCalculator.GetWarningLevelDescription(result.State),
                ShowLocationAndSignature = SharedConfig.UserSettings.ShowLocationAndSignatureOnReports,
                AdditionalErrorMessage = result.AdditionalErrorMessage ?? string.Empty
            };

            var tasks = new List<XmlAnalyserReportTask>();
            // "Limit reports to 10,000 entries" keeps each list of found files to that many.
            int limit = SharedConfig.UserSettings.Max10000Files ? 10000 : int.MaxValue;

            // Each section applies the same limit independently, so three full sections can hold
            // up to 30,000 names together.
            if (options.AnalyzeInternetFiles && result.FoundInternetFiles.Count > 0)
            {
                var task = new XmlAnalyserReportTask
                {
                    Name = "Internet Files",
                    XmlAnalyserReportTaskType = XmlAnalyserReportTaskType.Internet,
                    XMLAnalyserReportObject = result.FoundInternetFiles.Select(f => f.FileName).Take(limit).ToArray()
                };
                tasks.Add(task);
            }

            if (options.AnalyzeWindowsAndAppFiles && result.FoundWindowsFiles.Count > 0)
            {
                var task = new XmlAnalyserReportTask
                {
                    Name = "Windows and Application Files",
                    XmlAnalyserReportTaskType = XmlAnalyserReportTaskType.Windows,
                    XMLAnalyserReportObject = result.FoundWindowsFiles.Select(f => f.FileName).Take(limit).ToArray()
                };
                tasks.Add(task);
            }

            if (options.AnalyzeFreeSpaceForRecoverableFiles && result.FoundRecoverableFiles.Count > 0)
            {
                var task = new XmlAnalyserReportTask
                {
                    Name = "Recoverable Files",
                    XmlAnalyserReportTaskType = XmlAnalyserReportTaskType.UnsafeDeletedFiles,
                    XMLAnalyserReportObject = result.FoundRecoverableFiles.Select(f => f.FileName).Take(limit).ToArray()
                };
                tasks.Add(task);
            }

            report.XmlAnalyserReportTask = tasks.ToArray();
            return report;
        }

        /// <summary>
        /// Writes the report to folderPath, or to the configured reports folder when folderPath is
        /// null, creating the folder first if needed, and returns the full file path. The file name
        /// comes from the current local time.
        /// </summary>
        public string SaveReport(XmlAnalyserReport report, string folderPath = null)
        {
            ArgumentNullException.ThrowIfNull(report);

            try
            {
                // Only null falls back to the configured folder. An empty string is passed on as
                // it is.
                var outputFolder = folderPath ?? SharedConfig.UserSettings.ReportsFolder;

                if (!Directory.Exists(outputFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(outputFolder);
                    }
                    catch (Exception ex)
                    {
                        Log($"Failed to create reports folder {outputFolder}: {ex.Message}", LogLevel.Error);
                        // The IOException thrown here is not wrapped again, because the
                        // IOException catch below rethrows it unchanged.
                        throw new IOException($"Failed to create reports folder: {outputFolder}", ex);
                    }
                }

                // Two saves within the same timestamp resolution may produce the same name,
                // depending on CreateFullReportNameWithPath.
                var filePath = XmlAnalyserReport.CreateFullReportNameWithPath(outputFolder, DateTime.Now);
                var success = XmlAnalyserReport.ToFileSystem(report, filePath);

                // ToFileSystem signals failure through its return value, which is turned into an
                // IOException here so that callers only need to handle exceptions.
                if (!success)
                {
                    throw new IOException($"Failed to save report to {filePath}");
                }

                Log($"Report saved successfully to {filePath}", LogLevel.Info);
                return filePath;
            }
            catch (ArgumentNullException)
            {
                // Argument, IO and access exceptions pass through unchanged. Every other exception
                // type is wrapped in an IOException below.
                throw;
            }
            catch (IOException)
            {
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log($"Unexpected error saving report: {ex.Message}", LogLevel.Error);
                throw new IOException($"Unexpected error saving report", ex);
            }
        }

        /// <summary>
        /// Generates the report, saves it, and only then stores the report, path and result on the
        /// instance. If saving throws, the previous Last* values are kept.
        /// </summary>
        public string GenerateAndSaveReport(AnalyzerResult result, AnalyzerOptions options, string folderPath = null)
        {
            var report = GenerateReport(result, options);
            var filePath = SaveReport(report, folderPath);
            LastReport = report;
            LastReportPath = filePath;
            LastResult = result;
            return filePath;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Counts the enabled phases. With no phase enabled this returns 0, which would make the
        /// per-phase progress divisions meaningless, so RunAnalysisAsync checks the options with
        /// IsValid before any phase runs.
        /// </summary>
        private static int CountEnabledSteps(AnalyzerOptions options)
        {
            int count = 0;
            if (options.AnalyzeInternetFiles) count++;
            if (options.AnalyzeWindowsAndAppFiles) count++;
            if (options.AnalyzeFreeSpaceForRecoverableFiles) count++;
            return count;
        }

        private static void ReportProgress(IProgress<AnalyzerProgress> progress, int percent, string taskText, string caption)
        {
            // Clamps the value so that callers can pass any percentage without producing an
            // out-of-range progress value.
            progress?.Report(new AnalyzerProgress(Math.Clamp(percent, 0, 100), taskText, caption));
        }

        /// <summary>
        /// Overwrites AdditionalErrorMessage whenever SSD regions without TRIM support were found,
        /// so any earlier message on the result is replaced.
        /// </summary>
        private static void GenerateAdditionalMessages(AnalyzerResult result)
        {
            if (result.SsdRegionsWithoutTrimSupport.Count == 0)
                return;

            var regionNames = result.SsdRegionsWithoutTrimSupport
                .Select(r => r.DisplayName)
                .Where(name => !string.IsNullOrEmpty(name));
            string regionList = string.Join(", ", regionNames);

            // The singular or plural wording depends on the full region count, while the list
            // leaves out regions with empty names, so the list can be shorter than the count
            // suggests.
            if (result.SsdRegionsWithoutTrimSupport.Count == 1)
            {
                result.AdditionalErrorMessage = $"Files on region '{regionList}' cannot be securely deleted because it does not support TRIM.";
            }
            else if (result.SsdRegionsWithoutTrimSupport.Count > 1)
            {
                result.AdditionalErrorMessage = $"Files on regions '{regionList}' cannot be securely deleted because they do not support TRIM.";
            }
        }

        /// <summary>
        /// Matches the task's program name by substring, ignoring case, and checks in order:
        /// Chrome, then Firefox, then Internet Explorer or Edge. The first match decides. Internet
        /// Explorer and Edge are both governed by IncludeEdge.
        /// </summary>
        internal static bool IsBrowserSelectedByUser(BaseTask childTask, AnalyzerOptions options)
        {
            string programName = childTask.ProgramName;
            // Tasks with no program name are not tied to a browser, so they are always included.
            if (string.IsNullOrEmpty(programName)) return true;

            if (programName.Contains(GlobalsBrowser.BrowserGoogleChromeName, StringComparison.OrdinalIgnoreCase))
                return options.IncludeChrome;
            if (programName.Contains(GlobalsBrowser.BrowserMozillaFirefoxName, StringComparison.OrdinalIgnoreCase))
                return options.IncludeFirefox;
            if (programName.Contains(GlobalsBrowser.BrowserInternetExplorerName, StringComparison.OrdinalIgnoreCase) ||
                programName.Contains(GlobalsBrowser.BrowserMicrosoftEdgeName, StringComparison.OrdinalIgnoreCase))
                return options.IncludeEdge;

            // Program names that match none of the known browsers are included whatever the
            // browser options say.
            return true;
        }

        internal static bool IsProtectedByIgnoreId(BaseTask task)
        {
            // Any non-default IgnoreId excludes the task from both file phases.
            return task.IgnoreId != default;
        }

        /// <summary>
        /// Returns true when a target must not be recorded: null targets, targets that are neither
        /// FileTarget nor FolderTarget, targets with an empty path, and targets whose file name
        /// equals the entry for this task in IgnoreObjectsWhileScanning.
        /// </summary>
        private static bool ShouldIgnoreFile(Guid taskId, EraseTarget eraseTarget)
        {
            if (eraseTarget == null) return true;

            string path = eraseTarget switch
            {
                FileTarget ft => ft.Path,
                FolderTarget folderTarget => folderTarget.Path,
                _ => null
            };

            if (string.IsNullOrEmpty(path)) return true;

            // Only the last path segment is compared. For a folder target, that segment is the
            // folder's own name.
            if (IgnoreObjectsWhileScanning.TryGetValue(taskId, out var fileToIgnore))
            {
                string fileName = Path.GetFileName(path);
                if (string.Equals(fileName, fileToIgnore, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Routes a target to the matching handler. File targets become one entry and folder
        /// targets are expanded into their files. Any other target type is recorded under a
        /// descriptive label.
        /// </summary>
        private async Task ProcessEraseTargetAsync(EraseTarget eraseTarget, List<AnalyzerFileResult> resultsList, CancellationToken cancellationToken)
        {
            if (eraseTarget == null) return;
            // This await completes at once, so the whole method runs synchronously on the caller's
            // thread.
            await Task.CompletedTask;

            try
            {
                var target = eraseTarget;
                switch (target)
                {
                    case FileTarget fileTarget:
                        ProcessFileTarget(fileTarget, resultsList);
                        break;
                    case FolderTarget folderTarget:
                        ProcessFolderTarget(folderTarget, resultsList, cancellationToken);
                        break;
                    default:
                        // These labels stand in for a file name in the results list, so reports
                        // show them as if they were paths.
                        string path = eraseTarget switch
                        {
                            DiskTarget disk => $"Disk {disk.DiskId}",
                            PartitionTarget partition => $"Partition {partition.DisplayName}",
                            RegistryTarget registry => registry.KeyPath ?? "Unknown",
                            _ => "Unknown"
                        };
                        AddFileResult(path, eraseTarget, resultsList);
                        break;
                }
            }
            catch (Exception ex)
            {
                // The error text falls back to the type name for targets that have no path.
                string targetDesc = eraseTarget switch
                {
                    FileTarget f => f.Path,
                    FolderTarget fo => fo.Path,
                    _ => eraseTarget.GetType().Name
                };
                Log($"Error processing {targetDesc}: {ex.Message}", LogLevel.Warning);
            }
        }

        /// <summary>
        /// Records the file with its size and last write time when it exists. A missing or
        /// unreadable file is still recorded, with size 0 and no date.
        /// </summary>
        private void ProcessFileTarget(FileTarget fileTarget, List<AnalyzerFileResult> resultsList)
        {
            try
            {
                if (File.Exists(fileTarget.Path))
                {
                    var fileInfo = new System.IO.FileInfo(fileTarget.Path);
                    AddFileResult(fileTarget.Path, fileTarget, resultsList, fileInfo.Length, fileInfo.LastWriteTime);
                }
                else
                {
                    AddFileResult(fileTarget.Path, fileTarget, resultsList);
                }
            }
            catch (Exception ex)
            {
                // The Debug level means Log discards this message, but the file is still added to
                // the results.
                Log($"Error accessing file {fileTarget.Path}: {ex.Message}", LogLevel.Debug);
                AddFileResult(fileTarget.Path, fileTarget, resultsList);
            }
        }

        /// <summary>
        /// Expands a folder target into one result per file, recursing when IncludeSubfolders is
        /// set. A missing folder adds nothing, and any file whose info cannot be read is left out
        /// without logging. An access error ends the enumeration silently, and other errors are
        /// logged at Debug, which Log discards.
        /// </summary>
        private void ProcessFolderTarget(FolderTarget folderTarget, List<AnalyzerFileResult> resultsList, CancellationToken cancellationToken)
        {
            try
            {
                if (!Directory.Exists(folderTarget.Path))
                    return;

                // IncludeSubfolders decides whether only the top folder or the whole tree below it
                // is searched.
                var searchOption = folderTarget.IncludeSubfolders
                    ? SearchOption.AllDirectories
                    : SearchOption.TopDirectoryOnly;

                var files = Directory.EnumerateFiles(folderTarget.Path, "*", searchOption);
                foreach (var file in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // Each result records the folder target as its region, not the file
                        // itself.
                        var fileInfo = new System.IO.FileInfo(file);
                        AddFileResult(file, folderTarget, resultsList, fileInfo.Length, fileInfo.LastWriteTime);
                    }
                    catch
                    {
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception ex)
            {
                Log($"Error accessing folder {folderTarget.Path}: {ex.Message}", LogLevel.Debug);
            }
        }

        /// <summary>
        /// Appends one entry. When no size or date is known, the defaults are 0 and null.
        /// </summary>
        private static void AddFileResult(
            string filePath,
            EraseTarget region,
            List<AnalyzerFileResult> resultsList,
            long fileSize = 0,
            DateTime? lastModified = null)
        {
            resultsList.Add(new AnalyzerFileResult
            {
                FileName = filePath,
                FoundOnRegion = region,
                FileSize = fileSize,
                LastModified = lastModified
            });
        }

        private static void Log(string message, LogLevel level)
        {
            // Messages below Warning are dropped entirely, and the rest go to standard output with
            // the level name as a prefix.
            if (level >= LogLevel.Warning)
            {
                Console.WriteLine($"[{level}] {message}");
            }
        }
        #endregion
    }
}
