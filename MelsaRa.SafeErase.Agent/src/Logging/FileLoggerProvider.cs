using Microsoft.Extensions.Logging;

namespace MelsaRa.SafeErase.Agent.Logging
{
    /// <summary>
    /// Writes the agent's log lines to the file of its <see cref="FileLoggerConfiguration"/>: entries below
    /// MinLogLevel are dropped; a file grown past MaxFileSizeBytes is moved to a backup (agent.log.1 … or a
    /// timestamped name) of which MaxBackupFiles are kept, and backups older than MaxLogAgeDays are deleted.
    /// </summary>
    [ProviderAlias("File")]
    public sealed class FileLoggerProvider : ILoggerProvider
    {
        private readonly FileLoggerConfiguration _configuration;
        private readonly object _lock = new();

        public FileLoggerProvider(FileLoggerConfiguration configuration)
        {
            _configuration = configuration;
        }

        public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

        public void Dispose()
        {
        }

        private void Write(string line)
        {
            lock (_lock)
            {
                try
                {
                    string path = _configuration.GetEffectiveLogPath();
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    if (File.Exists(path) && new FileInfo(path).Length >= _configuration.MaxFileSizeBytes)
                    {
                        Rotate(path);
                    }
                    File.AppendAllText(path, line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // A log line that can't be written is dropped; logging never stops the agent.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        private void Rotate(string path)
        {
            string directory = Path.GetDirectoryName(path)!;
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);

            if (_configuration.UseTimestampArchives)
            {
                File.Move(path, Path.Combine(directory, $"{name}.{DateTime.Now:yyyyMMdd_HHmmss}{extension}"), true);
                var archives = Directory.GetFiles(directory, $"{name}.*{extension}")
                    .Where(f => !string.Equals(f, path, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(File.GetLastWriteTimeUtc).ToList();
                foreach (string old in archives.Skip(_configuration.MaxBackupFiles))
                {
                    File.Delete(old);
                }
            }
            else
            {
                // agent.log.N is the oldest; each backup moves one up and the last one falls off.
                string Backup(int n) => $"{path}.{n}";
                if (_configuration.MaxBackupFiles == 0)
                {
                    File.Delete(path);
                }
                else
                {
                    File.Delete(Backup(_configuration.MaxBackupFiles));
                    for (int n = _configuration.MaxBackupFiles - 1; n >= 1; n--)
                    {
                        if (File.Exists(Backup(n)))
                        {
                            File.Move(Backup(n), Backup(n + 1));
                        }
                    }
                    File.Move(path, Backup(1));
                }
            }

            if (_configuration.MaxLogAgeDays > 0)
            {
                DateTime limit = DateTime.UtcNow.AddDays(-_configuration.MaxLogAgeDays);
                foreach (string old in Directory.GetFiles(directory, Path.GetFileName(path) + ".*")
                                                .Concat(Directory.GetFiles(directory, $"{name}.*{extension}"))
                                                .Where(f => !string.Equals(f, path, StringComparison.OrdinalIgnoreCase))
                                                .Where(f => File.GetLastWriteTimeUtc(f) < limit))
                {
                    File.Delete(old);
                }
            }
        }

        private sealed class FileLogger(FileLoggerProvider provider, string categoryName) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= provider._configuration.MinLogLevel;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                if (!IsEnabled(logLevel))
                {
                    return;
                }

                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{logLevel}] {categoryName}: {formatter(state, exception)}";
                if (exception != null)
                {
                    line += Environment.NewLine + exception;
                }
                provider.Write(line);
            }
        }
    }
}
