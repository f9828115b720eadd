namespace MelsaRa.Shared.Lib.Base.Logging;

/// <summary>
/// Holds the process-wide log. It stays null until the program's start sets it up
/// (<c>Internals.Log = new Log(); Internals.Log?.Initialize(...)</c>), so callers write <c>Log?.Info(...)</c>
/// and their lines are dropped while no log is set.
/// </summary>
public static class Internals
{
    public static Log? Log { get; set; }
}
