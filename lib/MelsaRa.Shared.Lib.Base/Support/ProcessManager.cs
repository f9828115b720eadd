using System.ComponentModel;
using System.Diagnostics;

namespace MelsaRa.Shared.Lib.Base.Support;

/// <summary>Starts programs (elevated if asked) and restarts or shuts down Windows.</summary>
public static class ProcessManager
{
    public sealed class Parameters
    {
        /// <summary>Start through the UAC prompt ("runas").</summary>
        public bool RunAsAdmin { get; init; }

        /// <summary>The arguments, each passed as it is (already quoted where needed).</summary>
        public string[]? Args { get; init; }

        public string? WorkingDirectory { get; init; }
    }

    /// <summary>Starts <paramref name="path"/>; null when it failed or the user declined the UAC prompt.</summary>
    public static Process? StartProcess(string path, Parameters parameters)
    {
        var info = new ProcessStartInfo(path)
        {
            Arguments = parameters.Args == null ? string.Empty : string.Join(" ", parameters.Args),
            UseShellExecute = true,
            WorkingDirectory = parameters.WorkingDirectory ?? Path.GetDirectoryName(path) ?? string.Empty,
        };
        if (parameters.RunAsAdmin)
            info.Verb = "runas";
        try
        {
            return Process.Start(info);
        }
        catch (Win32Exception)
        {
            // ERROR_CANCELLED (declined prompt) or a start error.
            return null;
        }
    }

    /// <summary>Restarts Windows; <paramref name="force"/> closes programs without asking.</summary>
    public static void Restart(bool force)
    {
        RestartWatchdog.Arm();
        RunShutdown("/r", force);
    }

    /// <summary>Shuts Windows down; <paramref name="force"/> closes programs without asking.</summary>
    public static void Shutdown(bool force) => RunShutdown("/s", force);

    private static void RunShutdown(string action, bool force)
    {
        var info = new ProcessStartInfo("shutdown.exe", $"{action} /t 0{(force ? " /f" : string.Empty)}")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var _ = Process.Start(info);
    }
}
