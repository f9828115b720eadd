using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function
{
    public class ErrorReportEventArgs : EventArgs
    {
        public ErrorReportEventArgs(string context, Exception exception, string reportPath, bool isFatal, int occurrence)
        {
            Context = context;
            Exception = exception;
            ReportPath = reportPath;
            IsFatal = isFatal;
            Occurrence = occurrence;
        }

        public string Context { get; }
        public Exception Exception { get; }
        /// <summary>Path of the error report file, <c>null</c> if no file was written for this occurrence.</summary>
        public string ReportPath { get; }
        public bool IsFatal { get; }
        public int Occurrence { get; }
    }

    /// <summary>
    /// Collects error reports of a session: the most recent exceptions of the process (including
    /// caught ones) are kept, and a reported error is written to a report file in a folder which is
    /// likely to survive a restart (fortress mode directory, otherwise the log directory). In a
    /// temporary environment the log files are copied along.
    /// In fortress mode a session file additionally records the last actions.
    /// </summary>
    public static class ErrorReport
    {
        /// <summary>Maximum number of first chance exceptions which are kept for the next report.</summary>
        const int MaxRecentExceptions = 25;
        /// <summary>Maximum number of report files written per session.</summary>
        const int MaxReportFilesPerSession = 20;
        /// <summary>Log files which are bigger than this are not copied to the report directory.</summary>
        const long MaxLogFileCopySize = 200L * 1024 * 1024;
        const string ReportFolderName = "ErrorReports";

        /// <summary>
        /// SyncRoot guards the initialized flag, the recent exception queue, the occurrence counts
        /// and the report directory.
        /// </summary>
        static readonly object SyncRoot = new object();
        /// <summary>
        /// FileLock serialises session file appends and the report file counter.
        /// </summary>
        static readonly object FileLock = new object();
        static readonly Queue<RecentException> RecentExceptions = new Queue<RecentException>();
        static readonly Dictionary<string, int> Occurrences = new Dictionary<string, int>();

        static bool _initialized;
        static int _reportFilesWritten;
        static string _reportDirectory;
        static string _sessionFile;

        /// <summary>
        /// Per thread, so code running inside the handler that throws again cannot re-enter it on
        /// this thread. Other threads keep recording.
        /// </summary>
        [ThreadStatic]
        static bool _inFirstChanceHandler;

        /// <summary>
        /// Fires after an error was reported, <see cref="ErrorReportEventArgs.ReportPath"/> is
        /// <c>null</c> if no file was written for the error. Exceptions of the handlers are swallowed.
        /// </summary>
        public static event EventHandler<ErrorReportEventArgs> ReportWritten;

        /// <summary>
        /// Folder the error report files are written to, <c>null</c> if no writable folder was found.
        /// Fortress mode prefers its own directory on a fixed disk other than the startup drive,
        /// otherwise the log directory, the logging path or the temp folder is used.
        /// </summary>
        public static string ReportDirectory
        {
            get
            {
                lock (SyncRoot)
                {
                    // Only a found directory is cached. A null result repeats the whole search,
                    // write tests included, on every access.
                    return _reportDirectory ?? (_reportDirectory = FindReportDirectory());
                }
            }
        }

        /// <summary>
        /// <c>true</c> if a report directory exists and is not on the startup drive of a temporary
        /// environment, whose files would be lost with it.
        /// </summary>
        public static bool ReportSurvivesRestart
        {
            get
            {
                var directory = ReportDirectory;
                return directory != null && !(IsTemporaryEnvironment && IsOnStartupDrive(directory));
            }
        }

        /// <summary>
        /// Fortress mode and BlueCon are treated as environments which don't persist files on their
        /// startup drive.
        /// </summary>
        static bool IsTemporaryEnvironment
        {
            get { return SharedConfig.IsFortressMode || SharedConfig.IsBlueCon; }
        }

        /// <summary>
        /// Starts collecting exceptions and writes the session file for fortress mode. Should be called
        /// as early as possible at the start of the process.
        /// </summary>
        public static void Initialize()
        {
            // The flag is set under the lock before subscribing, so concurrent or repeated calls
            // subscribe the handlers only once.
            lock (SyncRoot)
            {
                if (_initialized)
                {
                    return;
                }
                _initialized = true;
            }

            AppDomain.CurrentDomain.FirstChanceException += OnFirstChanceException;
            // This line marks a normal end. Its absence in the session file means the process was
            // terminated.
            AppDomain.CurrentDomain.ProcessExit += delegate { Breadcrumb("Session ended normally"); };

            if (SharedConfig.IsFortressMode)
            {
                var directory = ReportDirectory;
                // The session file only exists off the startup drive. Otherwise _sessionFile stays
                // null and Breadcrumb does nothing.
                if (directory != null && !IsOnStartupDrive(directory))
                {
                    _sessionFile = Path.Combine(directory, string.Format("FortressSession_{0:yyyyMMdd_HHmmss}.txt", DateTime.Now));
                    Breadcrumb("Contoso SafeErase " + SafeGet(() => Constants.AssemblyFileVersion) + ": Fortress mode session started, startup path " + SharedConfig.StartupPath);
                    Breadcrumb("If this file does not end with \"Session ended normally\", the application was terminated (native crash or unhandled exception, see ErrorReport_*.txt).");                    
                }
            }
        }

        /// <summary>
        /// The exception which was thrown last on this thread, including exceptions which were caught
        /// and handled later, or <c>null</c>.
        /// </summary>
        public static Exception GetLastExceptionOfCurrentThread()
        {
            var threadId = Environment.CurrentManagedThreadId;
            // The snapshot is oldest first, so the last match is the newest. Only 25 exceptions
            // are kept across all threads, so busy threads can push this thread's out and give
            // null.
            return GetRecentExceptions().LastOrDefault(recent => recent.ThreadId == threadId)?.Exception;
        }

        /// <summary>
        /// Reports an exception and returns the event args which were passed on.
        /// </summary>
        /// <param name="exception">Exception, <c>null</c> to report a situation without an exception.</param>
        /// <param name="context">Short description of where it happened.</param>
        /// <param name="isFatal">The error is fatal, a report file is written even during a re-occurrence.</param>
        /// <param name="notify">Fire the <see cref="ReportWritten"/> event.</param>
        public static ErrorReportEventArgs Write(Exception exception, string context, bool isFatal, bool notify = true)
        {
            string reportPath = null;
            // Stays 1 if counting fails before the lock, so the args then look like a first
            // occurrence.
            int occurrence = 1;
            try
            {
                // A null exception gives a key like "Scan||", so all exception-less reports of one
                // context count together.
                var key = context + "|" + exception?.GetType().FullName + "|" + exception?.Message;
                lock (SyncRoot)
                {
                    // A task can log the same exception for every object which failed, the first one
                    // is the interesting one.
                    Occurrences.TryGetValue(key, out occurrence);
                    Occurrences[key] = ++occurrence;
                }
                var isFirst = occurrence == 1;

                // Make sure the exception is in a log file.
                LogClass.WriteToLog(string.Format("Error in {0} (occurrence {1}{2}): {3}", context, occurrence, isFatal ? ", fatal" : string.Empty, exception));

                // Repeats only get a file when fatal, and the per-session cap still applies then.
                if (isFatal || isFirst)
                {
                    reportPath = WriteReportFile(exception, context, isFatal, occurrence);
                }
                Breadcrumb("Error in " + context + ": " + exception?.GetType().FullName + ": " + exception?.Message + (reportPath != null ? " -> " + reportPath : string.Empty));
            }
            catch
            {
                // Reporting must not interfere with the error handling it is called from.
            }

            // Always built and returned, even if reporting failed. ReportPath is then null.
            var args = new ErrorReportEventArgs(context, exception, reportPath, isFatal, occurrence);
            if (notify)
            {
                try
                {
                    ReportWritten?.Invoke(null, args);
                }
                catch
                {
                    // A failing handler must not interfere with the error handling either.
                }
            }
            return args;
        }

        /// <summary>
        /// Appends a line to the session file of the current session, which is written through to disk
        /// immediately. Does nothing if no session file exists.
        /// </summary>
        public static void Breadcrumb(string message)
        {
            // Read once, so one value is used for the null check and the write.
            var sessionFile = _sessionFile;
            if (sessionFile == null)
            {
                return;
            }
            try
            {
                lock (FileLock)
                {
                    // Each line is opened, written through and closed, so it is on disk even if
                    // the process dies right afterwards. Example: "14:03:07.123 [5] Session ended
                    // normally".
                    WriteThrough(sessionFile, string.Format("{0:HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, Environment.CurrentManagedThreadId, message, Environment.NewLine), true);
                }
            }
            catch
            {
                // Not writable.
            }
        }

        static void OnFirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
            if (_inFirstChanceHandler)
            {
                return;
            }
            _inFirstChanceHandler = true;
            try
            {
                lock (SyncRoot)
                {
                    RecentExceptions.Enqueue(new RecentException(e.Exception));
                    // Keeps only the newest 25. The oldest are dropped first.
                    while (RecentExceptions.Count > MaxRecentExceptions)
                    {
                        RecentExceptions.Dequeue();
                    }
                }
            }
            catch
            {
                // The runtime calls this handler with no way to report a failure of ours.
            }
            finally
            {
                _inFirstChanceHandler = false;
            }
        }

        static RecentException[] GetRecentExceptions()
        {
            lock (SyncRoot)
            {
                return RecentExceptions.ToArray();
            }
        }

        static string WriteReportFile(Exception exception, string context, bool isFatal, int occurrence)
        {
            var directory = ReportDirectory;
            if (directory == null)
            {
                return null;
            }
            lock (FileLock)
            {
                // The counter rises before the write, so a failed write still uses up one of the
                // 20 files.
                if (_reportFilesWritten >= MaxReportFilesPerSession)
                {
                    return null;
                }
                ++_reportFilesWritten;
            }

            var now = DateTime.Now;
            // The report file and its log folder share this millisecond stamp.
            var name = now.ToString("yyyyMMdd_HHmmss_fff");
            var path = Path.Combine(directory, "ErrorReport_" + name + ".txt");

            var text = new StringBuilder();
            text.AppendLine("Contoso SafeErase error report");
            text.AppendLine();
            text.AppendLine(string.Format("Time:     {0:yyyy-MM-dd HH:mm:ss.fff}", now));
            text.AppendLine(string.Format("Context:  {0}{1}, occurrence {2}", context, isFatal ? " (fatal)" : string.Empty, occurrence));
            text.AppendLine(string.Format("Version:  {0}, {1}-bit process", SafeGet(() => Constants.AssemblyFileVersion), Environment.Is64BitProcess ? 64 : 32));
            text.AppendLine("Mode:     FortressMode=" + SafeGet(() => (SharedConfig.IsFortressMode).ToString()) + ", BlueCon=" + SafeGet(() => (SharedConfig.IsBlueCon).ToString()));
            text.AppendLine(string.Format("OS:       {0}", Environment.OSVersion));
            text.AppendLine(string.Format("Thread:   {0} {1}", Environment.CurrentManagedThreadId, System.Threading.Thread.CurrentThread.Name));
            text.AppendLine("Startup:  " + SharedConfig.StartupPath);
            text.AppendLine("Logs:     " + (LogClass.LogDirectory ?? "(not set)") + ", GUI log " + (LogClass.LogGui ? "on" : "off"));
            text.AppendLine();
            text.AppendLine("Exception");
            text.AppendLine("---------");
            text.AppendLine(exception != null ? exception.ToString() : "(none)");
            text.AppendLine();
            text.AppendLine("Recent exceptions, including caught ones (oldest first)");
            text.AppendLine("-------------------------------------------------------");
            // Taken now, so it normally ends with the reported exception itself, since that was
            // recorded when thrown.
            var recentExceptions = GetRecentExceptions();
            for (var i = 0; i < recentExceptions.Length; i++)
            {
                var recent = recentExceptions[i];
                // SafeGet because ToString of an arbitrary exception can throw.
                text.AppendLine(string.Format("[{0:HH:mm:ss.fff}] thread {1}: {2}", recent.Time, recent.ThreadId, SafeGet(() => recent.Exception.ToString())));
                text.AppendLine();
            }

            WriteThrough(path, text.ToString(), false);

            // In a temporary environment the log files on the startup drive would be lost, so they are
            // copied next to the report if that lives on another drive.
            var logDirectory = LogClass.LogDirectory;
            // Only when logs sit on a startup drive that is lost with the environment and the
            // report lives elsewhere.
            if (logDirectory != null && IsTemporaryEnvironment && IsOnStartupDrive(logDirectory) && !IsOnStartupDrive(directory))
            {
                CopyLogFiles(logDirectory, Path.Combine(directory, "Logs_" + name));
            }
            return path;
        }

        static void CopyLogFiles(string logDirectory, string targetDirectory)
        {
            try
            {
                foreach (var file in Directory.GetFiles(logDirectory, "*.log"))
                {
                    try
                    {
                        // 200 MiB is 209,715,200 bytes. Such files are skipped.
                        if (new FileInfo(file).Length > MaxLogFileCopySize)
                        {
                            continue;
                        }
                        // Created only when a file is copied, so no empty folder remains if every
                        // log is skipped.
                        Directory.CreateDirectory(targetDirectory);
                        // The log file may still be open for writing, so it is read with full sharing.
                        using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (var destination = new FileStream(Path.Combine(targetDirectory, Path.GetFileName(file)), FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.WriteThrough))
                        {
                            source.CopyTo(destination);
                        }
                    }
                    catch
                    {
                        // A locked or missing log file must not cost the other ones.
                    }
                }
            }
            catch
            {
                // The log directory not being readable must not cost the report file.
            }
        }

        static string FindReportDirectory()
        {
            foreach (var candidate in GetCandidateDirectories())
            {
                // The fortress mode candidate is null when no matching drive exists.
                if (string.IsNullOrEmpty(candidate))
                {
                    continue;
                }
                try
                {
                    Directory.CreateDirectory(candidate);
                    // CreateDirectory does not prove write access, a file write test does.
                    var test = Path.Combine(candidate, string.Format("write_test_{0:N}.tmp", Guid.NewGuid()));
                    File.WriteAllText(test, string.Empty);
                    File.Delete(test);
                    return candidate;
                }
                catch
                {
                    // No write access, try the next candidate.
                }
            }
            return null;
        }

        /// <summary>
        /// In order of preference. The sequence is lazy, so later candidates are only computed when
        /// earlier ones fail.
        /// </summary>
        static IEnumerable<string> GetCandidateDirectories()
        {
            if (SharedConfig.IsFortressMode)
            {
                yield return FindFortressModeDirectory();
            }
            if (LogClass.LogDirectory != null)
            {
                yield return Path.Combine(LogClass.LogDirectory, ReportFolderName);
            }
            yield return Path.Combine(SharedConfig.LoggingPath, ReportFolderName);
            yield return Path.Combine(Path.GetTempPath(), "QUALERIO_ErrorReports");
        }

        /// <summary>
        /// The fortress mode directory on a fixed disk other than the startup drive which holds the
        /// fortress mode image.
        /// </summary>
        static string FindFortressModeDirectory()
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType != DriveType.Fixed || IsOnStartupDrive(drive.Name) || !drive.IsReady)
                    {
                        continue;
                    }
                    var directory = Path.Combine(drive.Name, "QUALERIO");
                    // Only a drive holding QUALERIO.WIM qualifies, and the first such drive wins.
                    if (File.Exists(Path.Combine(directory, "QUALERIO.WIM")))
                    {
                        return Path.Combine(directory, ReportFolderName);
                    }
                }
                catch
                {
                    // Drives which can't be queried are skipped.
                }
            }
            return null;
        }

        static bool IsOnStartupDrive(string path)
        {
            var startupDrive = Path.GetPathRoot(SharedConfig.StartupPath);
            // Roots are compared case-insensitively, so "c:\" matches "C:\". An empty startup root
            // makes every path count as off the startup drive, and so does a relative path, whose
            // root is empty.
            return !string.IsNullOrEmpty(startupDrive) && string.Equals(Path.GetPathRoot(path), startupDrive, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the complete file before returning, bypassing the file system cache, so the data
        /// reaches the device itself.
        /// </summary>
        static void WriteThrough(string path, string text, bool append)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            // FileShare.Read lets the session file be viewed while a line is being appended.
            using (var stream = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        static string SafeGet(Func<string> getter)
        {
            try
            {
                return getter();
            }
            catch (Exception e)
            {
                // Yields text like "(NullReferenceException)" in place of the value.
                return "(" + e.GetType().Name + ")";
            }
        }

        /// <summary>
        /// Time and thread are taken when the exception is first thrown, not when the report is
        /// written.
        /// </summary>
        sealed class RecentException
        {
            public RecentException(Exception exception)
            {
                Exception = exception;
                Time = DateTime.Now;
                ThreadId = Environment.CurrentManagedThreadId;
            }

            public Exception Exception { get; }
            public DateTime Time { get; }
            public int ThreadId { get; }
        }
    }
}
