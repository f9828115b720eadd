using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.SafeErase.Function.Configuration
{
    /// <summary>
    /// Utility for command line argument parsing and handling.
    /// This class provides centralized management for command-line argument processing.
    /// </summary>
    public static class CommandLineArgs
    {
        /// <summary>
        /// Gets the ping command line argument identifier.
        /// </summary>
        public static string PingCommandLineArgument { get; set; } = "/PING";

        /// <summary>
        /// Gets the restart command line argument identifier.
        /// </summary>
        public static string RestartCommandLineArgument { get; set; } = "/RESTART";

        /// <summary>
        /// Gets the install command line argument identifier.
        /// </summary>
        public static string InstallCommandLineArgument { get; set; } = "/INSTALL";

        /// <summary>
        /// Gets the uninstall command line argument identifier.
        /// </summary>
        public static string UninstallCommandLineArgument { get; set; } = "/UNINSTALL";

        /// <summary>
        /// Gets the compatibility mode command line argument identifier.
        /// </summary>
        public static string CompatCommandLineArgument { get; set; } = "/COMPAT";

        /// <summary>
        /// Gets the start service command line argument identifier.
        /// </summary>
        public static string StartServiceCommandLineArgument { get; set; } = "/STARTSVC";

        /// <summary>
        /// Gets a value indicating whether the command line arguments were parsed successfully.
        /// </summary>
        public static bool Success { get; private set; }

        /// <summary>
        /// Gets a value indicating whether recycler wiping is enabled.
        /// </summary>
        public static bool RecyclerWiping { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the application should start in silent mode.
        /// </summary>
        public static bool StartInSilentMode { get; private set; }

        /// <summary>
        /// Gets a value indicating whether analysis should be performed on start.
        /// </summary>
        public static bool DoAnalyseOnStart { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the application was started from the file shredder functionality.
        /// </summary>
        public static bool StartedFromFileShredder { get; private set; }

        /// <summary>
        /// Gets a value indicating whether compatibility mode is enabled.
        /// </summary>
        public static bool CompatMode { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the service should be started.
        /// </summary>
        public static bool StartService { get; private set; }

        /// <summary>
        /// Gets the command line string used to start the application.
        /// </summary>
        public static string StartCmdLine { get; private set; }

        /// <summary>
        /// Gets the working directory of the application.
        /// </summary>
        public static string WorkingDirectory { get; private set; }

        /// <summary>
        /// Gets a value indicating whether installation was requested.
        /// </summary>
        public static bool Install { get; private set; }

        /// <summary>
        /// Gets a value indicating whether uninstallation was requested.
        /// </summary>
        public static bool Uninstall { get; private set; }

        /// <summary>
        /// Gets the silent mode command line argument identifier.
        /// </summary>
        private static string SilentModeCommandLineArgument { get; set; } = "/SILENT";

        /// <summary>
        /// Gets the file shredder command line argument identifier.
        /// </summary>
        private static string FileShredderCommandLineArgument { get; set; } = "/FILE";
        /// <summary>
        /// Gets the empty trash command line argument identifier.
        /// </summary>
        private static string EmptyTrashCommandLineArgument { get; set; } = "/EMPTYREC";

        /// <summary>
        /// Gets the do analyze on start command line argument identifier.
        /// </summary>
        private static string DoAnalyseOnStartCommandLineArgument { get; set; } = "/DOANALYZEONSTART";

        /// <summary>
        /// Resets the file shredder and silent mode flags to their default values.
        /// </summary>
        public static void ResetArgs()
        {
            StartedFromFileShredder = false;
            StartInSilentMode = false;
        }

        /// <summary>
        /// Parses and sets command line arguments from the provided argument list.
        /// </summary>
        /// <param name="argList">The collection of command line arguments to parse.</param>
        public static void SetArgs(IEnumerable<string> argList)
        {
            Success = true;
            // Count() and ElementAt() walk the sequence each time, so a lazily built sequence is
            // enumerated again on every step.
            for (int i = 0; i < argList.Count(); i++)
            {
                string arg = argList.ElementAt(i);
                // The first element is treated as the program path, whatever its text.
                if (i == 0 && arg != null)
                {
                    // Lower-cased, and .dll swapped for .exe, so it names the host executable.
                    StartCmdLine = arg.ToLower().Replace(".dll", ".exe");
                    WorkingDirectory = AppContext.BaseDirectory;
                }
                else if (arg == null)
                {
                    // A null entry is ignored instead of ending the parse as unknown.
                    continue;
                }
                else if (arg.Equals(SilentModeCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                {
                    StartInSilentMode = true;
                }
                else if (arg.Equals(EmptyTrashCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                {
                    RecyclerWiping = true;
                }
                else if (arg.Equals(DoAnalyseOnStartCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                {
                    DoAnalyseOnStart = true;
                }
                else if (arg.Equals(FileShredderCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                {
                    StartedFromFileShredder = true;
                }
                else if (arg.Equals(CompatCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                {
                    CompatMode = true;
                }
                else if (arg.Equals(StartServiceCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                {
                    StartService = true;
                }
                else if (arg.Equals(InstallCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                {
                    Install = true;
                }
                else if (arg.Equals(UninstallCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                {
                    Uninstall = true;
                }
                else
                {
                    // The first unknown switch stops the parse; switches after it are not read,
                    // and the flags already set stay set.
                    Success = false;
                    return;
                }
            }
        }
    }
}
