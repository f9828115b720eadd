namespace MelsaRa.SafeErase.Function.Core
{
    using Logging = MelsaRa.Shared.Lib.Base.Logging;
    using static MelsaRa.SafeErase.Function.Platform.Eal;
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Wipes free space by allocating temp files and reserving space for future allocations.
    /// </summary>
    public class FreeSpaceWiper
    {
        /// <summary>
        /// Size of each write and of the FileStream buffer when no other size is passed to the
        /// constructor.
        /// </summary>
        private const int DefaultBufferSize = 64 * 1024; // 64KB
        /// <summary>
        /// Caps each temp file, so a 350 MB fill becomes files of 100, 100, 100 and 50 MB, and a
        /// disk-full error loses at most one partly written file.
        /// </summary>
        private const int MaxTempFileSize = 100 * 1024 * 1024; // 100MB
        /// <summary>
        /// Both fill steps hold back this share of the whole volume size, not of the free space: on
        /// a 500 GB volume that is 25 GB.
        /// </summary>
        private const double ReserveSpacePercentage = 0.05; // 5% reserve
        /// <summary>
        /// Floor for the reserve on small volumes: a 1 GB volume keeps 100 MB free rather than 51
        /// MB.
        /// </summary>
        private const ulong MinimumReserveBytes = 100 * 1024 * 1024; // 100MB minimum reserve

        // File record constants (for filesystem records wiping)
        private const int FileMetadataOverhead = 472; // MFT base overhead (NTFS)
        /// <summary>
        /// Upper bound on the small files made in one run, which also bounds the list of their
        /// paths held in memory.
        /// </summary>
        private const int MaxSmallFilesLimit = 10000; // OOM protection
        /// <summary>
        /// Progress is sent only when the created count is a multiple of this value, so a run of
        /// fewer than 100 files sends none before the completion report.
        /// </summary>
        private const int ProgressReportInterval = 100; // Report progress every 100 files

        /// <summary>
        /// Used both as the FileStream buffer size and as the length of each fill buffer in
        /// CreateAndFillTempFile.
        /// </summary>
        private readonly int _bufferSize;
        /// <summary>
        /// Set from Cancel and polled between passes, between files and between buffer writes.
        /// </summary>
        private bool _isCancelled;
        private long _totalFreeSpaceBytesWiped;
        private long _totalFsRecordBytesWiped;

        /// <summary>
        /// Initializes a new instance of the <see cref="FreeSpaceWiper"/> class.
        /// </summary>
        /// <param name="bufferSize">Buffer size for I/O operations.</param>
        public FreeSpaceWiper(int bufferSize = DefaultBufferSize)
        {
            // A zero or negative size is not checked here; it fails later when the FileStream is
            // opened.
            _bufferSize = bufferSize;
            _isCancelled = false;
            _totalFreeSpaceBytesWiped = 0;
            _totalFsRecordBytesWiped = 0;
        }

        /// <summary>
        /// Wipes free space on a region by allocating temp files and reserving space.
        /// </summary>
        /// <param name="region">The region to wipe free space on.</param>
        /// <param name="method">The erase method specifying fill strategy.</param>
        /// <param name="options">Optional wipe options.</param>
        /// <param name="progressCallback">Optional progress callback.</param>
        /// <returns>True if successful, false if failed or cancelled.</returns>
        public bool WipeFreeSpace(RegionProperty region, EraseMethod method, FreeSpaceWipeOptions? options = null, EraseProgressCallback? progressCallback = null)
        {
            // A null options object means the defaults: free space on, cluster tips and
            // file-system records off.
            options ??= new FreeSpaceWipeOptions();
            // Reset on every call, so a Cancel made before the call or during an earlier run does
            // not stop this one.
            _isCancelled = false;
            _totalFreeSpaceBytesWiped = 0;
            _totalFsRecordBytesWiped = 0;

            // Any exception from the steps below ends in a logged error and false, never an
            // exception to the caller.
            try
            {
                // Report initialization
                var initData = new EraseProgressData
                {
                    ProcessStep = EraseProgressData.ProcessingStep.FreeSpaceStartErase,
                    IsStepChange = true,
                    ItemName = region.DeviceName,
                    ItemTotal = 1,
                    ItemCurrent = 1
                };

                // A false result from the callback, or a throw inside it, aborts the run before
                // any file is written.
                if (!InvokeCallback(progressCallback, initData))
                {
                    return false;
                }

                // Get fill methods from EraseMethod enum
                List<IFillMethod> fillMethods = EraseMethodFactory.CreateFillMethods(method);

                // Wipe cluster tips first (NTFS only)
                if (options.WipeClusterTips && region.FileSystem.Equals("NTFS"))
                {
                    // Cluster tips run before the free-space fill, while the volume still has room
                    // for the writes that step makes.
                    var tipsInitData = new EraseProgressData
                    {
                        ProcessStep = EraseProgressData.ProcessingStep.FreeSpaceStartErase,
                        IsStepChange = true,
                        ItemName = region.DeviceName + " (Cluster Tips)",
                        ItemTotal = 1,
                        ItemCurrent = 1
                    };
                    
                    if (!InvokeCallback(progressCallback, tipsInitData))
                    {
                        return false;
                    }
                    
                    // Gets the same fill methods as the free-space step, so it uses the same
                    // number of passes.
                    if (!WipeClusterTipsOnVolume(region.DeviceName, fillMethods, progressCallback))
                    {
                        return false;
                    }
                }

                // Wipe free space using temp files
                if (options.WipeFreeSpace)
                {
                    // Returns false when the run is cancelled, including by the callback, and true
                    // when the disk fills early.
                    if (!WipeFreeClusters(region, fillMethods, progressCallback))
                    {
                        return false;
                    }
                }

                // Wipe file system records
                if (options.WipeFileSystemRecords)
                {
                    // Runs last, after the free-space temp files have been deleted, so Freespace
                    // as first read still roughly matches the disk.
                    if (!WipeFileSystemRecords(region, fillMethods, progressCallback))
                    {
                        return false;
                    }
                }

                // Windows is told what became free (retrim); a failure is only logged.
                try
                {
                    if (options.TrimFreeSpace?.Invoke(region.DeviceName) is { } trimError)
                        Logging.Internals.Log?.Warning("Retrim of {0} failed: {1}", region.DeviceName, trimError);
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Warning("Retrim of {0} failed: {1}", region.DeviceName, ex.Message);
                }

                // Report completion
                var completeData = new EraseProgressData
                {
                    ProcessStep = EraseProgressData.ProcessingStep.FreeSpaceCompleteErase,
                    IsStepChange = true,
                    ItemName = region.DeviceName,
                    PassCurrent = fillMethods.Count,
                    PassTotal = fillMethods.Count,
                    ItemTotal = 1,
                    ItemCurrent = 1,
                    Progress = 100,
                    ItemDoneSize = _totalFsRecordBytesWiped,
                    TotalBytesErase = _totalFreeSpaceBytesWiped
                };

                // The result is ignored here, because every step has already finished.
                InvokeCallback(progressCallback, completeData);

                // ItemDoneSize holds the record-file bytes and TotalBytesErase the largest
                // free-space pass, so the two counts are reported separately.
                return true;
            }
            catch (Exception ex)
            {
                // The callback is not told of the failure; only the log records it.
                Logging.Internals.Log?.Error(ex, "Failed to wipe free space on region: {0}", region.DeviceName);
                return false;
            }
        }

        /// <summary>
        /// Cancels the wiping operation.
        /// </summary>
        public void Cancel()
        {
            // Takes effect only at the next check, so the temp file or buffer write in progress
            // finishes first.
            _isCancelled = true;
        }

        #region Method 1: Create Lots of Temp Files

        /// <summary>
        /// Wipes free space by creating temp files to fill available space.
        /// Uses multiple wipe passes with different fill methods.
        /// </summary>
        /// <param name="region">The region to wipe.</param>
        /// <param name="fillMethods">The fill methods to use.</param>
        /// <param name="progressCallback">Optional progress callback.</param>
        /// <returns>True if successful, false if cancelled or failed.</returns>
        private bool WipeFreeClusters(RegionProperty region, List<IFillMethod> fillMethods, EraseProgressCallback? progressCallback)
        {
            // Holds every path added during the current pass, including one whose write failed, so
            // the finally block can remove partial files.
            List<string> tempFiles = new List<string>();

            try
            {
                // Calculate how much space to fill
                // Reserve 5% of the volume size (at least 100MB) for filesystem overhead
                long availableSpace = region.Freespace > 0 ? region.Freespace : region.Size;
                // Freespace is used when it is positive; a zero or negative value falls back to
                // the whole volume size, and disk-full then ends the pass.
                long reserveBytes = (long)Math.Max(region.Size * ReserveSpacePercentage, MinimumReserveBytes);
                
                // When free space is no larger than the reserve, nothing is written and the step
                // counts as a success.
                if (availableSpace <= reserveBytes)
                {
                    // Not enough space to fill, skip this step
                    return true;
                }

                // Each pass fills this same amount; the free space is not read again between
                // passes.
                long spaceToFill = availableSpace - reserveBytes;

                // Track the largest number of bytes wiped in any pass
                long maxBytesWiped = 0L;
                
                // Wipe with each fill method
                for (int passIndex = 0; passIndex < fillMethods.Count; passIndex++)
                {
                    if (_isCancelled)
                    {
                        return false;
                    }

                    IFillMethod fillMethod = fillMethods[passIndex];
                    // Each pass starts over because the files from the last pass were deleted, so
                    // their clusters are free to be written again.
                    long bytesRemaining = spaceToFill;
                    int tempFileIndex = 0;

                    while (bytesRemaining > 0)
                    {
                        if (_isCancelled)
                        {
                            return false;
                        }

                        // Calculate size for this temp file
                        long fileSize = Math.Min(bytesRemaining, MaxTempFileSize);

                        // Create temp file name
                        string tempFileName = $".qualerio_{Guid.NewGuid():N}_{Guid.NewGuid():N}.tmp";
                        // The files are made in the root of DeviceName, so DeviceName must be a
                        // usable directory path such as a drive root.
                        string tempFilePath = Path.Combine(region.DeviceName, tempFileName);

                        try
                        {
                            // Create and fill temp file
                            tempFiles.Add(tempFilePath);
                            // A cancel inside the write throws OperationCanceledException, which
                            // the IOException handler does not catch; it leaves this method
                            // through the finally block that deletes the files.
                            CreateAndFillTempFile(tempFilePath, fileSize, fillMethod);

                            // The full requested size is counted only after the write succeeds.
                            bytesRemaining -= fileSize;
                            tempFileIndex++;
                            
                            // Track max bytes wiped (for fail-safe)
                            long bytesWritten = spaceToFill - bytesRemaining;
                            if (bytesWritten > maxBytesWiped)
                            {
                                // Every pass writes the same amount, so the maximum, not the sum,
                                // is the number of distinct bytes overwritten.
                                maxBytesWiped = bytesWritten;
                            }

                            // Report progress
                            int progress = (int)(bytesWritten * 100.0 / spaceToFill);
                            var progressData = new EraseProgressData
                            {
                                ProcessStep = EraseProgressData.ProcessingStep.FreeSpaceErasing,
                                IsStepChange = false,
                                ItemName = region.DeviceName,
                                PassCurrent = passIndex + 1,
                                PassTotal = fillMethods.Count,
                                ItemTotal = 1,
                                ItemCurrent = 1,
                                Progress = progress,
                                TotalBytesErase = bytesWritten
                            };

                            if (!InvokeCallback(progressCallback, progressData))
                            {
                                // Stopping through the callback still counts the bytes written so
                                // far, even though false is returned.
                                _totalFreeSpaceBytesWiped += maxBytesWiped;
                                return false;
                            }
                        }
                        catch (IOException ex)
                        {
                            // Disk full or other I/O error - expected, continue
                            Logging.Internals.Log?.Error(ex, "I/O error creating temp file at offset {0}: {1}", spaceToFill - bytesRemaining, tempFilePath);
                            // A full disk ends only this pass; later passes still run and the step
                            // returns true.
                            break;
                        }
                    }

                    // Clean up temp files after each pass (except the last one)
                    if (passIndex < fillMethods.Count - 1)
                    {
                        // Files from the last pass stay on disk until the finally block deletes
                        // them, after the total is updated.
                        DeleteTempFiles(tempFiles);
                        tempFiles.Clear();
                    }
                }

                // Update total bytes wiped
                _totalFreeSpaceBytesWiped += maxBytesWiped;

                return true;
            }
            finally
            {
                // Ensure temp files are cleaned up
                DeleteTempFiles(tempFiles);
            }
        }

        /// <summary>
        /// Wipes cluster tips on an NTFS volume.
        /// </summary>
        /// <param name="volumePath">The volume path.</param>
        /// <param name="fillMethods">The fill methods to use.</param>
        /// <param name="progressCallback">Optional progress callback.</param>
        /// <returns>True if successful, false if cancelled or failed.</returns>
        private static bool WipeClusterTipsOnVolume(string volumePath, List<IFillMethod> fillMethods, EraseProgressCallback? progressCallback)
        {
            try
            {
                var clusterTipWiper = new ClusterTipWiper();
                return clusterTipWiper.WipeClusterTips(volumePath, fillMethods, progressCallback);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error(ex, "Error wiping cluster tips on volume: {0}", volumePath);
                return false;
            }
        }

        /// <summary>
        /// Creates a temp file with specified size and fills it with data.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="size">The size in bytes.</param>
        /// <param name="fillMethod">The fill method to use.</param>
        private void CreateAndFillTempFile(string filePath, long size, IFillMethod fillMethod)
        {
            // WriteThrough and the closing Flush(true) make the data reach the device before the
            // next write and before the file is deleted, instead of staying in the cache.
            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, _bufferSize, FileOptions.WriteThrough))
            {
                byte[] buffer = new byte[_bufferSize];
                long bytesWritten = 0;

                while (bytesWritten < size)
                {
                    if (_isCancelled)
                    {
                        // Leaves a file that is only partly written; the caller's finally block
                        // deletes it.
                        throw new OperationCanceledException();
                    }

                    // Only the last chunk is shorter: a 100 KB file with a 64 KB buffer writes 64
                    // KB, then 36 KB.
                    int bytesToWrite = (int)Math.Min(_bufferSize, size - bytesWritten);

                    // Fill buffer with data
                    fillMethod.Fill(buffer, 0, bytesToWrite);

                    // Write to file
                    stream.Write(buffer, 0, bytesToWrite);
                    bytesWritten += bytesToWrite;
                }

                // Flush to ensure data is written to disk
                stream.Flush(true);
            }
        }

        /// <summary>
        /// Deletes all temp files in the list.
        /// </summary>
        /// <param name="tempFiles">List of temp file paths to delete.</param>
        private static void DeleteTempFiles(List<string> tempFiles)
        {
            foreach (string tempFile in tempFiles)
            {
                try
                {
                    // A path whose file was never created is skipped instead of counted as an
                    // error.
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                }
                catch (Exception ex)
                {
                    // One file that cannot be deleted does not stop the others from being deleted.
                    Logging.Internals.Log?.Error(ex, "Failed to delete temp file: {0}", tempFile);
                    // Continue with other files
                }
            }
        }

        #endregion

        #region Method 2: Create Lots of Small Files (File System Records)

        /// <summary>
        /// Wipes filesystem records by creating lots of small files.
        /// </summary>
        /// <param name="region">The region to wipe.</param>
        /// <param name="fillMethods">The fill methods to use.</param>
        /// <param name="progressCallback">Optional progress callback.</param>
        /// <returns>True if successful, false if cancelled or failed.</returns>
        private bool WipeFileSystemRecords(RegionProperty region, List<IFillMethod> fillMethods, EraseProgressCallback? progressCallback)
        {
            try
            {
                // Report initialization
                var initData = new EraseProgressData
                {
                    ProcessStep = EraseProgressData.ProcessingStep.FreeSpaceStartErase,
                    IsStepChange = true,
                    ItemName = region.DeviceName + " (Filesystem Records)",
                    ItemTotal = 1,
                    ItemCurrent = 1,
                    Progress = 0
                };

                if (!InvokeCallback(progressCallback, initData))
                {
                    return false;
                }

                // Create temp directory for small files
                string tempDir = CreateTempDirectory(region.DeviceName);
                // CreateTempDirectory returns null on any failure; the step is then reported as
                // skipped and counts as a success.
                if (tempDir == null)
                {
                    return ReportFilesystemRecordsSkipped(region.DeviceName, progressCallback);
                }

                try
                {
                    // Calculate available space for small files
                    long availableSpace = region.Freespace;
                    // Any file system other than NTFS takes 512 bytes per record.
                    int bytesPerFileRecord = region.FileSystem.Equals("NTFS") ? 1024 : 512;
                    // With the 472-byte overhead this leaves 552 bytes of data per file on NTFS
                    // and 40 bytes elsewhere.
                    int availableUserDataPerFile = bytesPerFileRecord - FileMetadataOverhead;

                    // Reserve 5% for filesystem overhead
                    long reserveBytes = (long)Math.Max(region.Size * ReserveSpacePercentage, MinimumReserveBytes);
                    
                    // Uses only Freespace, with no fall-back to Size, so zero free space ends the
                    // step straight away.
                    if (availableSpace <= reserveBytes)
                    {
                        return ReportFilesystemRecordsComplete(region.DeviceName, progressCallback);
                    }

                    long remainingSpace = availableSpace - reserveBytes;
                    // Example: 2 GB left over at 1,024 bytes a record would be about 2 million
                    // files, capped at 10,000.
                    int smallFilesCount = (int)Math.Min(remainingSpace / bytesPerFileRecord, MaxSmallFilesLimit);

                    if (smallFilesCount == 0)
                    {
                        return ReportFilesystemRecordsComplete(region.DeviceName, progressCallback);
                    }

                    // Create lock file for leftover bytes
                    string lockFilePath = Path.Combine(tempDir, $".qualerio_lock_{Guid.NewGuid():N}.tmp");
                    // Once the cap is reached this is nearly all of the remaining space; SetLength
                    // asks for the space but writes no data into it.
                    long leftoverBytes = remainingSpace - (smallFilesCount * bytesPerFileRecord);
                    
                    if (leftoverBytes > 0)
                    {
                        try
                        {
                            using var lockStream = new FileStream(lockFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
                            // Claims the space left over once the small files are counted, so the
                            // small files take records rather than being held back by leftover
                            // space.
                            lockStream.SetLength(leftoverBytes);
                            lockStream.Flush();
                        }
                        catch (IOException ex)
                        {
                            Logging.Internals.Log?.Error(ex, "Failed to create lock file: {0}", lockFilePath);
                            // Continue anyway - not critical
                        }
                    }

                    // Create small files
                    List<string> smallFilesList = new List<string>();
                    byte[] dataBuffer = new byte[availableUserDataPerFile];
                    // One pattern is made once and written to every file; the other fill methods
                    // are not used in this step.
                    IFillMethod fillMethod = fillMethods[0]; // Use first fill method for small files
                    fillMethod.Fill(dataBuffer, 0, availableUserDataPerFile);

                    int createdCount = 0;
                    // A cancel stops making new files; the files already made are still counted
                    // and deleted.
                    for (int i = 0; i < smallFilesCount && !_isCancelled; i++)
                    {
                        string smallFilePath = string.Empty;
                        try
                        {
                            // Create unique filename
                            smallFilePath = Path.Combine(tempDir, $".qualerio_mft_{Guid.NewGuid():N}_{i}.tmp");
                            
                            // Create file with data
                            using (var fileStream = new FileStream(smallFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                // Each file is just small enough that on NTFS its data can sit
                                // inside the file record itself.
                                fileStream.Write(dataBuffer, 0, availableUserDataPerFile);
                                fileStream.Flush();
                            }

                            smallFilesList.Add(smallFilePath);
                            createdCount++;

                            // Report progress
                            if (createdCount % ProgressReportInterval == 0)
                            {
                                int progress = (int)((createdCount * 100.0) / smallFilesCount);
                                var progressData = new EraseProgressData
                                {
                                    ProcessStep = EraseProgressData.ProcessingStep.FreeSpaceErasing,
                                    IsStepChange = false,
                                    ItemName = region.DeviceName + " (Filesystem Records)",
                                    ItemTotal = smallFilesCount,
                                    ItemCurrent = createdCount,
                                    PassCurrent = 1,
                                    PassTotal = 1,
                                    Progress = progress,
                                    ItemDoneSize = (long)createdCount * availableUserDataPerFile
                                };

                                if (!InvokeCallback(progressCallback, progressData))
                                {
                                    // A false result from the callback stops making files, but the
                                    // count, the clean-up and the completion report still run.
                                    break;
                                }
                            }
                        }
                        catch (IOException ex)
                        {
                            Logging.Internals.Log?.Error(ex, "I/O error creating small file {0}: {1}", i, smallFilePath);
                            // Disk full or access denied ends the loop; the step still counts as
                            // finished.
                            break;
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            Logging.Internals.Log?.Error(ex, "Access denied creating small file {0}: {1}", i, smallFilePath);
                            break;
                        }
                    }

                    // Update total bytes wiped for filesystem records
                    _totalFsRecordBytesWiped += (long)createdCount * availableUserDataPerFile;

                    // Clean up lock file
                    if (File.Exists(lockFilePath))
                    {
                        try
                        {
                            File.Delete(lockFilePath);
                        }
                        catch (Exception ex)
                        {
                            Logging.Internals.Log?.Error(ex, "Failed to delete lock file: {0}", lockFilePath);
                        }
                    }

                    // Clean up small files
                    DeleteTempFiles(smallFilesList);

                    // Returns false only if the callback refuses the completion report.
                    return ReportFilesystemRecordsComplete(region.DeviceName, progressCallback);
                }
                finally
                {
                    // Clean up temp directory
                    try
                    {
                        if (Directory.Exists(tempDir))
                        {
                            // Deletes the folder recursively, so any file left by the deletes
                            // above is also removed.
                            Directory.Delete(tempDir, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Internals.Log?.Error(ex, "Failed to clean up temp directory: {0}", tempDir);
                        // Continue - directory will be cleaned up later or by system
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error(ex, "Error wiping filesystem records on region: {0}", region.DeviceName);
                // Any other failure is reported as skipped and returns true, so the run goes on to
                // its final report.
                return ReportFilesystemRecordsSkipped(region.DeviceName, progressCallback);
            }
        }

        /// <summary>
        /// Creates a temporary directory for small files.
        /// </summary>
        /// <param name="volumePath">The volume path.</param>
        /// <returns>The temp directory path, or null if creation failed.</returns>
        private static string? CreateTempDirectory(string volumePath)
        {
            try
            {
                // The GUID makes each name unique, so repeated runs never reuse a folder.
                string tempDirName = $".qualerio_fsrecords_{Guid.NewGuid():N}";
                string tempDirPath = Path.Combine(volumePath, tempDirName);
                Directory.CreateDirectory(tempDirPath);
                return tempDirPath;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error(ex, "Failed to create temp directory on volume: {0}", volumePath);
                return null;
            }
        }

        /// <summary>
        /// Reports progress when filesystem records are skipped.
        /// </summary>
        private bool ReportFilesystemRecordsSkipped(string volumePath, EraseProgressCallback? progressCallback)
        {
            var skipData = new EraseProgressData
            {
                ProcessStep = EraseProgressData.ProcessingStep.FreeSpaceCompleteErase,
                IsStepChange = true,
                ItemName = volumePath + " (Filesystem Records - Skipped)",
                ItemTotal = 1,
                ItemCurrent = 1,
                Progress = 100
            };
            InvokeCallback(progressCallback, skipData);
            // Always true, whatever the callback returns.
            return true;
        }

        /// <summary>
        /// Reports progress when filesystem records complete successfully.
        /// </summary>
        private bool ReportFilesystemRecordsComplete(string volumePath, EraseProgressCallback? progressCallback)
        {
            var completeData = new EraseProgressData
            {
                ProcessStep = EraseProgressData.ProcessingStep.FreeSpaceCompleteErase,
                IsStepChange = true,
                ItemName = volumePath + " (Filesystem Records)",
                ItemTotal = 1,
                ItemCurrent = 1,
                Progress = 100,
                TotalBytesErase = _totalFreeSpaceBytesWiped
            };

            // TotalBytesErase here is the free-space total, not the record bytes.
            if (!InvokeCallback(progressCallback, completeData))
            {
                return false;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Safely invokes the progress callback.
        /// </summary>
        /// <param name="callback">The callback to invoke.</param>
        /// <param name="data">The progress data.</param>
        /// <returns>True if callback succeeded, false otherwise.</returns>
        private static bool InvokeCallback(EraseProgressCallback? callback, EraseProgressData data)
        {
            if (callback == null)
                return true;

            try
            {
                // The callback's return value decides whether the run goes on: false stops it.
                return callback(data);
            }
            catch (Exception callbackEx)
            {
                // Log callback exception and stop the operation
                Logging.Internals.Log?.Error(callbackEx, "Callback threw exception during free space wipe progress");
                // A throw counts the same as a request to stop.
                return false;
            }
        }
    }
}
