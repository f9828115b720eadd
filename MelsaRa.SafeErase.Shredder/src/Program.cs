using MelsaRa.SafeErase.Function.Configuration;
using System;
using System.Diagnostics;
using System.IO;

namespace MelsaRa.SafeErase.Shredder;

internal class Program
{
    static string _QUALERIO_Path = string.Empty;
    /// <summary>
    /// Shredder App that is used for Right Click Menu 'Shred' Action In Windows Explorer
    /// </summary>
    /// <param name="args">Arguments should be passed from windows explorer's right-click menu.</param>
    static void Main(string[] args)
    {
        // The executable is resolved next to this launcher's own base directory, not the working
        // directory, since a shell-started process may run from any folder.
        _QUALERIO_Path = Path.Combine(AppContext.BaseDirectory, SharedGlobals.OOSExecutableName);

        string arguments = CommandLineArgs.BuildFileShredderArguments(args);

        // Only starts the process; the launcher neither waits for it nor checks its exit code.
        Process.Start(new ProcessStartInfo
        {
            FileName = _QUALERIO_Path,
            Arguments = arguments
        });
    }
}
