using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.IO;

namespace MelsaRa.SafeErase.WinApp.Services.Migration
{
    /// <summary>
    /// Application-wide logging setup.
    /// </summary>
    public class LoggingService
    {
        /// <summary>
        /// The singleton logging service instance.
        /// </summary>
        private static LoggingService _instance;

        /// <summary>
        /// Singleton accessor to the logging service.
        /// </summary>
        public static LoggingService Instance => _instance ?? (_instance = new LoggingService());

        /// <summary>
        /// Constructor is private to prevent multiple instances. Call <see cref="Instance"/> to get the single instance.
        /// </summary>
        private LoggingService()
        {
        }

        /// <summary>
        /// Initialize logging.
        /// </summary>
        /// <param name="enabled">True to enable logging; false otherwise.</param>
        /// <param name="path">Directory to place the log file into; if null use from <see cref="SharedConfig.LoggingPath"/></param>
        public static void Initialize(bool enabled, string path = null)
        {
            // Don't log if logging isn't turned on.
            if (!enabled)
            {
                // When disabled, any logger that already exists in Internals.Log is left as it is.
                return;
            }

            // Initialize logging globally.
            Internals.Log = new Log(); // Make new default log.
            // A fresh Log replaces any earlier one on every call. A null path falls back to
            // SharedConfig.LoggingPath, and the file name is always
            // SharedGlobals.AgentLogFilename.
            Internals.Log?.Initialize(Path.Combine(path ?? SharedConfig.LoggingPath, SharedGlobals.AgentLogFilename),
                SharedGlobals.AgentShortName); // Initialized
        }

        /// <summary>
        /// Configure logging.
        /// </summary>
        /// <param name="enabled">True to enable logging; false otherwise.</param>
        /// <param name="path">Directory to place the log file into; if null use from <see cref="SharedConfig.LoggingPath"/></param>
        public static void Configure(bool enabled, string path = null)
        {
            // This only forwards to Initialize, so calling it again also replaces the current
            // logger.
            Initialize(enabled, path);
        }

        /// <summary>
        /// Write a string to the log.
        /// </summary>
        /// <param name="message">A message to write to the log file</param>
        public static void WriteToLog(string message)
        {
            Internals.Log?.Info(message);
        }

        /// <summary>
        /// Moves the log file to the folder provided and returns the new full path to the log.
        /// </summary>
        /// <param name="folder">The destination folder.</param>
        /// <returns>The full path to the new log.</returns>
        public static string MoveTo(string folder)
        {
            // We can only move an existing log.
            // Also, if we fail to move we should reinitialize the old log again to not interrupt logging.
            var moveLogger = Internals.Log;
            var oldLogFullPath = moveLogger?.LogFilename;
            // Nothing is moved unless an initialized logger with a file name exists. Callers get
            // null in that case and on failure.
            if (moveLogger == null || !moveLogger.IsInitialized || string.IsNullOrEmpty(oldLogFullPath))
            {
                return null;
            }

            // Only the file name is kept. For an old path ending in name.log and folder D:\out,
            // the result is D:\out\name.log.
            var newLogFullPath = Path.Combine(folder, Path.GetFileName(oldLogFullPath));

            // The old logger is closed before the copy. If anything below throws, the catch
            // reopens it on its old file so logging goes on there.
            moveLogger.DeInitialize();

            try
            {
                // Copy log to new destination.
                if (File.Exists(oldLogFullPath))
                {
                    // An existing file of the same name in the destination is overwritten. If the
                    // old file is gone, the new log simply starts empty.
                    File.Copy(oldLogFullPath, newLogFullPath, true);
                }

                var logFile = new Log();
                logFile.Initialize(newLogFullPath, SharedGlobals.ProductShort);

                // Exchange the default logger instance
                Internals.Log = logFile;

                // The first line of the new log points back to the old file.
                logFile.Info($"Log continued from {oldLogFullPath}");
                return newLogFullPath;
            }
            catch (Exception e)
            {
                // Reinitialize old logger
                moveLogger.Initialize(oldLogFullPath, SharedGlobals.ProductShort);
                moveLogger.Error(e, $"Moving the log to {folder} failed");
                return null;
            }
        }
    }
}
