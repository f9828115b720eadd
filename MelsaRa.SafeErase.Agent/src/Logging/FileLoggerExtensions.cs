using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;
using System;

namespace MelsaRa.SafeErase.Agent.Logging
{
    /// <summary>
    /// Extension methods for registering the file logger provider with ILoggingBuilder.
    /// Allows natural fluent configuration: builder.Logging.AddFile(config => ...)
    /// </summary>
    public static class FileLoggerExtensions
    {
        /// <summary>
        /// Registers the custom file logger provider with the logging builder.
        /// When using the Windows Event Viewer pattern, both EventLog and File
        /// providers will receive the same log messages automatically.
        /// </summary>
        /// <param name="builder">The logging builder to add the file provider to.</param>
        /// <param name="configure">
        /// Optional configuration callback to customize log file path, size limits,
        /// and retention policies. If not provided, uses reasonable defaults
        /// (10MB files, 5 backups, 30-day age-based cleanup).
        /// </param>
        /// <returns>The logging builder (for method chaining).</returns>
        /// <example>
        /// Windows Service setup with both logs:
        /// <code>
        /// var builder = Host.CreateApplicationBuilder(args);
        /// builder.Logging.AddEventLog();           // Event Viewer
        /// builder.Logging.AddFile(config =&gt; {     // File logging
        ///     config.MinLogLevel = LogLevel.Information;
        ///     config.MaxBackupFiles = 10;
        /// });
        /// </code>
        /// </example>
        public static ILoggingBuilder AddFile(
            this ILoggingBuilder builder,
            Action<FileLoggerConfiguration>? configure = null)
        {
            // Create and configure settings
            var configuration = new FileLoggerConfiguration();
            // The callback receives a new instance that already holds the defaults (Warning level,
            // 10 MB, 5 backups, 30 days), so any property it leaves alone keeps that default.
            configure?.Invoke(configuration);

            // Validate configuration
            if (!configuration.Validate(out string errorMessage))
            {
                // A bad setting stops startup while logging is being registered, instead of
                // failing later when the first entry is written. After this check the default path
                // is stored on the configuration, so the provider receives a concrete file path.
                throw new InvalidOperationException($"File logger configuration is invalid: {errorMessage}");
            }

            // Set the effective path
            configuration.LogFilePath = configuration.GetEffectiveLogPath();

            // Register the provider instance
            builder.Services.TryAddEnumerable(
                ServiceDescriptor.Singleton<ILoggerProvider>(new FileLoggerProvider(configuration)));

            // Register options so the provider can access them via DI
            LoggerProviderOptions.RegisterProviderOptions<
                FileLoggerConfiguration, FileLoggerProvider>(builder.Services);

            // Returning the same builder lets other provider registrations, such as AddEventLog,
            // be chained in one expression.
            return builder;
        }
    }
}
