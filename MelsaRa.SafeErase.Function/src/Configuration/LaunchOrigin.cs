using System.Globalization;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// Why the process is starting, carried on the command line: the id of the process of this
/// program that started it, and who asked for the erase (empty when unknown).
/// </summary>
public static class LaunchOrigin
{
    /// <summary>
    /// Marker in front of the starting process id and, after a comma, the requester.
    /// Example: "/ORIGIN:4711,Explorer".
    /// </summary>
    public const string ArgumentPrefix = "/ORIGIN:";
    private const string FileArgument = "/FILE";

    public static bool StartedByThisProgram { get; private set; }
    public static int? RestartingProcessId { get; private set; }
    /// <summary>null: no requester is shown; empty: the requester is unknown.</summary>
    public static string? Requester { get; private set; }

    public static bool IsOriginArgument(string arg) =>
        arg.StartsWith(ArgumentPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The arguments with this process as their origin written first; old markers are dropped,
    /// except the argument after /FILE, which is a path list. The requester is the given one, or
    /// the one this process was started for.
    /// </summary>
    public static string[] ForRestart(IEnumerable<string> arguments, string? requester = null)
    {
        List<string> result = new();
        bool keepAfterFile = false;
        foreach (string arg in arguments)
        {
            if (keepAfterFile || !IsOriginArgument(arg))
            {
                result.Add(arg);
            }

            keepAfterFile = !keepAfterFile && arg.Equals(FileArgument, StringComparison.OrdinalIgnoreCase);
        }

        requester ??= Requester;
        string marker = ArgumentPrefix + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) +
                        (requester is null ? string.Empty : "," + requester);
        return [marker, .. result];
    }

    /// <summary>
    /// Reads the origin from the command line (index 0 is the executable, the last marker wins).
    /// </summary>
    public static void Determine(IReadOnlyList<string> commandLineArgs)
    {
        string? value = null;
        for (int i = 1; i < commandLineArgs.Count; i++)
        {
            string arg = commandLineArgs[i];
            if (arg.Equals(FileArgument, StringComparison.OrdinalIgnoreCase))
            {
                i++;
            }
            else if (IsOriginArgument(arg))
            {
                value = arg.Substring(ArgumentPrefix.Length);
            }
        }

        StartedByThisProgram = false;
        RestartingProcessId = null;
        Requester = null;
        if (value is null)
            return;

        int comma = value.IndexOf(',');
        string id = comma < 0 ? value : value.Substring(0, comma);
        if (!int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out int processId))
            return; // a tampered marker tells nothing

        StartedByThisProgram = true;
        RestartingProcessId = processId;
        Requester = comma < 0 ? null : value.Substring(comma + 1);

        // The restarting program waits until its parent has been read here.
        if (OperatingSystem.IsWindows())
            MelsaRa.Shared.Lib.Base.Support.RestartHandshake.ConfirmParentRead(processId);
    }
}
