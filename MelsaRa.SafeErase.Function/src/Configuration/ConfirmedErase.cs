using System.Globalization;
using MelsaRa.SafeErase.Function.Core;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// What the user confirmed for an erase, carried on the command line.
/// </summary>
public sealed record ConfirmedErase(EraseMethod Method, bool SaveReport, bool ShutdownAfter)
{
    /// <summary>
    /// Marker in front of the method number, save report and shutdown, the last
    /// two "0" or "1", comma separated. Written first on a restart.
    /// </summary>
    public const string ArgumentPrefix = "/CONFIRMED:";
    private const string FileArgument = "/FILE";

    /// <summary>
    /// Example: method 2 with a report and no shutdown gives "/CONFIRMED:2,1,0". The invariant
    /// culture keeps the number readable by Parse.
    /// </summary>
    public string ToArgument() => ArgumentPrefix + ((int)Method).ToString(CultureInfo.InvariantCulture) + "," +
                                  (SaveReport ? "1" : "0") + "," + (ShutdownAfter ? "1" : "0");

    public static bool IsConfirmedArgument(string arg) =>
        arg.StartsWith(ArgumentPrefix, StringComparison.OrdinalIgnoreCase);

    public static ConfirmedErase? Parse(string value)
    {
        string[] parts = value.Trim().Trim('"').Split(',');
        // Exactly three fields are needed. NumberStyles.None refuses signs and spaces such as "+2"
        // or " 2", and a number that is not an EraseMethod value is refused.
        if (parts.Length != 3 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int method) ||
            !Enum.IsDefined(typeof(EraseMethod), method) || !TryParseSwitch(parts[1], out bool save) || !TryParseSwitch(parts[2], out bool shutdown))
        {
            return null; // a stale, truncated or tampered value confirms nothing
        }

        return new ConfirmedErase((EraseMethod)method, save, shutdown);
    }

    public static ConfirmedErase? FromArguments(IReadOnlyList<string> commandLineArgs)
    {
        // The shredder's paths may begin with "/CONFIRMED:" themselves, so they
        // are skipped rather than inspected.
        string? value = null;
        // Index 0 is the executable, and the last marker wins.
        for (int i = 1; i < commandLineArgs.Count; i++)
        {
            string arg = commandLineArgs[i];
            if (arg.Equals(FileArgument, StringComparison.OrdinalIgnoreCase))
            {
                i++;
            }
            else if (IsConfirmedArgument(arg))
            {
                value = arg.Substring(ArgumentPrefix.Length);
            }
        }

        return value is null ? null : Parse(value);
    }

    /// <summary>
    /// Only an elevated instance started by this program reads the confirmation
    /// from its command line.
    /// </summary>
    public static ConfirmedErase? Accept(IReadOnlyList<string> commandLineArgs, bool startedByThisProgram, bool elevated)
    {
        return startedByThisProgram && elevated ? FromArguments(commandLineArgs) : null;
    }

    public static string[] ForRestart(IEnumerable<string> arguments, ConfirmedErase? confirmed)
    {
        List<string> result = new();
        bool keepAfterFile = false;
        foreach (string arg in arguments)
        {
            // Old markers are dropped, except the argument right after /FILE, which is a path list
            // and kept as it is. The new marker goes first.
            if (keepAfterFile || !IsConfirmedArgument(arg))
            {
                result.Add(arg);
            }

            // After /FILE the flag holds for one argument only, so in "/FILE /FILE" the second is
            // kept as the path and the flag is cleared.
            keepAfterFile = !keepAfterFile && arg.Equals(FileArgument, StringComparison.OrdinalIgnoreCase);
        }

        return confirmed is null
            ? result.ToArray()
            : [confirmed.ToArgument(), .. result];
    }

    private static bool TryParseSwitch(string value, out bool result)
    {
        // Only exactly "0" or "1" is accepted, so "true" or " 1" fails.
        result = value == "1";
        return value == "0" || value == "1";
    }
}
