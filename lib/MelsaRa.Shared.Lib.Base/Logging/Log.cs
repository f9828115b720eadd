using System.Globalization;
using System.Text;

namespace MelsaRa.Shared.Lib.Base.Logging;

/// <summary>
/// A plain text log file. Each entry is one line "time [LEVEL] product: message", followed by the
/// exception's text when one is given. Levels: 10 Debug, 20 Info, 30 Warning, 40 Error; entries
/// below the level given to <see cref="Initialize"/> are dropped.
/// </summary>
public class Log
{
    public const int LevelDebug = 10;
    public const int LevelInfo = 20;
    public const int LevelWarning = 30;
    public const int LevelError = 40;

    private readonly object _sync = new();
    private string _product = string.Empty;
    private int _level = LevelInfo;
    private bool _console;
    private bool _debugger;

    /// <summary>The process-wide log, the same as <see cref="Internals.Log"/>.</summary>
    public static Log? Instance => Internals.Log;

    public string? LogFilename { get; private set; }

    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Opens the log on <paramref name="filename"/> (its folder is created). With
    /// <paramref name="append"/> false an existing file is started anew.
    /// </summary>
    public void Initialize(string filename, string product, int level = LevelInfo, bool console = false,
        bool debugger = false, bool append = true)
    {
        lock (_sync)
        {
            string? folder = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            if (!append)
                File.WriteAllText(filename, string.Empty);
            LogFilename = filename;
            _product = product;
            _level = level;
            _console = console;
            _debugger = debugger;
            IsInitialized = true;
        }
    }

    /// <summary>Closes the log; later entries are dropped until it is initialized again.</summary>
    public void DeInitialize()
    {
        lock (_sync)
            IsInitialized = false;
    }

    public void Debug(string message, params object[] args) => Write(LevelDebug, null, message, args, null);
    public void Debug(string message, IDictionary<string, object> properties) => Write(LevelDebug, null, message, null, properties);
    public void Debug(string message, Exception exception) => Write(LevelDebug, exception, message, null, null);
    public void Debug(Exception exception, string message = "", params object[] args) => Write(LevelDebug, exception, message, args, null);
    public void Debug(Exception exception, string message, IDictionary<string, object> properties) => Write(LevelDebug, exception, message, null, properties);

    public void Info(string message, params object[] args) => Write(LevelInfo, null, message, args, null);
    public void Info(string message, IDictionary<string, object> properties) => Write(LevelInfo, null, message, null, properties);
    public void Info(string message, Exception exception) => Write(LevelInfo, exception, message, null, null);
    public void Info(Exception exception, string message = "", params object[] args) => Write(LevelInfo, exception, message, args, null);
    public void Info(Exception exception, string message, IDictionary<string, object> properties) => Write(LevelInfo, exception, message, null, properties);

    public void Warning(string message, params object[] args) => Write(LevelWarning, null, message, args, null);
    public void Warning(string message, IDictionary<string, object> properties) => Write(LevelWarning, null, message, null, properties);
    public void Warning(string message, Exception exception) => Write(LevelWarning, exception, message, null, null);
    public void Warning(Exception exception, string message = "", params object[] args) => Write(LevelWarning, exception, message, args, null);
    public void Warning(Exception exception, string message, IDictionary<string, object> properties) => Write(LevelWarning, exception, message, null, properties);

    public void Error(string message, params object[] args) => Write(LevelError, null, message, args, null);
    public void Error(string message, IDictionary<string, object> properties) => Write(LevelError, null, message, null, properties);
    public void Error(string message, Exception exception) => Write(LevelError, exception, message, null, null);
    public void Error(Exception exception, string message = "", params object[] args) => Write(LevelError, exception, message, args, null);
    public void Error(Exception exception, string message, IDictionary<string, object> properties) => Write(LevelError, exception, message, null, properties);

    private void Write(int level, Exception? exception, string message, object[]? args, IDictionary<string, object>? properties)
    {
        if (level < _level || !IsInitialized)
            return;

        var line = new StringBuilder();
        line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
        line.Append(" [").Append(LevelName(level)).Append("] ");
        if (_product.Length > 0)
            line.Append(_product).Append(": ");
        line.Append(Format(message, args));
        if (properties is { Count: > 0 })
            line.Append(" {").Append(string.Join(", ", properties.Select(p => p.Key + "=" + p.Value))).Append('}');
        if (exception != null)
            line.AppendLine().Append(exception);
        string text = line.ToString();

        lock (_sync)
        {
            if (!IsInitialized || LogFilename == null)
                return;
            try
            {
                File.AppendAllText(LogFilename, text + Environment.NewLine);
            }
            catch (IOException)
            {
                // A log line that can't be written must not stop the work being logged.
            }
            catch (UnauthorizedAccessException)
            {
            }
            if (_console)
                Console.WriteLine(text);
            if (_debugger)
                System.Diagnostics.Debug.WriteLine(text);
        }
    }

    private static string Format(string message, object[]? args)
    {
        if (args == null || args.Length == 0)
            return message;
        try
        {
            return string.Format(CultureInfo.InvariantCulture, message, args);
        }
        catch (FormatException)
        {
            return message + " " + string.Join(", ", args);
        }
    }

    private static string LevelName(int level) => level switch
    {
        >= LevelError => "ERROR",
        >= LevelWarning => "WARNING",
        >= LevelInfo => "INFO",
        _ => "DEBUG",
    };
}
