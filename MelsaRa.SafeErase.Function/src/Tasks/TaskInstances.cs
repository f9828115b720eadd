namespace MelsaRa.SafeErase.Function.Tasks;

/// <summary>
/// The Windows and internet (browser) task trees read the system and the browser catalog, which
/// takes a while: they are built once, off the UI thread, and whoever lists them awaits the same
/// build.
/// </summary>
public static class TaskInstances
{
    private static readonly object _lock = new();
    private static Task? _windows;
    private static Task? _windowsAndInternet;

    public static Task EnsureWindowsTasksAsync()
    {
        lock (_lock)
            return _windows ??= Task.Run(DeleteWindowsAndAppFilesTask.Create);
    }

    public static Task EnsureWindowsAndInternetTasksAsync()
    {
        lock (_lock)
            return _windowsAndInternet ??= CreateWindowsAndInternetAsync();
    }

    private static async Task CreateWindowsAndInternetAsync()
    {
        await EnsureWindowsTasksAsync();
        await Task.Run(DeleteInternetFilesTask.Create);
    }
}
