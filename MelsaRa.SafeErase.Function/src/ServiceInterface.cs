/*
 * Holds the static entry point that front ends call to run erasures, query drives, manage erasure
 * records and drive Reset for Sale. Each public operation gets the shared executor from
 * GetExecutor and forwards its arguments to it, along with whichever static callback field fits
 * that operation. The executor is created lazily: by Initialize, by a factory set with Configure,
 * or by the default AgentPreferred strategy. It then stays cached until Initialize replaces it or
 * Shutdown disposes it. Erase, move and list operations log a failure and rethrow it, while query
 * and record calls log it and return a fallback value instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Platform;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using static MelsaRa.SafeErase.Function.Platform.NativeMethods;
using static MelsaRa.SafeErase.Function.Platform.NativeTypes;
using MelsaRa.SafeErase.Function.Agent;
using MelsaRa.SafeErase.Function.Agent.Executors;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.ResetForSale;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

namespace MelsaRa.SafeErase.Function
{
    /// <summary>
    /// The central facade to the erasure functions.
    /// </summary>
    public class ServiceInterface
    {
        #region callback methods and handle

        /// <summary>
        /// Passed as-is to the executor by ProcessTrash and RunList. All of these callback fields
        /// are read when each operation starts, so a change applies from the next call onward.
        /// </summary>
        public static ListCallback _listCallback;
        /// <summary>
        /// Passed to the executor by MoveFiles.
        /// </summary>
        public static MoveCallback _listMoveCallback;
        /// <summary>
        /// Passed to the executor by EraseFreespace.
        /// </summary>
        public static FreeSpaceCallback _freespaceWipingCallback;
        /// <summary>
        /// Shared by EraseDisk and EraseRegion.
        /// </summary>
        public static DiskCallback _eraseDiskCallback;
        public static _UserPrompt _userPrompt;
        /// <summary>
        /// Invoked by CallServiceCallback with the action, code and message. The int it returns is
        /// discarded.
        /// </summary>
        public static Func<ServiceAction, int, string, int> _interfaceCallback;
        public static Action<InvalidParameterHandlerData> _exceptionCallback;
        #endregion callback methods

        #region public types

        public delegate bool _LogFunc(string s);
        public delegate int _EraseDiskCallback(DiskEraseCallbackData args);
        public delegate ESafeErasePromptAnswer _UserPrompt(PROMPT_CALLBACK args); // a delegate to a prompt function. this can be different depending on the used tool (cmd, mmc...)

        /// <summary>
        /// These actions reach the interface callback through CallServiceCallback. Values 2 to 5
        /// follow the recovery WIM staging steps in order.
        /// </summary>
        public enum ServiceAction
        {
            ServiceError = 0,
            Logging = 1,
            // Create the boot wim image
            PrepareRecoveryWim = 2,
            MountRecoveryWim = 3,
            CopySafeEraseToRecoveryWim = 4,
            UnmountRecoveryWim = 5,
            // the Recovery Manager completed the wim work and stopped the service.
            RecoveryReady = 6,
            // The engine (agent or local executor) cannot be reached; the program closes.
            CannotAccessEngine = 7
        }
        #endregion public types

        #region Executor Management

        /// <summary>
        /// Guards writes to _executor, _createExecutor and _creationError. GetExecutor takes
        /// _creationLock first and this lock second, while Initialize, Configure and Shutdown take
        /// only this lock. So no two methods acquire the locks in opposite order.
        /// </summary>
        private static readonly object _executorLock = new object();

        /// <summary>Serialises first-time (lazy) executor creation, so two callers racing the lazy
        /// path can't install two different executors (then <see cref="Shutdown"/> would dispose
        /// only the survivor and leak the other one).</summary>
        private static readonly object _creationLock = new object();

        /// <remarks>Written under <see cref="_executorLock"/>, but also read with a plain (volatile)
        /// first-chance check in <see cref="GetExecutor"/> before that lock is taken at all — every
        /// public facade method funnels through <see cref="GetExecutor"/>, so a cached executor must
        /// not cost a lock acquisition on each one.</remarks>
        private static volatile IOperationExecutor _executor;
        /// <summary>
        /// Set by Configure. Null means GetExecutor falls back to the default AgentPreferred
        /// strategy.
        /// </summary>
        private static Func<IOperationExecutor> _createExecutor;
        /// <summary>
        /// Set only when a factory installed through Configure throws. Configure and Shutdown clear
        /// it.
        /// </summary>
        private static Exception _creationError;

        ///<summary>Explicitly install an executor (tests, or a caller choosing the mode).</summary>
        public static void Initialize(IOperationExecutor executor)
        {
            // Any previous executor is disposed before the new one is stored. The facade then owns
            // the new one until the next Initialize or Shutdown disposes it.
            lock (_executorLock)
            {
                _executor?.Dispose();
                _executor = executor ?? throw new ArgumentNullException(nameof(executor));
                WriteToLog($"ServiceInterface initialized with {executor.GetType().Name}");
            }
        }

        ///<summary>Initialize with the default strategy: agent if installed and reachable, elevated in-process otherwise.</summary>
        public static void InitializeDefault(OperationMode mode = OperationMode.AgentPreferred)
            => Initialize(ExecutionStrategyFactory.Create(mode, 5000));

        ///<summary>
        ///The executor is created lazily, on the first operation, by the given factory.
        ///</summary>
        public static void Configure(Func<IOperationExecutor> createExecutor)
        {
            // under the executor lock: a lazy GetExecutor() racing us
            // mustn't observe the factory replaced but the creation error not yet cleared
            lock (_executorLock)
            {
                // An executor that is already cached is left in place. The factory only runs when
                // _executor is null, which is before the first creation or after Shutdown.
                _createExecutor = createExecutor;
                // Clearing the error lets a newly configured factory be tried even after the
                // previous one failed.
                _creationError = null;
            }
        }

        /// <summary>
        /// Returns the cached executor if there is one. Otherwise it creates one with the
        /// configured or default factory and publishes it under the locks. If an Initialize call
        /// lands during creation, the installed executor wins.
        /// </summary>
        public static IOperationExecutor GetExecutor()
        {
            // first-chance hit without acquiring _executorLock — see its remark
            var cached = _executor;
            if (cached != null) return cached;

            Func<IOperationExecutor> createExecutor;
            bool explicitlyConfigured;

            // Only one caller runs the factory at a time. The others wait here, then find the
            // result in the re-check below.
            lock (_creationLock)
            {
                // a concurrent first-time creation may have finished while we waited
                var current = _executor;
                if (current != null) return current;

                lock (_executorLock)
                {
                    // a configured factory that already failed is not tried again
                    if (_creationError != null) throw new InvalidOperationException("The operation executor could not be created: " + _creationError.Message, _creationError);

                    // The factory is copied under the lock but called outside it. A slow creation
                    // then blocks other creators, but not Initialize, Configure or Shutdown.
                    createExecutor = _createExecutor;
                }

                // Only failures of a configured factory are remembered. If the default factory
                // throws, the exception propagates unrecorded, so the next call tries again.
                explicitlyConfigured = createExecutor != null;
                if (createExecutor == null)
                {
                    WriteToLog("ServiceInterface not initialized, using default executor");
                    createExecutor = () => ExecutionStrategyFactory.Create(OperationMode.AgentPreferred, 5000);
                }

                try
                {
                    // This runs with _creationLock held and _executorLock released.
                    current = createExecutor();
                }
                catch (Exception exc) when (explicitlyConfigured)
                {
                    // recorded once, so every later call fails with the same cause
                    lock (_executorLock)
                    {
                        // Later calls throw an InvalidOperationException wrapping this exception,
                        // and the factory is not run again until Configure or Shutdown clears it.
                        _creationError = exc;
                    }

                    throw;
                }

                lock (_executorLock)
                {
                    // Initialize could run while the factory was executing, because it takes only
                    // _executorLock.
                    if (_executor != null)
                    {
                        // installed by Initialize meanwhile — keep the installed one, dispose ours
                        current.Dispose();
                        return _executor;
                    }

                    // From here on, callers take the lock-free path at the top of this method.
                    _executor = current;
                }

                WriteToLog($"ServiceInterface initialized with {current.GetType().Name}");
                return current;
            }
        }

        ///<summary>Does this operation require the agent to be elevated first?
        ///An elevated caller never does; otherwise the agent is asked. Without an operation
        ///executor the answer is false.</summary>
        public static bool ErasingNeedsElevation(bool elevated, bool canElevateAsSameUser, IReadOnlyCollection<MelsaRa.SafeErase.Function.Tasks.BaseTask> tasks)
        {
            // Returns before GetExecutor is called, so an elevated caller never triggers executor
            // creation.
            if (elevated) return false;

            try
            {
                // Any exception, whether from creating the executor or from the agent query, is
                // logged and turns into false.
                return AgentStartup.ErasingNeedsElevation(GetExecutor(), elevated, canElevateAsSameUser, tasks);
            }
            catch (Exception exc)
            {
                WriteToLog("Elevation for erasing not checked, no operation executor: " + exc.Message);
                return false;
            }
        }

        /// <summary>
        /// Elevation for erasure is asked of the agent, not guessed here. An elevated caller
        /// never needs it; without an operation executor the answer is false.
        /// </summary>
        public static bool ErasingNeedsElevation(bool elevated)
        {
            if (elevated) return false;

            try
            {
                // Same shape as the task-list overload, without the task list or the same-user
                // flag.
                return AgentStartup.ErasingNeedsElevation(GetExecutor(), elevated);
            }
            catch (Exception exc)
            {
                WriteToLog("Elevation for erasing not checked, no operation executor: " + exc.Message);
                return false;
            }
        }

        ///<summary>Release the executor (call on app exit).</summary>
        public static void Shutdown()
        {
            // under the executor lock: never race a lazy GetExecutor()'s own synchronized
            // create-store, which mustn't leave _executor live across this reset
            lock (_executorLock)
            {
                // _createExecutor is kept. The next GetExecutor therefore builds a fresh executor
                // with the same factory, and since the error was cleared, a failed factory gets
                // another try.
                _executor?.Dispose();
                _executor = null;
                _creationError = null;
                WriteToLog("ServiceInterface shutdown");
            }
        }

        #endregion Executor Management

        /// <summary>
        /// When no logger is set, the message is dropped.
        /// </summary>
        public static void WriteToLog(string message) => MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info(message);

        /// <summary>
        /// Passes the exception first and the message second to the logger. Like WriteToLog, it
        /// does nothing without a logger.
        /// </summary>
        public static void WriteError(string message, Exception exception) => MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(exception, message);

        ///<summary>
        ///Notify the registered interface callback of a service-side action (logging, recovery WIM staging,
        ///...). The action is logged first; a missing callback is skipped.
        ///</summary>
        public static void CallServiceCallback(ServiceAction action, int code, string message)
        {
            // The action is logged even when no callback is registered.
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info($"ServiceCallback: {action} - Code: {code} - {message}");
            // A null callback is skipped. An exception thrown by the callback reaches the caller.
            _interfaceCallback?.Invoke(action, code, message);
        }

        /// <summary>
        /// The int method is cast to EraseMethod without a range check. GetExecutor is called
        /// outside the try, so an executor creation failure propagates here without being logged.
        /// </summary>
        public static bool ProcessTrash(string sid, int method, bool analyzeOnly)
        {
            var executor = GetExecutor();
            var eraseMethod = (MelsaRa.SafeErase.Function.Core.EraseMethod)method;

            try
            {
                var result = executor.ProcessTrash(sid, eraseMethod, analyzeOnly, _listCallback);

                // A false result is returned to the caller. It is only logged, never thrown.
                if (!result) WriteToLog("ProcessTrash returned false");

                return result;
            }
            catch (Exception e)
            {
                WriteError("ProcessTrash failed", e);
                throw;
            }
        }

        /// <summary>
        /// Splits on '|' and keeps empty pieces. For example, "C:\a||" becomes three entries, two
        /// of them empty. Only a null or empty string returns false early.
        /// </summary>
        public static bool RunList(string path, MelsaRa.SafeErase.Function.Core.EraseMethod method, bool analyzeOnly)
        {
            if (string.IsNullOrEmpty(path)) return false;

            return RunList(path.Split('|'), method, analyzeOnly);
        }

        /// <summary>
        /// Returns false for a null or empty array without creating an executor.
        /// </summary>
        public static bool RunList(string[] paths, MelsaRa.SafeErase.Function.Core.EraseMethod method, bool analyzeOnly, bool followLinks = false)
        {
            if (paths == null || paths.Length == 0) return false;

            var executor = GetExecutor();

            try
            {
                // followLinks is passed through unchanged; it defaults to false.
                var result = executor.RunList(paths, method, analyzeOnly, _listCallback, followLinks);

                if (!result) WriteToLog("RunList returned false");

                return result;
            }
            catch (Exception e)
            {
                WriteError("RunList failed", e);
                throw;
            }
        }

        /// <summary>
        /// Returns -1 both for a missing argument and for any failure, including one while creating
        /// the executor.
        /// </summary>
        public static int DelFromWebcacheV01(string filePath, string dataType)
        {
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(dataType)) return -1;

            try
            {
                return GetExecutor().DelFromWebcacheV01(filePath, dataType);
            }
            catch (Exception e)
            {
                WriteError("DelFromWebcacheV01 failed", e);
                return -1;
            }
        }

        public static string[] WhoIsLocking(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return Array.Empty<string>();

            try
            {
                // Whatever sequence the executor returns is copied into an array. Failures yield
                // an empty array, not null.
                return GetExecutor().WhoIsLocking(filePath).ToArray();
            }
            catch (Exception e)
            {
                WriteError("WhoIsLocking failed", e);
                return Array.Empty<string>();
            }
        }

        public static bool MoveFiles(string[] paths, string target, int method)
        {
            // Returns false without creating an executor when there are no paths or no target.
            if (paths == null || paths.Length == 0 || string.IsNullOrEmpty(target)) return false;

            var executor = GetExecutor();
            var eraseMethod = (MelsaRa.SafeErase.Function.Core.EraseMethod)method;

            try
            {
                var result = executor.MoveFiles(paths, target, eraseMethod, _listMoveCallback);

                if (!result) WriteToLog("MoveFiles returned false");

                return result;
            }
            catch (Exception e)
            {
                WriteError("MoveFiles failed", e);
                throw;
            }
        }

        public static bool MoveFiles(string pathsPiped, string target, int method)
        {
            if (string.IsNullOrEmpty(pathsPiped)) return false;

            // Unlike RunList, empty pieces are removed. "a||b|" becomes ["a","b"], and "|" becomes
            // an empty array, which the array overload rejects with false.
            return MoveFiles(pathsPiped.Split('|', StringSplitOptions.RemoveEmptyEntries), target, method);
        }

        /// <summary>
        /// Operation failures are rethrown, unlike the drive queries below.
        /// </summary>
        public static bool EraseDisk(int diskId, int method, bool analyzeOnly, CancellationToken cancellationToken = default, EraseTargetIdentity identity = null, bool formatAfterErase = false)
        {
            var executor = GetExecutor();
            var eraseMethod = (MelsaRa.SafeErase.Function.Core.EraseMethod)method;

            try
            {
                // The casts to uint wrap negative ids. For example, -1 becomes 4294967295 in the
                // default unchecked context.
                var result = executor.EraseDisk((uint)diskId, eraseMethod, analyzeOnly, _eraseDiskCallback, cancellationToken, identity, formatAfterErase);

                if (!result) WriteToLog("EraseDisk returned false");

                return result;
            }
            catch (Exception e)
            {
                WriteError("EraseDisk failed", e);
                throw;
            }
        }

        public static bool EraseRegion(int diskId, int regionNumber, int method, bool analyzeOnly, CancellationToken cancellationToken = default, EraseTargetIdentity identity = null)
        {
            var executor = GetExecutor();
            var eraseMethod = (MelsaRa.SafeErase.Function.Core.EraseMethod)method;

            try
            {
                // Uses the same disk callback as EraseDisk.
                var result = executor.EraseRegion((uint)diskId, (uint)regionNumber, eraseMethod, analyzeOnly, _eraseDiskCallback, cancellationToken, identity);

                if (!result) WriteToLog("EraseRegion returned false");

                return result;
            }
            catch (Exception e)
            {
                WriteError("EraseRegion failed", e);
                throw;
            }
        }

        public static bool EraseFreespace(int driveNumber, int regionNumber, int method, bool analyzeOnly, bool clusterTips, bool fsRecords, bool freeSpace,
            EraseTargetIdentity identity = null, bool advancedWiping = false, bool deleteShadowCopies = false)
        {
            var executor = GetExecutor();
            var eraseMethod = (MelsaRa.SafeErase.Function.Core.EraseMethod)method;

            try
            {
                // The executor takes the flags before the erase method, so this argument order
                // differs from the one in the facade signature.
                var result = executor.EraseFreespace((uint)driveNumber, (uint)regionNumber, analyzeOnly, clusterTips, fsRecords, freeSpace,
                    eraseMethod, _freespaceWipingCallback, identity, advancedWiping, deleteShadowCopies);

                if (!result) WriteToLog("EraseFreespace returned false");

                return result;
            }
            catch (Exception e)
            {
                WriteError("EraseFreespace failed", e);
                throw;
            }
        }

        public static ShadowCopySummary GetShadowCopies(int driveNumber, int regionNumber, EraseTargetIdentity identity)
        {
            try
            {
                // Returns null on failure, so callers must handle a missing summary.
                return GetExecutor().GetShadowCopies((uint)driveNumber, (uint)regionNumber, identity);
            }
            catch (Exception e)
            {
                WriteError("GetShadowCopies failed", e);
                return null;
            }
        }

        ///<remarks>Best-effort: any failure is logged and returns an empty list.</remarks>
        public static string[] ListTrashFiles(string userSid, bool getRecycleBinFolderPerDrive)
        {
            try
            {
                // When the count is 0, an empty array is returned whatever the out list holds.
                // Otherwise the list is returned as it came back.
                int count = GetExecutor().EnumerateTrashFiles(userSid, getRecycleBinFolderPerDrive, out string[] list);

                return count == 0 ? Array.Empty<string>() : list;
            }
            catch (Exception e)
            {
                WriteError("ListTrashFiles failed", e);
                return Array.Empty<string>();
            }
        }

        /// <remarks>Best-effort (see <see cref="ListTrashFiles"/>): any failure returns 0.</remarks>
        public static uint GetDriveCount()
        {
            try
            {
                // A result of 0 cannot be told apart from a failure.
                return GetExecutor().GetDriveCount();
            }
            catch (Exception e)
            {
                WriteError("GetDriveCount failed", e);
                return 0;
            }
        }

        public static DriveProperty GetDriveProperty(uint driveNumber)
        {
            try
            {
                return GetExecutor().GetDriveProperty(driveNumber);
            }
            catch (Exception e)
            {
                WriteError("GetDriveProperty failed", e);
                // On failure, a newly constructed DriveProperty is returned rather than null.
                return new DriveProperty();
            }
        }

        public static DriveProperty[] GetAllDriveProperties()
        {
            try
            {
                return GetExecutor().GetAllDriveProperties();
            }
            catch (Exception e)
            {
                WriteError("GetAllDriveProperties failed", e);
                return Array.Empty<DriveProperty>();
            }
        }

        public static string SetAgentLogFolder(string folder)
        {
            try
            {
                // Returns whatever string the executor gives back, or null on failure.
                return GetExecutor().SetAgentLogFolder(folder);
            }
            catch (Exception e)
            {
                WriteError("SetAgentLogFolder failed", e);
                return null;
            }
        }

        // Reset for Sale surface.
        public static ResetForSaleCheck CheckResetForSale(ResetForSaleRequest request)
            => CallExecutor(nameof(CheckResetForSale), e => e.CheckResetForSale(request), null);

        /// <summary>
        /// Returns null on failure, the same as CheckResetForSale.
        /// </summary>
        public static ResetForSaleCheck PrepareResetForSale(ResetForSaleRequest request)
            => CallExecutor(nameof(PrepareResetForSale), e => e.PrepareResetForSale(request), null);

        /// <summary>
        /// A result of false covers both a refused cancel and a failure to reach the executor.
        /// </summary>
        public static bool CancelResetForSale() => CallExecutor(nameof(CancelResetForSale), e => e.CancelResetForSale(), false);

        /// <summary><paramref name="jobId"/>: the GUID prepare returned.</summary>
        /// <remarks>null on success; otherwise a short message — callers show it, don't reconstruct one.</remarks>
        public static string StartResetForSale(string jobId) => CallExecutor(nameof(StartResetForSale), e => e.StartResetForSale(jobId), "No agent");

        /// <remarks>Best-effort like the calls above: any failure is logged and returns <paramref name="fallback"/>.</remarks>
        private static T CallExecutor<T>(string name, Func<IOperationExecutor, T> call, T fallback)
        {
            // GetExecutor is inside the try, so executor creation errors also produce the fallback
            // value.
            try
            {
                return call(GetExecutor());
            }
            catch (Exception e)
            {
                WriteError($"{name} failed", e);
                return fallback;
            }
        }

        // Erasure records. Best-effort: any failure is logged and returns a sentinel, never an exception.

        public static Guid? BeginErasureRecord(ErasureRecordStart start)
        {
            // Null means no record was started. The caller then has no id to pass to
            // CompleteErasureRecord.
            try
            {
                return GetExecutor().BeginErasureRecord(start);
            }
            catch (Exception e)
            {
                WriteError("BeginErasureRecord failed", e);
                return null;
            }
        }

        public static void SetErasureRecordTask(string task)
        {
            try
            {
                // A failure is only logged, and the caller cannot see it.
                GetExecutor().SetErasureRecordTask(task);
            }
            catch (Exception e)
            {
                WriteError("SetErasureRecordTask failed", e);
            }
        }

        public static ErasureRecordResult CompleteErasureRecord(Guid recordId, ErasureRecordEnd end)
        {
            try
            {
                // Returns null on failure.
                return GetExecutor().CompleteErasureRecord(recordId, end);
            }
            catch (Exception e)
            {
                WriteError("CompleteErasureRecord failed", e);
                return null;
            }
        }

        public static RecordSigningStatus GetErasureRecordSigning()
        {
            try
            {
                // Null covers both a failure and a null result from the executor.
                return GetExecutor().GetErasureRecordSigning();
            }
            catch (Exception e)
            {
                WriteError("GetErasureRecordSigning failed", e);
                return null;
            }
        }

        public static ErasureRecordChainReport GetErasureRecordChain()
        {
            try
            {
                return GetExecutor().GetErasureRecordChain();
            }
            catch (Exception e)
            {
                WriteError("GetErasureRecordChain failed", e);
                return null;
            }
        }

        public static string DeleteErasureRecord(Guid recordId)
        {
            try
            {
                // On failure, the exception message takes the place of the executor's string
                // result.
                return GetExecutor().DeleteErasureRecord(recordId);
            }
            catch (Exception e)
            {
                WriteError("DeleteErasureRecord failed", e);
                return e.Message;
            }
        }

        public static string SetErasureRecordTimestamping(bool enabled, string url)
        {
            try
            {
                // On failure, the exception message is returned in place of the executor's string.
                return GetExecutor().SetErasureRecordTimestamping(enabled, url);
            }
            catch (Exception e)
            {
                WriteError("SetErasureRecordTimestamping failed", e);
                return e.Message;
            }
        }

        public static int StampPendingErasureRecords()
        {
            try
            {
                // Returns -1 on failure, which keeps it apart from any count the executor returns.
                return GetExecutor().StampPendingErasureRecords();
            }
            catch (Exception e)
            {
                WriteError("StampPendingErasureRecords failed", e);
                return -1;
            }
        }

        public static string SetErasureRecordSigningCertificate(string thumbprint)
        {
            try
            {
                // The executor's out message becomes the return value. On failure, the exception
                // message is returned instead.
                GetExecutor().SetErasureRecordSigningCertificate(thumbprint, out string message);
                return message;
            }
            catch (Exception e)
            {
                WriteError("SetErasureRecordSigningCertificate failed", e);
                return e.Message;
            }
        }

        public static bool Ping()
        {
            try
            {
                // Calling this can create the executor through GetExecutor. False covers a failed
                // ping and a creation failure alike.
                return GetExecutor().Ping();
            }
            catch (Exception e)
            {
                WriteError("Ping failed", e);
                return false;
            }
        }

        public static void RefreshDrives()
        {
            try
            {
                // Failures are logged and swallowed, like SetErasureRecordTask.
                GetExecutor().RefreshDrives();
            }
            catch (Exception e)
            {
                WriteError("RefreshDrives failed", e);
            }
        }
    }
}
