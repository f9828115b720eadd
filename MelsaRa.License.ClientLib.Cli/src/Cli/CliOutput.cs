using System;
using System.IO;

namespace MelsaRa.License.ClientLib.Cli.Cli;

/// <summary>
/// Centralized output wrapper for deterministic, testable output.
/// All CLI output goes through this class.
/// </summary>
public class CliOutput
{
    private readonly TextWriter _out;
    private readonly TextWriter _error;

    /// <summary>
    /// Null writers fall back to the console, so tests can pass their own writers and capture
    /// output.
    /// </summary>
    public CliOutput(TextWriter? stdout = null, TextWriter? stderr = null)
    {
        _out = stdout ?? Console.Out;
        _error = stderr ?? Console.Error;
    }

    /// <summary>
    /// Writes a command result to the appropriate output stream.
    /// </summary>
    public void WriteResult(CommandResult result)
    {
        // Success messages go to stdout as they are; failures go to stderr with an "Error: "
        // prefix.
        if (result.Success)
        {
            WriteSuccess(result.Message);
        }
        else
        {
            WriteError(result.Message);
        }
    }

    /// <summary>
    /// Writes a success message to stdout.
    /// </summary>
    public void WriteSuccess(string message)
    {
        _out.WriteLine(message);
    }

    /// <summary>
    /// Writes an error message to stderr.
    /// </summary>
    public void WriteError(string message)
    {
        // The prefix is added here, so messages passed in should not carry their own.
        _error.WriteLine($"Error: {message}");
    }

    /// <summary>
    /// Writes an informational message (no prefix).
    /// </summary>
    public void WriteInfo(string message)
    {
        _out.WriteLine(message);
    }

    /// <summary>
    /// Writes the usage/help text.
    /// </summary>
    public void WriteUsage(string programName, string[] commands)
    {
        _out.WriteLine($"Usage: {programName} <command> [options]");
        _out.WriteLine();
        _out.WriteLine("Commands:");
        foreach (var cmd in commands)
        {
            _out.WriteLine($"  {cmd}");
        }
    }
}
