namespace MelsaRa.Shared.Lib.Base.Support;

/// <summary>
/// Lets a program that restarts itself wait until the new instance has read its parent
/// (the restarting process), so the parent is still there to be read. The parent calls
/// <see cref="Begin"/> before starting the new instance and <see cref="Wait"/> after; the new
/// instance calls <see cref="ConfirmParentRead"/> with the parent's process id. Windows only
/// (a named event in the session).
/// </summary>
public sealed class RestartHandshake : IDisposable
{
    private readonly EventWaitHandle _parentRead;

    private RestartHandshake(EventWaitHandle parentRead) => _parentRead = parentRead;

    private static string EventName(int parentProcessId) => $@"Local\MelsaRa.RestartHandshake.{parentProcessId}";

    public static RestartHandshake Begin()
        => new(new EventWaitHandle(false, EventResetMode.ManualReset, EventName(Environment.ProcessId)));

    /// <summary>True when the new instance confirmed within <paramref name="timeout"/>.</summary>
    public bool Wait(TimeSpan timeout) => _parentRead.WaitOne(timeout);

    /// <summary>Tells a waiting parent that its parent has been read; nothing if none waits.</summary>
    public static void ConfirmParentRead(int parentProcessId)
    {
        if (EventWaitHandle.TryOpenExisting(EventName(parentProcessId), out EventWaitHandle? parentRead))
            using (parentRead)
                parentRead.Set();
    }

    public void Dispose() => _parentRead.Dispose();
}
