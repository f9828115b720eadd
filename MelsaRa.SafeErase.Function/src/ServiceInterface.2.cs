/*
 * Static facade that sends erase, move, trash, enumeration and drive-query requests to one shared
 * IOperationExecutor. The executor is set by Initialize or InitializeDefault, or created lazily by
 * GetExecutor on first use. Shutdown disposes it and clears the slot, so the next call builds a
 * default one again. Callers assign the static callback fields before starting an operation, and
 * each operation passes the matching field to the executor at call time. Erase and move methods
 * log and rethrow exceptions, while query methods log them and return a fallback value instead.
 */
using MelsaRa.SafeErase.Function.Agent;
using MelsaRa.SafeErase.Function.Agent.Executors;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.Platform.Eal.DataTypes;
using MelsaRa.SafeErase.Function.Platform.FileSystem;
using MelsaRa.SafeErase.Function.Platform.NativeMethods;
using MelsaRa.SafeErase.Function.Platform.NativeTypes;
using MelsaRa.Shared.Lib.Base.DiskFunctions;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Process;

using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Threading;

using static MelsaRa.SafeErase.Function.Platform.NativeMethods.ESafeErasePromptAnswer;

namespace MelsaRa.SafeErase.Function
{
    public class ServiceInterface
    {
        /// <summary>
        /// Tag passed as the first argument of _interfaceCallback through CallServiceCallback; the
        /// host decides what each value means.
        /// </summary>
        public enum ServiceAction
        {
            ServiceError,
            Logging,
            PrepareRecoveryWim,
            MountRecoveryWim,
            CopySafeEraseToRecoveryWim,
            UnmountRecoveryWim,
            RecoveryReady
        }

        public delegate int _EraseDiskCallback(Platform.Eal.DiskEraseCallbackData args);

        public delegate ESafeErasePromptAnswer _UserPrompt(PROMPT_CALLBACK args);
        public delegate bool _LogFunc(string s);

        /// <summary>
        /// Process-wide callback slots, read when each operation starts, so reassigning one affects
        /// only later calls. _listCallback is used by ProcessTrash and RunList, _listMoveCallback
        /// by MoveFiles, _freespaceWipingCallback by EraseFreespace, and _eraseDiskCallback by
        /// EraseDisk and EraseRegion. A slot left null is passed through as null.
        /// </summary>
        public static Eal.ListCallback _listCallback;
        public static Eal.MoveCallback _listMoveCallback;
        public static Eal.FreeSpaceCallback _freespaceWipingCallback;
        public static Eal.DiskCallback _eraseDiskCallback;
        public static _UserPrompt _userPrompt;
        /// <summary>
        /// Invoked only from CallServiceCallback with the action, a code and a message; its int
        /// return value is ignored there.
        /// </summary>
        public static Func<ServiceAction, int, string, int> _interfaceCallback;
        public static Action<InvalidParameterHandlerData> _exceptionCallback;
        
        /// <summary>
        /// Static executor instance - can be set via Initialize() before making calls.
        /// A default executor is created on first use if not set.
        /// </summary>
        private static readonly object _executorLock = new();
        /// <summary>
        /// Written only while _executorLock is held, but GetExecutor reads it outside the lock on
        /// its fast path once it is set.
        /// </summary>
        private static IOperationExecutor? _executor = null;
        
        /// <summary>
        /// Initialize the executor strategy.
        /// </summary>
        /// <param name="executor">Executor instance to use</param>
        public static void Initialize(IOperationExecutor executor)
        {
            // The lock makes dispose-then-replace a single step with respect to Shutdown and other
            // Initialize calls, so two threads cannot both dispose the same old executor.
            lock (_executorLock)
            {
                // The previous executor is disposed before the new one is stored, so callers must
                // not keep using an executor obtained earlier from GetExecutor.
                _executor?.Dispose();
                _executor = executor ?? throw new ArgumentNullException(nameof(executor));
                // Logs the concrete executor type, which shows in the log which strategy was
                // chosen.
                WriteToLog($"ServiceInterface initialized with {executor.GetType().Name}");
            }
        }

        /// <summary>
        /// Initialize with the default executor for the given mode.
        /// </summary>
        public static void InitializeDefault(OperationMode mode = OperationMode.AgentPreferred)
        {
            // When called from GetExecutor this runs with the default AgentPreferred mode; the
            // mode and the fixed second argument go straight to the factory.
            IOperationExecutor defaultExecutor = ExecutionStrategyFactory.Create(mode, 5000);
            Initialize(defaultExecutor);
        }

        /// <summary>
        /// Get the current executor, initializing default if needed.
        /// Thread-safe lazy initialization of default executor.
        /// </summary>
        public static IOperationExecutor GetExecutor()
        {
            // Double-checked initialization: this first test skips the lock on every call after
            // setup.
            if (_executor == null)
            {
                lock (_executorLock)
                {
                    // Checked again inside the lock because another thread may have set the
                    // executor between the outer test and taking the lock.
                    if (_executor == null)
                    {
                        WriteToLog("ServiceInterface not initialized, using default executor");
                        // Initialize takes _executorLock again on this thread; C# lock (Monitor)
                        // is reentrant, so this nested acquire does not deadlock.
                        InitializeDefault();   // default mode
                    }
                }
            }
            return _executor;
        }

        /// <summary>
        /// Shutdown and clean up executor resources.
        /// </summary>
        public static void Shutdown()
        {
            lock (_executorLock)
            {
                _executor?.Dispose();
                // Clearing the field means the next GetExecutor call creates a fresh default
                // executor rather than failing.
                _executor = null;
                WriteToLog("ServiceInterface shutdown");
            }
        }

        public static void WriteToLog(string message)
        {
            // With no logger configured the null-conditional call drops the message silently.
            Internals.Log?.Info(message);
        }

        public static void WriteError(string message, Exception exception)
        {
            Internals.Log?.Error(exception, message);
        }

        public static void CallServiceCallback(ServiceAction action, int code, string message)
        {
            // The call is logged before the callback runs, so it appears in the log even when no
            // callback is set.
            Internals.Log?.Info($"ServiceCallback: {action} - Code: {code} - {message}");
            _interfaceCallback?.Invoke(action, code, message);
        }

        #region Trash Management

        /// <summary>
        /// Process and erase items from recycle bin / trash folders.
        /// </summary>
        /// <param name="sid">Security identifier (empty for current user)</param>
        /// <param name="method">Erase method as per EraseMethod enum</param>
        /// <param name="analyzeOnly">If true, perform analysis without erasing</param>
        public static void ProcessTrash(string sid, int method, bool analyzeOnly)
        {
            // The executor is obtained outside the try, so an exception while creating the default
            // executor reaches the caller without the "ProcessTrash failed" log entry. The same
            // holds for RunList, MoveFiles, EraseDisk, EraseRegion and EraseFreespace.
            IOperationExecutor executor = GetExecutor();

            // The integer is cast straight to EraseMethod; a value with no named member still
            // passes through.
            EraseMethod eraseMethod = (EraseMethod)method;

            try
            {
                // An empty sid is turned into null, so the executor gets null for both "" and
                // null.
                bool success = executor.ProcessTrash(
                    string.IsNullOrEmpty(sid) ? null : sid,
                    eraseMethod,
                    analyzeOnly,
                    _listCallback);

                // A false result is only logged; the caller gets no return value or exception for
                // it.
                if (!success)
                {
                    WriteToLog("ProcessTrash returned false");
                }
            }
            catch (Exception ex)
            {
                WriteError("ProcessTrash failed", ex);
                // Bare throw rethrows with the original stack trace after logging.
                throw;
            }
        }

        #endregion Trash Management

        #region File Operations (Erase/Move/Delete)

        /// <summary>
        /// Erase or process a single file or folder.
        /// </summary>
        /// <param name="path">File or folder path</param>
        /// <param name="method">Erase method</param>
        /// <param name="analyzeOnly">If true, perform analysis without erasing</param>
        public static void RunList(string path, EraseMethod method, bool analyzeOnly)
        {
            if (string.IsNullOrEmpty(path)) return;
            // Split keeps empty entries, so "a||b" becomes ["a", "", "b"] and a trailing '|' adds
            // an empty path. The piped MoveFiles overload removes these.
            RunList(path.Split('|'), method, analyzeOnly);
        }

        /// <summary>
        /// Erase or process a list of files/folders.
        /// </summary>
        /// <param name="paths">Array of file/folder paths</param>
        /// <param name="method">Erase method</param>
        /// <param name="analyzeOnly">If true, perform analysis without erasing</param>
        public static void RunList(string[] paths, EraseMethod method, bool analyzeOnly)
        {
            // Returns before GetExecutor, so an empty request never triggers default executor
            // creation.
            if (paths == null || paths.Length == 0) return;

            IOperationExecutor executor = GetExecutor();

            try
            {
                bool success = executor.RunList(paths, method, analyzeOnly, _listCallback);
                if (!success)
                {
                    WriteToLog("RunList returned false");
                }
            }
            catch (Exception ex)
            {
                WriteError("RunList failed", ex);
                throw;
            }
        }

        /// <summary>
        /// Delete file from WebCacheV01.dat or similar indexed file system.
        /// </summary>
        public static int DelFromWebcacheV01(string filePath, string dataType)
        {
            // -1 is returned both for missing arguments and for any exception; otherwise the
            // executor's result is returned unchanged.
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(dataType)) return -1;
            try
            {
                IOperationExecutor executor = GetExecutor();
                return executor.DelFromWebcacheV01(filePath, dataType);
            }
            catch (Exception ex)
            {
                WriteError("DelFromWebcacheV01 failed", ex);
                return -1;
            }
        }

        /// <summary>
        /// Check which processes are locking a file.
        /// </summary>
        public static string[] WhoIsLocking(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return Array.Empty<string>();
            try
            {
                IOperationExecutor executor = GetExecutor();
                List<string> results = executor.WhoIsLocking(filePath);
                // The executor's list is copied to an array for the caller; an empty array means
                // either no lockers or a failure logged below.
                return results.ToArray();
            }
            catch (Exception ex)
            {
                WriteError("WhoIsLocking failed", ex);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Move files to a target directory with optional erasure.
        /// </summary>
        public static void MoveFiles(string[] paths, string target, int method)
        {
            // A missing source list or target makes this a silent no-op, with nothing logged.
            if (paths == null || paths.Length == 0 || string.IsNullOrEmpty(target)) return;

            IOperationExecutor executor = GetExecutor();
            EraseMethod eraseMethod = (EraseMethod)method;

            try
            {
                bool success = executor.MoveFiles(paths, target, eraseMethod, _listMoveCallback);
                if (!success)
                {
                    WriteToLog("MoveFiles returned false");
                }
            }
            catch (Exception ex)
            {
                WriteError("MoveFiles failed", ex);
                throw;
            }
        }

        /// <summary>
        /// Move files with pipe-separated source paths.
        /// </summary>
        public static void MoveFiles(string pathsPiped, string target, int method)
        {
            if (string.IsNullOrEmpty(pathsPiped)) return;
            // RemoveEmptyEntries drops blanks: "a||b|" gives ["a", "b"]. An input of only
            // separators gives an empty array, and the array overload then returns without doing
            // anything.
            string[] paths = pathsPiped.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            MoveFiles(paths, target, method);
        }

        #endregion File Operations (Erase/Move/Delete)

        #region Disk Erasure

        /// <summary>
        /// Erase an entire disk using the specified erase method.
        /// </summary>
        public static void EraseDisk(int diskId, int method, bool analyzeOnly, CancellationToken cancellationToken = default)
        {
            IOperationExecutor executor = GetExecutor();
            EraseMethod eraseMethod = (EraseMethod)method;

            try
            {
                // diskId is cast to uint; in the default unchecked context -1 becomes 4294967295.
                // The cancellation token is passed on unchanged, with default meaning no
                // cancellation.
                bool success = executor.EraseDisk((uint)diskId, eraseMethod, analyzeOnly, _eraseDiskCallback, cancellationToken);
                if (!success)
                {
                    WriteToLog("EraseDisk returned false");
                }
            }
            catch (Exception ex)
            {
                WriteError("EraseDisk failed", ex);
                throw;
            }
        }

        /// <summary>
        /// Erase a specific region of a disk.
        /// </summary>
        public static void EraseRegion(int diskId, int regionNumber, int method, bool analyzeOnly, CancellationToken cancellationToken = default)
        {
            IOperationExecutor executor = GetExecutor();
            EraseMethod eraseMethod = (EraseMethod)method;

            try
            {
                // Both diskId and regionNumber are converted the same way, so negative values wrap
                // to large unsigned numbers.
                bool success = executor.EraseRegion((uint)diskId, (uint)regionNumber, eraseMethod, analyzeOnly, _eraseDiskCallback, cancellationToken);
                if (!success)
                {
                    WriteToLog("EraseRegion returned false");
                }
            }
            catch (Exception ex)
            {
                WriteError("EraseRegion failed", ex);
                throw;
            }
        }

        /// <summary>
        /// Erase free space on a drive.
        /// </summary>
        public static void EraseFreespace(int driveNumber, int regionNumber, int method, bool analyzeOnly,
            bool clusterTips, bool fsRecords, bool freeSpace)
        {
            IOperationExecutor executor = GetExecutor();
            EraseMethod eraseMethod = (EraseMethod)method;

            try
            {
                // The argument order here differs from EraseDisk: the erase method comes after the
                // three area flags. No cancellation token is passed for free-space wiping.
                bool success = executor.EraseFreespace(
                    (uint)driveNumber,
                    (uint)regionNumber,
                    analyzeOnly,
                    clusterTips,
                    fsRecords,
                    freeSpace,
                    eraseMethod,
                    _freespaceWipingCallback);

                if (!success)
                {
                    WriteToLog("EraseFreespace returned false");
                }
            }
            catch (Exception ex)
            {
                WriteError("EraseFreespace failed", ex);
                throw;
            }
        }

        #endregion Disk Erasure

        #region File Enumeration

        /// <summary>
        /// List all files in recycle bin / trash folders.
        /// </summary>
        /// <param name="userSid">User SID to filter by (empty for all users)</param>
        /// <param name="getRecycleBinFolderPerDrive">Include per-drive recycle bin folders</param>
        /// <returns>Array of file paths found in trash</returns>
        public static string[]? ListTrashFiles(string userSid, bool getRecycleBinFolderPerDrive)
        {
            try
            {
                IOperationExecutor executor = GetExecutor();
                // The executor fills outFileList through an out parameter and returns an int
                // status checked next.
                int result = executor.EnumerateTrashFiles(userSid, getRecycleBinFolderPerDrive, out string[] outFileList);
                
                // A status of 0 is mapped to an empty array whatever outFileList holds.
                if (result == 0)
                {
                    return Array.Empty<string>();
                }

                // For any non-zero status the array is returned exactly as the executor set it.
                return outFileList;
            }
            catch (Exception ex)
            {
                WriteError("ListTrashFiles failed", ex);
                return Array.Empty<string>();
            }
        }

        #endregion File Enumeration

                #region Device & Drive Information

        /// <summary>
        /// Get total number of available drives/disks.
        /// </summary>
        public static uint GetDriveCount()
        {
            try
            {
                IOperationExecutor executor = GetExecutor();
                return executor.GetDriveCount();
            }
            catch (Exception ex)
            {
                WriteError("GetDriveCount failed", ex);
                // 0 is returned on failure, so callers cannot tell an error from a system with no
                // drives except through the log.
                return 0;
            }
        }

        /// <summary>
        /// Get detailed properties of a specific drive/disk.
        /// </summary>
        public static DriveProperty GetDriveProperty(uint driveNumber)
        {
            try
            {
                IOperationExecutor executor = GetExecutor();
                return executor.GetDriveProperty(driveNumber);
            }
            catch (Exception ex)
            {
                WriteError("GetDriveProperty failed", ex);
                // On failure a default-constructed DriveProperty is returned rather than null, so
                // callers must check its contents.
                return new DriveProperty();
            }
        }

        /// <summary>
        /// Get properties of all drives/disks.
        /// </summary>
        public static DriveProperty[] GetAllDriveProperties()
        {
            try
            {
                IOperationExecutor executor = GetExecutor();
                return executor.GetAllDriveProperties();
            }
            catch (Exception ex)
            {
                WriteError("GetAllDriveProperties failed", ex);
                // An empty array is returned on failure, the same result as a system with no
                // drives.
                return Array.Empty<DriveProperty>();
            }
        }

        /// <summary>
        /// Get maximum number of concurrent actions possible.
        /// </summary>
        public static uint GetMaxActionsPossible()
        {
            try
            {
                IOperationExecutor executor = GetExecutor();
                // The executor's result is cast to uint, and 0 is returned on failure.
                return (uint)executor.GetMaxActionsPossible();
            }
            catch (Exception ex)
            {
                WriteError("GetMaxActionsPossible failed", ex);
                return 0;
            }
        }

        #endregion Device & Drive Information

        #region Connection & Maintenance

        /// <summary>
        /// Test connectivity to the erase service.
        /// </summary>
        public static bool Ping()
        {
            try
            {
                IOperationExecutor executor = GetExecutor();
                // Because GetExecutor runs first, a ping can create the default executor as a side
                // effect; false covers both a negative reply and an exception.
                return executor.Ping();
            }
            catch (Exception ex)
            {
                WriteError("Ping failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Refresh/reinitialize drive information.
        /// </summary>
        public static void RefreshDrives()
        {
            try
            {
                IOperationExecutor executor = GetExecutor();
                // Exceptions are logged and swallowed, so the caller cannot tell whether the
                // refresh happened.
                executor.RefreshDrives();
            }
            catch (Exception ex)
            {
                WriteError("RefreshDrives failed", ex);
            }
        }

        #endregion Connection & Maintenance
    }
}
