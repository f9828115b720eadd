using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Agent.Logging
{
    /// <summary>
    /// Configuration for the file logger provider.
    /// Specifies how and where logs should be written, including file size limits,
    /// backup retention, and log age management.
    /// </summary>
    public sealed class FileLoggerConfiguration
    {
        /// <summary>
        /// Gets or sets the full path to the log file.
        /// If not set, defaults to C:\ProgramData\DRATERIA Software\SafeErase\Agent\agent.log.
        /// </summary>
        public string LogFilePath { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the minimum log level to write to the file.
        /// Logs below this level are silently ignored.
        /// Default is LogLevel.Warning (only warnings, errors, and critical messages).
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public LogLevel MinLogLevel { get; set; } = LogLevel.Warning;

        /// <summary>
        /// Gets or sets the maximum file size in bytes before rotation occurs.
        /// When the current log file exceeds this size, it is backed up and a new file starts.
        /// </summary>
        public long MaxFileSizeBytes { get; set; } = 10 * 1024 * 1024;

        /// <summary>
        /// Gets or sets the maximum number of backup files to retain.
        /// Backup files are named agent.log.1, agent.log.2, etc.
        /// </summary>
        public int MaxBackupFiles { get; set; } = 5;

        /// <summary>
        /// Gets or sets a value indicating whether to use timestamp-based archive names.
        /// If true, backup files are named agent.20260411_143022.log instead of agent.log.1.
        /// </summary>
        public bool UseTimestampArchives { get; set; } = false;

        /// <summary>
        /// Gets or sets the maximum age of backup files in days (0 = disabled).
        /// Backup files older than this will be automatically deleted.
        /// Set to 0 to disable age-based cleanup.
        /// </summary>
        public int MaxLogAgeDays { get; set; } = 30;

        /// <summary>
        /// Gets the effective log file path with defaults applied.
        /// </summary>
        public string GetEffectiveLogPath()
        {
            // Whitespace-only values count as unset, so a path of spaces falls back to the default
            // instead of being used as a file name.
            if (string.IsNullOrWhiteSpace(LogFilePath))
            {
                return GetDefaultLogPath();
            }

            return LogFilePath;
        }

        /// <summary>
        /// Gets the default log file path in ProgramData.
        /// </summary>
        private static string GetDefaultLogPath()
        {
            // CommonApplicationData is machine-wide rather than per-user, so the service account
            // and interactive users resolve to the same default folder.
            string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string logDirectory = Path.Combine(commonAppData, "DRATERIA Software", "SafeErase", "Agent");
            return Path.Combine(logDirectory, "agent.log");
        }

        /// <summary>
        /// Validates the configuration and returns any error messages.
        /// </summary>
        public bool Validate(out string errorMessage)
        {
            // Validates the path that will actually be used, so an unset path is checked as the
            // default location rather than rejected.
            string logPath = GetEffectiveLogPath();

            // Checks run in order and stop at the first failure, so errorMessage only ever
            // describes one problem.
            try
            {
                // A root or empty path gives a null or empty directory, and any exception from
                // path parsing is caught below. Both outcomes are reported as an invalid path
                // rather than thrown.
                string? directory = Path.GetDirectoryName(logPath);
                if (string.IsNullOrWhiteSpace(directory))
                {
                    errorMessage = "Invalid log file path";
                    return false;
                }
            }
            catch (Exception ex)
            {
                errorMessage = $"Invalid log file path: {ex.Message}";
                return false;
            }

            // The size limit must be at least 1 byte. Zero and negative values are rejected,
            // unlike the two counts below.
            if (MaxFileSizeBytes <= 0)
            {
                errorMessage = "MaxFileSizeBytes must be greater than 0";
                return false;
            }

            // Zero backups is accepted, so only negative counts fail.
            if (MaxBackupFiles < 0)
            {
                errorMessage = "MaxBackupFiles cannot be negative";
                return false;
            }

            // Zero is valid and disables age-based cleanup. Only negative ages are rejected.
            if (MaxLogAgeDays < 0)
            {
                errorMessage = "MaxLogAgeDays cannot be negative";
                return false;
            }

            // On success the message is an empty string, never null, so callers can use it without
            // a null check.
            errorMessage = string.Empty;
            return true;
        }
    }
}
