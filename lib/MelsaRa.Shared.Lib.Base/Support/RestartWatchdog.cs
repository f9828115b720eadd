namespace MelsaRa.Shared.Lib.Base.Support;

/// <summary>
/// Watches a Windows restart the program asked for (<see cref="ProcessManager.Restart"/>) until
/// Windows ends the session. When the restart is vetoed (a program refuses to close), the
/// program's window procedure tells it through <see cref="NotifyRestartCancelled"/>, and
/// <see cref="RestartCancelled"/> lets the program carry on.
/// </summary>
public static class RestartWatchdog
{
    public static bool IsArmed { get; private set; }

    public static event EventHandler? RestartCancelled;

    public static void Arm() => IsArmed = true;

    public static void NotifyRestartCancelled()
    {
        IsArmed = false;
        Logging.Internals.Log?.Warning("The restart of Windows was cancelled");
        RestartCancelled?.Invoke(null, EventArgs.Empty);
    }
}
