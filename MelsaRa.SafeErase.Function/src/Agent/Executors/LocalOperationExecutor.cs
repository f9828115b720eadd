/*
 * Runs erase, trash, free-space, file-list, undelete-scan and reset-for-sale operations directly
 * in the current process. It does this by calling the Eal drive layer, the static SafeEraseEngine
 * wipes, UnEraseEngine and the erasure record store. Most operation methods follow one pattern:
 * return false while paused, require administrator rights for disk-level work, log the start, call
 * through, log the result, and turn an exception into a false, zero or empty result plus a message
 * sent through the service logging callback. Disk-targeted erasures first confirm the disk
 * identity with IsSameDisk. Shared state is the cached trash list and a single prepared reset
 * guarded by a lock, which StartResetForSale can only start with the id that PrepareResetForSale
 * returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Browser.WebCache;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.ResetForSale;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using MelsaRa.UnErase.Engine;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Agent.Executors
{
    public class LocalOperationExecutor : IOperationExecutor, IDisposable
    {
        /// <summary>
        /// Instance engine, used only by GetMillisecondsForGigabyteDeletion for WipeFile; trash,
        /// partition and disk wipes go through static SafeEraseEngine methods instead.
        /// </summary>
        private readonly SafeEraseEngine _engine;
        /// <summary>
        /// Result of the most recent EnumerateTrashFiles call: replaced on success, emptied on
        /// failure and cleared on Dispose.
        /// </summary>
        private List<string> _trashFileList;
        /// <summary>
        /// Checked first by ProcessTrash, EraseFreespace, RunList, MoveFiles, EraseRegion and
        /// EraseDisk, each of which returns false without doing any work while it is set.
        /// </summary>
        private bool _isPaused;
        private bool _disposed;
        /// <summary>
        /// Taken by PrepareResetForSale, CancelResetForSale and StartResetForSale around every
        /// access to _resetJob, so the three see one consistent prepared reset.
        /// </summary>
        private readonly object _resetLock = new object();
        /// <summary>
        /// At most one prepared reset at a time: the id handed to the caller, the request, and the
        /// check that allowed it; null when nothing is prepared.
        /// </summary>
        private (string JobId, ResetForSaleRequest Request, ResetForSaleCheck Check)? _resetJob;

        public LocalOperationExecutor()
        {
            _engine = new SafeEraseEngine();
            _trashFileList = new List<string>();
            _isPaused = false;
            _disposed = false;
            // Drives are refreshed once at construction; after that, only an explicit
            // RefreshDrives call refreshes them again.
            RefreshDrives();
            Internals.Log?.Info("LocalOperationExecutor initialized (agent-less mode)");
        }

        /// <summary>
        /// Availability, ping and readiness are constant true here; nothing is checked before
        /// answering.
        /// </summary>
        public bool IsAvailable => true;

        public bool Ping()
        {
            return true;
        }

        public bool IsEalReady()
        {
            return true;
        }

        public void RefreshDrives()
        {
            Eal.RefreshDrives();
        }

        public uint GetDriveCount()
        {
            return Eal.GetDriveCount();
        }

        public uint GetDriveRegionsCount(uint diskId)
        {
            return Eal.GetDriveRegionsCount(diskId);
        }

        /// <summary>
        /// A missing drive is replaced by a default DriveProperty so callers can read fields
        /// without a null check; EraseDisk treats an empty FileName on that object as "disk not
        /// found".
        /// </summary>
        public Eal.DriveProperty GetDriveProperty(uint driveNumber)
        {
            return Eal.GetDriveProperty(driveNumber) ?? new Eal.DriveProperty();
        }

        public Eal.DriveProperty[] GetAllDriveProperties()
        {
            return Eal.GetAllDriveProperties();
        }

        public Eal.RegionProperty GetRegionProperty(uint diskId, uint regionNumber)
        {
            return Eal.GetRegionProperty(diskId, regionNumber);
        }

        /// <summary>
        /// Returns the number of trash files found and hands out the same list through files; a
        /// failure yields 0 and an empty array, so a count of 0 can mean either an empty trash or
        /// an error.
        /// </summary>
        public int EnumerateTrashFiles(string userSid, bool getRecycleBinFolderPerDrive, out string[] files)
        {
            Internals.Log?.Info("EnumerateTrashFiles");
            try
            {
                Internals.Log?.Info("Starting trash file enumeration", new Dictionary<string, object>
                {
                    ["userSid"] = userSid,
                    ["getRecycleBinFolderPerDrive"] = getRecycleBinFolderPerDrive
                });

                _trashFileList.Clear();
                // The cached list is replaced by a new list built from the engine's enumeration
                // rather than filled in place.
                _trashFileList = SafeEraseEngine.ListTrashFiles(userSid, getRecycleBinFolderPerDrive).ToList();

                Internals.Log?.Info("Trash file enumeration completed", new Dictionary<string, object>
                {
                    ["userSid"] = userSid,
                    ["fileCount"] = _trashFileList.Count
                });

                // ToArray gives the caller its own array, so later changes to the cache do not
                // show up in it.
                files = _trashFileList.ToArray();
                return _trashFileList.Count;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, "Trash file enumeration failed", new Dictionary<string, object>
                {
                    ["userSid"] = userSid
                });
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, $"EnumerateTrashFiles error: {ex.Message}");
                // On failure the cache is emptied as well, so it never keeps a list from an
                // earlier successful call alongside a failed one.
                _trashFileList.Clear();
                files = Array.Empty<string>();
                return 0;
            }
        }

        /// <summary>
        /// Wipes the trash of the given user; returns the engine's success flag, or false when
        /// paused or when an exception is caught.
        /// </summary>
        public bool ProcessTrash(string userSid, EraseMethod sem, bool analyzeOnly, Eal.ListCallback callback)
        {
            Internals.Log?.Info("ProcessTrash");
            if (_isPaused)
            {
                Internals.Log?.Warning("ProcessTrash: operation paused");
                return false;
            }

            try
            {
                Internals.Log?.Info("Starting trash processing", new Dictionary<string, object>
                {
                    ["userSid"] = userSid,
                    ["method"] = sem.ToString(),
                    ["analyzeOnly"] = analyzeOnly,
                    ["hasCallback"] = callback != null
                });

                // In analyze-only mode this returns true right after logging, without calling the
                // engine at all.
                if (analyzeOnly)
                {
                    Internals.Log?.Info("Trash processing analyze-only mode", new Dictionary<string, object>
                    {
                        ["userSid"] = userSid
                    });
                    return true;
                }

                bool result = SafeEraseEngine.WipeTrash(userSid, sem, analyzeOnly, callback);

                Internals.Log?.Info("Trash processing completed", new Dictionary<string, object>
                {
                    ["userSid"] = userSid,
                    ["method"] = sem.ToString(),
                    ["success"] = result
                });

                return result;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, "Trash processing failed", new Dictionary<string, object>
                {
                    ["userSid"] = userSid,
                    ["method"] = sem.ToString()
                });
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, $"ProcessTrash error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Steps run in a fixed order: pause check, administrator check, analyze-only return,
        /// region lookup, volume path, disk identity, optional shadow-copy deletion, then the
        /// erase. Any failing step returns false, and every step after the privilege check reports
        /// its error through the service callback.
        /// </summary>
        public bool EraseFreespace(uint diskId, uint regionNumber, bool analyzeOnly, bool doClusterTips, bool doFsRecords, bool doFreeSpace, EraseMethod sem, Eal.FreeSpaceCallback callback = null,
            EraseTargetIdentity identity = null, bool advancedWiping = false, bool deleteShadowCopies = false)
        {
            Internals.Log?.Info("EraseFreespace");
            if (_isPaused)
            {
                Internals.Log?.Warning("EraseFreespace: operation paused");
                return false;
            }

            // The privilege check sits outside the try block; it returns false directly and never
            // reaches the catch handler.
            if (!Helper.IsStartedAsAdministrator)
            {
                string msg = "EraseFreespace requires administrator privileges";
                Internals.Log?.Error(msg, new Dictionary<string, object>
                {
                    ["diskId"] = diskId,
                    ["regionNumber"] = regionNumber,
                    ["requiredPrivilege"] = "Administrator"
                });
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, msg);
                return false;
            }

            try
            {
                Internals.Log?.Info("Starting free space erasure", new Dictionary<string, object>
                {
                    ["diskId"] = diskId,
                    ["regionNumber"] = regionNumber,
                    ["method"] = sem.ToString(),
                    ["doClusterTips"] = doClusterTips,
                    ["doFsRecords"] = doFsRecords,
                    ["doFreeSpace"] = doFreeSpace,
                    ["analyzeOnly"] = analyzeOnly,
                    ["hasCallback"] = callback != null
                });

                // The analyze-only return comes before the region lookup, so an analyze-only call
                // succeeds even for a region that does not exist.
                if (analyzeOnly)
                {
                    Internals.Log?.Info("Free space erasure analyze-only mode", new Dictionary<string, object>
                    {
                        ["diskId"] = diskId,
                        ["regionNumber"] = regionNumber
                    });
                    return true;
                }

                var regionProp = GetRegionProperty(diskId, regionNumber);
                if (regionProp == null)
                {
                    string err = $"Region {regionNumber} on disk {diskId} not found";
                    Internals.Log?.Error(err, new Dictionary<string, object>
                    {
                        ["diskId"] = diskId,
                        ["regionNumber"] = regionNumber
                    });
                    ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, err);
                    return false;
                }

                // The volume path feeds the shadow-copy deletion and the log; a region with
                // neither a drive letter nor a device name stops the erase here.
                string volumePath = GetVolumePath(regionProp);
                if (string.IsNullOrEmpty(volumePath))
                {
                    string err = $"No volume path found for region {regionNumber} on disk {diskId}";
                    Internals.Log?.Error(err, new Dictionary<string, object>
                    {
                        ["diskId"] = diskId,
                        ["regionNumber"] = regionNumber
                    });
                    ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, err);
                    return false;
                }

                Internals.Log?.Debug("Volume path resolved", new Dictionary<string, object>
                {
                    ["diskId"] = diskId,
                    ["regionNumber"] = regionNumber,
                    ["volumePath"] = volumePath
                });

                // The identity check comes before shadow-copy deletion, so a changed disk number
                // cannot lead to deleting shadow copies on the wrong volume.
                if (!IsSameDisk(diskId, identity))
                {
                    return false;
                }

                // Shadow copies hold old contents of the free space; the caller chose to delete them first.
                if (deleteShadowCopies)
                {
                    VolumeShadowCopies.Instance.Delete(volumePath);
                }

                // The region property already looked up is handed on in the parameters, together
                // with the selected erase kinds (cluster tips, file-system records, free space).
                var param = new Eal.EraseFreeSpaceParam
                {
                    AdvancedWiping = advancedWiping,
                    DriveId = diskId,
                    RegionNumber = regionNumber,
                    Method = sem,
                    DoClusterTips = doClusterTips,
                    DoFsRecords = doFsRecords,
                    DoFreeSpace = doFreeSpace,
                    Callback = callback,
                    RegionProp = regionProp
                };

                bool result = Eal.EraseFreeSpace(param);

                Internals.Log?.Info("Free space erasure completed", new Dictionary<string, object>
                {
                    ["diskId"] = diskId,
                    ["regionNumber"] = regionNumber,
                    ["volumePath"] = volumePath,
                    ["method"] = sem.ToString(),
                    ["success"] = result
                });

                return result;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, "Free space erasure failed", new Dictionary<string, object>
                {
                    ["diskId"] = diskId,
                    ["regionNumber"] = regionNumber,
                    ["method"] = sem.ToString()
                });
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, $"EraseFreespace error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Passes the paths to the Eal list run; an empty array is rejected with false before the
        /// call.
        /// </summary>
        public bool RunList(string[] paths, EraseMethod sem, bool analyzeOnly, Eal.ListCallback callback, bool followLinks = false)
        {
            Internals.Log?.Info("RunList");
            if (_isPaused)
            {
                Internals.Log?.Warning("RunList: operation paused");
                return false;
            }

            try
            {
                Internals.Log?.Info("Starting file list processing", new Dictionary<string, object>
                {
                    ["method"] = sem.ToString(),
                    ["analyzeOnly"] = analyzeOnly,
                    ["pathCount"] = paths.Length,
                    ["hasCallback"] = callback != null
                });

                if (paths.Length == 0)
                {
                    string err = "RunList: no paths provided";
                    Internals.Log?.Error(err, new Dictionary<string, object>
                    {
                        ["pathCount"] = 0
                    });
                    ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, err);
                    return false;
                }

                // Unlike ProcessTrash and EraseFreespace, analyze-only mode here only adds a log
                // entry; the flag is passed on to Eal.RunList and the list is still run.
                if (analyzeOnly)
                {
                    Internals.Log?.Info("File list processing analyze-only mode", new Dictionary<string, object>
                    {
                        ["pathCount"] = paths.Length
                    });
                }

                Internals.Log?.Debug("Processing file paths", new Dictionary<string, object>
                {
                    ["pathCount"] = paths.Length,
                    ["method"] = sem.ToString()
                });

                bool result = Eal.RunList(paths, sem, analyzeOnly, callback, followLinks);

                Internals.Log?.Info("File list processing completed", new Dictionary<string, object>
                {
                    ["method"] = sem.ToString(),
                    ["pathCount"] = paths.Length,
                    ["success"] = result
                });

                return result;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, "File list processing failed", new Dictionary<string, object>
                {
                    ["method"] = sem.ToString(),
                    ["pathCount"] = paths.Length
                });
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, $"RunList error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Moves the listed files to szTarget through Eal with the given erase method; returns its
        /// result, or false when paused or on an exception.
        /// </summary>
        public bool MoveFiles(string[] szList, string szTarget, EraseMethod sem, Eal.MoveCallback callback = null)
        {
            Internals.Log?.Info("MoveFiles");
            if (_isPaused)
            {
                Internals.Log?.Warning("MoveFiles: operation paused");
                return false;
            }

            try
            {
                Internals.Log?.Info($"MoveFiles: target={szTarget}, method={sem}");
                bool result = Eal.MoveFiles(szList, szTarget, sem, callback);
                Internals.Log?.Info($"MoveFiles completed: success={result}");
                return result;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, $"MoveFiles failed: target={szTarget}, method={sem}");
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, $"MoveFiles error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Wipes one partition. The region must exist (region numbers are zero-based) and the disk
        /// must still match identity; then analyzeOnly and the cancellation token go straight to
        /// SafeEraseEngine.WipePartition.
        /// </summary>
        public bool EraseRegion(uint dwDriveId, uint dwRegionNumber, EraseMethod sem, bool analyzeOnly, Eal.DiskCallback callback, System.Threading.CancellationToken cancellationToken = default,
            EraseTargetIdentity identity = null)
        {
            Internals.Log?.Info("EraseRegion");
            if (_isPaused)
            {
                Internals.Log?.Warning("EraseRegion: operation paused");
                return false;
            }

            if (!Helper.IsStartedAsAdministrator)
            {
                string msg = "EraseRegion requires administrator privileges";
                Internals.Log?.Error(msg, new Dictionary<string, object>
                {
                    ["diskId"] = dwDriveId,
                    ["regionNumber"] = dwRegionNumber,
                    ["requiredPrivilege"] = "Administrator"
                });
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, msg);
                return false;
            }

            try
            {
                Internals.Log?.Info("Starting region erasure", new Dictionary<string, object>
                {
                    ["diskId"] = dwDriveId,
                    ["regionNumber"] = dwRegionNumber,
                    ["method"] = sem.ToString(),
                    ["analyzeOnly"] = analyzeOnly,
                    ["hasCallback"] = callback != null
                });

                // This lookup only validates the region; the property itself is not passed to the
                // wipe.
                var regionProp = GetRegionProperty(dwDriveId, dwRegionNumber);
                if (regionProp == null)
                {
                    string err = $"Region {dwRegionNumber} on disk {dwDriveId} not found (region numbers are zero-based)";
                    Internals.Log?.Error(err, new Dictionary<string, object>
                    {
                        ["diskId"] = dwDriveId,
                        ["regionNumber"] = dwRegionNumber
                    });
                    ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, err);
                    return false;
                }

                if (!IsSameDisk(dwDriveId, identity))
                {
                    return false;
                }

                bool result = SafeEraseEngine.WipePartition(dwDriveId, dwRegionNumber, sem, analyzeOnly, callback, cancellationToken);

                Internals.Log?.Info("Region erasure completed", new Dictionary<string, object>
                {
                    ["diskId"] = dwDriveId,
                    ["regionNumber"] = dwRegionNumber,
                    ["method"] = sem.ToString(),
                    ["success"] = result
                });

                return result;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, "Region erasure failed", new Dictionary<string, object>
                {
                    ["diskId"] = dwDriveId,
                    ["regionNumber"] = dwRegionNumber,
                    ["method"] = sem.ToString()
                });
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, $"EraseRegion error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Wipes a whole disk after the same pause, privilege, existence and identity checks as
        /// EraseRegion, then optionally formats it; the return value reflects only the wipe.
        /// </summary>
        public bool EraseDisk(uint dwDriveId, EraseMethod sem, bool analyzeOnly, Eal.DiskCallback callback, System.Threading.CancellationToken cancellationToken = default,
            EraseTargetIdentity identity = null, bool formatAfterErase = false)
        {
            Internals.Log?.Info("EraseDisk");
            if (_isPaused)
            {
                Internals.Log?.Warning("EraseDisk: operation paused");
                return false;
            }

            if (!Helper.IsStartedAsAdministrator)
            {
                string msg = "EraseDisk requires administrator privileges";
                Internals.Log?.Error(msg, new Dictionary<string, object>
                {
                    ["diskId"] = dwDriveId,
                    ["requiredPrivilege"] = "Administrator"
                });
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, msg);
                return false;
            }

            try
            {
                Internals.Log?.Info("Starting disk erasure", new Dictionary<string, object>
                {
                    ["diskId"] = dwDriveId,
                    ["method"] = sem.ToString(),
                    ["analyzeOnly"] = analyzeOnly,
                    ["hasCallback"] = callback != null
                });

                var driveProp = GetDriveProperty(dwDriveId);
                // GetDriveProperty never returns null, so an empty FileName on the default object
                // is what marks a disk number as not found.
                if (string.IsNullOrEmpty(driveProp.FileName))
                {
                    string err = $"Disk {dwDriveId} not found";
                    Internals.Log?.Error(err, new Dictionary<string, object>
                    {
                        ["diskId"] = dwDriveId
                    });
                    ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, err);
                    return false;
                }

                Internals.Log?.Debug("Disk validation passed", new Dictionary<string, object>
                {
                    ["diskId"] = dwDriveId,
                    ["fileName"] = driveProp.FileName
                });

                if (!IsSameDisk(dwDriveId, identity))
                {
                    return false;
                }

                bool result = SafeEraseEngine.WipeDisk(dwDriveId, sem, analyzeOnly, callback, cancellationToken);

                Internals.Log?.Info("Disk erasure completed", new Dictionary<string, object>
                {
                    ["diskId"] = dwDriveId,
                    ["method"] = sem.ToString(),
                    ["success"] = result
                });

                // "Format afterwards": a format failure is logged; the erasure itself stands.
                string? formatError = null;
                try
                {
                    // Formatting runs only after a successful real wipe and only on Windows; for
                    // example, result true with analyzeOnly true skips it.
                    if (result && formatAfterErase && !analyzeOnly && OperatingSystem.IsWindows())
                        formatError = DiskFormat.Run(dwDriveId);
                }
                catch (Exception ex)
                {
                    // An exception from formatting is turned into the same error string a failed
                    // DiskFormat.Run returns, so both cases are reported the same way below.
                    formatError = ex.Message;
                }
                if (formatError != null)
                {
                    Internals.Log?.Error($"Formatting disk {dwDriveId} after its erasure failed: {formatError}");
                    ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, formatError);
                }

                // A failed format does not change the result; a disk that was wiped but not
                // formatted still reports true.
                return result;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, "Disk erasure failed", new Dictionary<string, object>
                {
                    ["diskId"] = dwDriveId,
                    ["method"] = sem.ToString()
                });
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, $"EraseDisk error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Measures how long a zero-fill wipe of tempfile takes and scales it to milliseconds per
        /// GiB; returns -1 when the file is missing, empty or the wipe throws.
        /// </summary>
        public long GetMillisecondsForGigabyteDeletion(string tempfile)
        {
            try
            {
                var startTime = DateTime.Now;
                if (System.IO.File.Exists(tempfile))
                {
                    // The length is read before the wipe, which deletes the file.
                    var fileSize = new System.IO.FileInfo(tempfile).Length;
                    _engine.WipeFile(tempfile, EraseMethod.Zeros);
                    var elapsed = (DateTime.Now - startTime).TotalMilliseconds;
                    // A zero-length file would divide by zero, so it falls through to -1.
                    if (fileSize > 0)
                    {
                        var msPerByte = elapsed / fileSize;
                        // Example: a 536870912-byte file wiped in 2000 ms gives 2000 / 536870912
                        // ms per byte; times 1073741824 that is 4000.
                        return (long)(msPerByte * 1024 * 1024 * 1024);
                    }
                }
                return -1;
            }
            catch
            {
                return -1;
            }
        }

        public bool WriteToLog(string logEntry)
        {
            ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, logEntry);
            return true;
        }

        /// <summary>
        /// Chooses a WebCache deletion by substring of toDelete, case-insensitive; returns the
        /// helper's result, or 1 for an unknown request or an exception.
        /// </summary>
        public int DelFromWebcacheV01(string path, string toDelete)
        {
            try
            {
                Internals.Log?.Info($"DelFromWebcacheV01: path={path}, toDelete={toDelete}");
                int result;

                // The checks run in order, so a value containing both "Cookie" and "History"
                // deletes cookies only.
                if (toDelete.Contains("Cookie", StringComparison.OrdinalIgnoreCase))
                {
                    result = IEHelper.DelCookiesFromWebCacheV01(path, LogMessage);
                }
                else if (toDelete.Contains("History", StringComparison.OrdinalIgnoreCase))
                {
                    result = IEHelper.DelHistoryFromWebCacheV01(path, LogMessage);
                }
                else if (toDelete.Contains("Cache", StringComparison.OrdinalIgnoreCase))
                {
                    result = IEHelper.DelCacheFromWebCacheV01(path, LogMessage);
                }
                else
                {
                    var error = $"Unknown WebCache delete request: {toDelete}";
                    Internals.Log?.Error(error);
                    ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, error);
                    return 1;
                }

                Internals.Log?.Info($"DelFromWebcacheV01 completed: result={result}");
                return result;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, $"DelFromWebcacheV01 failed: path={path}, toDelete={toDelete}");
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, $"DelFromWebcacheV01 error: {ex.Message}");
                return 1;
            }
        }

        /// <summary>
        /// Passed to the IEHelper calls to forward their messages to the service log; it always
        /// reports true back to them.
        /// </summary>
        private bool LogMessage(string message)
        {
            ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, message);
            return true;
        }

        /// <summary>
        /// Returns the names of the processes that FileUtil reports as locking path, or an empty
        /// list on failure.
        /// </summary>
        public List<string> WhoIsLocking(string path)
        {
            try
            {
                Internals.Log?.Debug($"WhoIsLocking: checking {path}");
                var result = FileUtil.WhoIsLocking(path).Select(p => p.ProcessName).ToList();
                Internals.Log?.Debug($"WhoIsLocking: found {result.Count} locking processes");
                return result.ToList();
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, $"WhoIsLocking failed: path={path}");
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, $"WhoIsLocking error: {ex.Message}");
                return new List<string>();
            }
        }

        public int GetMaxActionsPossible()
        {
            // The number of parallel actions allowed equals the processor count.
            return Environment.ProcessorCount;
        }

        public bool IsAdministratorNoCache(string username)
        {
            return Helper.IsStartedAsAdministrator;
        }

        /// <summary>
        /// Prefers "X:" built from the drive-letter code point, then the device name, then an empty
        /// string, which EraseFreespace treats as "no volume".
        /// </summary>
        private static string GetVolumePath(Eal.RegionProperty regionProp)
        {
            if (regionProp.DriveLetter != 0)
            {
                // Example: a DriveLetter of 67 yields "C" plus ":", which is "C:".
                return char.ConvertFromUtf32(regionProp.DriveLetter) + ":";
            }

            if (!string.IsNullOrEmpty(regionProp.DeviceName))
            {
                return regionProp.DeviceName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the partitions UnEraseEngine finds, or an empty list when the query throws.
        /// </summary>
        public System.Collections.Generic.List<PartitionData> QueryUnErasePartitions()
        {
            Internals.Log?.Info("QueryUnErasePartitions");
            try
            {
                Internals.Log?.Info("Querying UnErase partitions (local mode)");
                var partitions = UnEraseEngine.QueryPartitions();
                Internals.Log?.Info($"QueryUnErasePartitions completed: found {partitions.Count} partition(s)");
                return partitions;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, "QueryUnErasePartitions failed");
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, $"QueryUnErasePartitions error: {ex.Message}");
                return new System.Collections.Generic.List<PartitionData>();
            }
        }

        /// <summary>
        /// Scans one partition for deleted entries and returns success, deleted file and folder
        /// counts, and the deleted-file details. The details are null when nothing was found or
        /// when reading them failed.
        /// </summary>
        public (bool success, ulong deletedFileCount, ulong deletedFolderCount, System.Collections.Generic.List<UnEraseFileInfo> files) ScanPartitionForDeletedFiles(
            PartitionData partitionData,
            bool deletedRecordsOnly,
            Eal.UnEraseScanCallback callback)
        {
            Internals.Log?.Info("ScanPartitionForDeletedFiles");
            // Declared outside the try block so the finally block can dispose it on every return
            // path; it stays null on the early returns before opening.
            IPartition openedPartition = null;

            try
            {
                var partitionName = GetPartitionDisplayName(partitionData);
                Internals.Log?.Info($"ScanPartitionForDeletedFiles: partition={partitionName}, deletedOnly={deletedRecordsOnly}");

                // A locked encrypted partition is refused before any attempt to open it.
                if (partitionData.IsBitLockerEncrypted && !partitionData.IsBitLockerUnlocked)
                {
                    Internals.Log?.Warning("Partition " + partitionName + " is BitLocker encrypted and locked");
                    return (false, 0, 0, null);
                }

                openedPartition = UnEraseEngine.OpenPartition(partitionData);
                if (openedPartition == null)
                {
                    Internals.Log?.Warning("Failed to open partition " + partitionName);
                    return (false, 0, 0, null);
                }

                // Scan progress is wrapped into callback data with the partition name and a
                // "Scanning" phase; the callback's return value is passed back to Scan, and
                // without a callback true is returned.
                var scanResult = openedPartition.Scan((percent) =>
                {
                    if (callback != null)
                    {
                        var callbackData = new Eal.UnEraseScanCallbackData
                        {
                            Progress = percent,
                            PartitionName = partitionName,
                            Phase = "Scanning"
                        };
                        return callback(callbackData);
                    }
                    return true;
                }, deletedRecordsOnly, null);

                if (!scanResult)
                {
                    Internals.Log?.Warning("Scan failed for partition " + partitionName);
                    return (false, 0, 0, null);
                }

                var deletedFilesCount = openedPartition.DeletedFileCount;
                var deletedFoldersCount = openedPartition.DeletedFolderCount;

                Internals.Log?.Info($"ScanPartitionForDeletedFiles completed: partition={partitionName}, files={deletedFilesCount}, folders={deletedFoldersCount}");

                List<UnEraseFileInfo> deletedFilesList = null;
                ulong filteredDeletedFilesCount = deletedFilesCount;
                ulong filteredDeletedFoldersCount = deletedFoldersCount;
                // Details are read only when the scan reported deleted files; otherwise the list
                // stays null and the raw counts are returned.
                if (deletedFilesCount > 0)
                {
                    try
                    {
                        var fileList = openedPartition.GetFileList(false);
                        // Only deleted non-directory entries are kept, so folder details are never
                        // returned even though a folder count is.
                        var allFiles = fileList
                            .Where(f => f.IsDeleted && !f.IsDirectory)
                            .Select(f => new UnEraseFileInfo
                            {
                                FullPath = f.GetFullPath(true),
                                Size = f.Size,
                                WriteTime = f.WriteTime,
                                IsDirectory = f.IsDirectory,
                                IsDeleted = f.IsDeleted
                            })
                            .ToList();
                        deletedFilesList = allFiles
                            .Where(f => !UnEraseFileInfo.IsQualerioInternalFile(f.FullPath))
                            .ToList();
                        // Example: 10 deleted files read and 8 left after filtering internal paths
                        // excludes 2, so a reported count of 12 becomes 10. If the reported count
                        // were below the excluded count, the result is clamped to 0 instead of
                        // wrapping the unsigned value.
                        ulong excludedInternalCount = (ulong)(allFiles.Count - deletedFilesList.Count);
                        filteredDeletedFilesCount = deletedFilesCount >= excludedInternalCount
                            ? deletedFilesCount - excludedInternalCount
                            : 0;

                        Internals.Log?.Info($"Retrieved {deletedFilesList.Count} file details (excluded {excludedInternalCount} qualerio-internal files)");
                    }
                    catch (Exception ex)
                    {
                        // If the details cannot be read, the scan still succeeds with the
                        // unfiltered counts and a null list.
                        Internals.Log?.Error(ex, "Failed to retrieve detailed file list");
                    }
                }

                return (true, filteredDeletedFilesCount, filteredDeletedFoldersCount, deletedFilesList);
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, "ScanPartitionForDeletedFiles failed");
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, $"ScanPartitionForDeletedFiles error: {ex.Message}");
                return (false, 0, 0, null);
            }
            finally
            {
                // The partition opened above is released on every path out of the method.
                openedPartition?.Dispose();
            }
        }

        /// <summary>
        /// Whether the disk under the number is still the one the target was chosen on (see
        /// <see cref="EraseTargetIdentity"/>); without an identity any disk is.
        /// </summary>
        private bool IsSameDisk(uint diskId, EraseTargetIdentity identity)
        {
            if (identity == null)
            {
                return true;
            }

            // Reads the drive currently under the number; the three identity fields must all match
            // for the disk to count as the same one.
            var drive = GetDriveProperty(diskId);
            bool same = Matches(identity.DiskSerialNumber, drive.SerialNumber)
                        && Matches(identity.DiskUniqueId, drive.UniqueId)
                        && Matches(identity.DiskLayoutId, drive.LayoutId);
            if (!same)
            {
                string err = $"Disk {diskId} is no longer the disk that was chosen";
                Internals.Log?.Error(err);
                ServiceInterface.CallServiceCallback(ServiceInterface.ServiceAction.Logging, 0, err);
            }
            return same;

            // An empty expected value matches anything; otherwise the values are compared trimmed
            // and case-insensitively, so " ab12 " matches "AB12", while a null actual fails
            // against any non-empty expected value.
            static bool Matches(string expected, string actual)
                => string.IsNullOrEmpty(expected) || string.Equals(expected.Trim(), actual?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lists shadow copies for the region's volume; returns null when the region is missing or
        /// the disk no longer matches the identity, and the mismatch is also logged by IsSameDisk.
        /// </summary>
        public ShadowCopySummary GetShadowCopies(uint diskId, uint regionNumber, EraseTargetIdentity identity)
        {
            var regionProp = GetRegionProperty(diskId, regionNumber);
            if (regionProp == null || !IsSameDisk(diskId, identity))
            {
                return null;
            }

            return ShadowCopySummary.Of(VolumeShadowCopies.Instance.List(GetVolumePath(regionProp)));
        }

        public string SetAgentLogFolder(string folder)
        {
            // Without the agent there is no agent log; this process logs where it was set up to.
            return null;
        }

        // Erasure records: kept in this process's record store.
        public Guid? BeginErasureRecord(ErasureRecordStart start) => ErasureRecordStore.Default.Begin(start);
        public void SetErasureRecordTask(string task) => ErasureRecordStore.Default.SetTask(task);
        public ErasureRecordResult CompleteErasureRecord(Guid recordId, ErasureRecordEnd end) => ErasureRecordStore.Default.Complete(recordId, end);
        public RecordSigningStatus GetErasureRecordSigning() => ErasureRecordStore.Default.GetSigning();
        public ErasureRecordChainReport GetErasureRecordChain() => ErasureRecordStore.Default.GetChain();
        public string DeleteErasureRecord(Guid recordId) => ErasureRecordStore.Default.Delete(recordId);
        public string SetErasureRecordTimestamping(bool enabled, string url) => ErasureRecordStore.Default.SetTimestamping(enabled, url);
        public int StampPendingErasureRecords() => ErasureRecordStore.Default.StampPending();
        /// <summary>
        /// The out parameter receives whatever string the record store returns for the certificate
        /// change.
        /// </summary>
        public void SetErasureRecordSigningCertificate(string thumbprint, out string message) => message = ErasureRecordStore.Default.SetSigningCertificate(thumbprint);

        public ResetForSaleCheck CheckResetForSale(ResetForSaleRequest request) => ResetForSaleMachine.Check(request);

        /// <summary>
        /// Checks again and keeps the request as the one prepared reset, under a new id, when the
        /// preconditions are met; a later prepare replaces it.
        /// </summary>
        public ResetForSaleCheck PrepareResetForSale(ResetForSaleRequest request)
        {
            // The preconditions are checked again here rather than trusting an earlier
            // CheckResetForSale result.
            var check = ResetForSaleMachine.Check(request);
            lock (_resetLock)
            {
                // An earlier prepared reset is dropped first, so a prepare that fails its checks
                // also withdraws the previous preparation.
                _resetJob = null;
                if (check.CanPrepare)
                {
                    // A fresh id is issued on each successful prepare, so an id from an earlier
                    // prepare no longer starts anything.
                    check.JobId = Guid.NewGuid().ToString();
                    _resetJob = (check.JobId, request, check);
                }
            }
            // The log line picks its text by whether a job id was assigned; when none was, it
            // lists the unmet preconditions.
            Internals.Log?.Info("Reset for sale " + (check.JobId != null ? "prepared: " + check.JobId : "not prepared: " + string.Join(", ", check.Unmet)));
            return check;
        }

        public bool CancelResetForSale()
        {
            lock (_resetLock)
            {
                // Returns whether a reset was prepared before the call; a second cancel returns
                // false.
                bool prepared = _resetJob != null;
                _resetJob = null;
                return prepared;
            }
        }

        /// <summary>Starts the prepared reset; it stays prepared (and can be taken back) when Windows refuses it.</summary>
        public string StartResetForSale(string jobId)
        {
            lock (_resetLock)
            {
                // Only the id from the latest successful prepare is accepted; any other id returns
                // a message and leaves the prepared reset as it is.
                if (_resetJob == null || _resetJob.Value.JobId != jobId)
                {
                    return $"No reset was prepared under {jobId}";
                }
                // Start runs while the lock is held, so a concurrent cancel or prepare waits until
                // it returns. A null result means started and clears the job; a failure message
                // keeps the job prepared.
                string failure = ResetForSaleMachine.Start(_resetJob.Value.Request, _resetJob.Value.Check);
                if (failure == null)
                {
                    _resetJob = null;
                }
                return failure;
            }
        }

        /// <summary>
        /// Display name for logs and progress data: "X:" when there is a drive letter, else the
        /// volume name, else a fixed placeholder.
        /// </summary>
        private string GetPartitionDisplayName(PartitionData partitionData)
        {
            if (partitionData.DriveLetter.HasValue)
            {
                return $"{partitionData.DriveLetter.Value}:";
            }

            if (!string.IsNullOrEmpty(partitionData.VolumeName))
            {
                return partitionData.VolumeName;
            }

            return "Unnamed Partition";
        }

        public void Dispose()
        {
            // Repeated calls return here; the only work is emptying the trash cache.
            if (_disposed) return;

            Internals.Log?.Info("LocalOperationExecutor disposing");
            _trashFileList.Clear();

            _disposed = true;
        }
    }
}
