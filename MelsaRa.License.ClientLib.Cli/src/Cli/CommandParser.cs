using System;
using System.Collections.Generic;

namespace MelsaRa.License.ClientLib.Cli.Cli;

/// <summary>
/// Simple command-line argument parser.
/// Parses args into a command name and named options (--key value).
/// </summary>
public class CommandParser
{
    /// <summary>
    /// Keys are stored lower-cased and compared ignoring case, so "--Email" and "--email" refer to
    /// the same option.
    /// </summary>
    private readonly Dictionary<string, string> _options = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The command name (first non-option argument), or empty if none.
    /// </summary>
    public string Command { get; private set; } = string.Empty;

    /// <summary>
    /// Parses the given command-line arguments.
    /// </summary>
    public static CommandParser Parse(string[] args)
    {
        var parser = new CommandParser();

        if (args.Length == 0)
        {
            return parser;
        }

        var startIndex = 0;

        // First argument that doesn't start with '-' is the command
        if (args[0].Length > 0 && args[0][0] != '-')
        {
            parser.Command = args[0].ToLowerInvariant();
            startIndex = 1;
        }

        // Parse options (--key value)
        for (var i = startIndex; i < args.Length; i++)
        {
            var arg = args[i];

            // A bare "--" and any argument without a leading "--" are skipped silently, including
            // extra positional words.
            if (arg.StartsWith("--", StringComparison.Ordinal) && arg.Length > 2)
            {
                var key = arg.Substring(2);
                string value;

                // Check for --key=value syntax
                var eqIndex = key.IndexOf('=');
                // In "--key=value" the split is at the first '=', so "--a=b=c" gives key "a" and
                // value "b=c"; the value keeps its case.
                if (eqIndex >= 0)
                {
                    value = key.Substring(eqIndex + 1);
                    key = key.Substring(0, eqIndex).ToLowerInvariant();
                }
                else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    key = key.ToLowerInvariant();
                    // Advances past the value so the loop does not read it again as an argument.
                    value = args[++i];
                }
                else
                {
                    // Boolean flag without value
                    key = key.ToLowerInvariant();
                    // A flag with no value is stored as an empty string; HasOption tells it apart
                    // from an absent option.
                    value = string.Empty;
                }

                // If a key repeats, the last value wins.
                parser._options[key] = value;
            }
        }

        return parser;
    }

    /// <summary>
    /// Gets an option value by name, or returns the default if not set.
    /// </summary>
    public string GetOption(string name, string defaultValue = "")
    {
        // Absent options give the default, but a flag given without a value returns an empty
        // string, not the default.
        return _options.TryGetValue(name.ToLowerInvariant(), out var value) ? value : defaultValue;
    }

    /// <summary>
    /// Returns true if the specified option was provided.
    /// </summary>
    public bool HasOption(string name)
    {
        return _options.ContainsKey(name.ToLowerInvariant());
    }

    /// <summary>
    /// Returns true if a command was provided.
    /// </summary>
    public bool HasCommand => !string.IsNullOrEmpty(Command);
}
