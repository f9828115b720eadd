/*
 * Two static parsers read the program's command line. CommandLineArgs keeps process-wide switch
 * state in static properties that SetArgs fills in one pass, and it also builds command lines for
 * relaunching, quoting each argument by the Windows rules and normalizing drive lists.
 * CommandLineInitializer reads the same arguments a second time into a CommandLineParseResult,
 * taking the erase paths from /FILE, a bare argument or a hash-checked context menu list file.
 * CreateTasksFromArguments then turns that result into recycler and file erase tasks. Both parsers
 * skip the first argument and the launch origin and confirmation markers, and both let /FREESPACE
 * consume a following drive list.
 */
using System.Linq.Expressions;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Resources;

namespace MelsaRa.SafeErase.Function.Configuration
{
    /// <summary>
    /// State is static and shared by the whole process. SetArgs resets Success, PrepareUninstall
    /// and MaintenanceToken itself, and it only ever sets the other flags to true. ResetArgs clears
    /// three of them.
    /// </summary>
    public static class CommandLineArgs
    {
        /// <summary>
        /// True after SetArgs unless it met an unsupported argument.
        /// </summary>
        public static bool Success { get; private set; }
        public static bool RecyclerWiping { get; private set; }
        public static bool StartInSilentMode { get; private set; }
        public static bool DoAnalyseOnStart { get; private set; }
        public static bool StartedFromFileShredder { get; private set; }
        public static bool CompatMode { get; private set; }
        public static bool StartService { get; private set; }
        public static string StartCmdLine { get; private set; }
        public static string WorkingDirectory { get; private set; }
        /// <summary>
        /// The switch spellings below are settable, and SetArgs and BuildRestartArguments compare
        /// against their current values. ParseArguments uses these properties only for /STARTSVC
        /// and /FREESPACE and fixed literals for the other switches.
        /// </summary>
        public static string PingCommandLineArgument { get; set; } = "/PING";
        public static string RestartCommandLineArgument { get; set; } = "/RESTART";

        public static string InstallCommandLineArgument { get; set; } = "/INSTALL";
        public static string UninstallCommandLineArgument { get; set; } = "/UNINSTALL";
        public static bool Install { get; private set; }
        public static bool Uninstall { get; private set; }

        /// <summary>
        /// Set by /PREPAREUNINSTALL, accepted with or without a token.
        /// </summary>
        public static bool PrepareUninstall { get; private set; }
        /// <summary>
        /// The token given after "/PREPAREUNINSTALL:", null without one.
        /// </summary>
        public static string MaintenanceToken { get; private set; }
        public static string CompatCommandLineArgument { get; set; } = "/COMPAT";
        public static string StartServiceCommandLineArgument { get; set; } = "/STARTSVC";
        public static string PrepareUninstallCommandLineArgument { get; set; } = "/PREPAREUNINSTALL";
        public static string FreeSpaceCommandLineArgument { get; set; } = "/FREESPACE";
        private static string SilentModeCommandLineArgument { get; set; } = "/SILENT";
        private static string FileShredderCommandLineArgument { get; set; } = "/FILE";
        private static string EmptyTrashCommandLineArgument { get; set; } = "/EMPTYREC";
        private static string DoAnalyseOnStartCommandLineArgument { get; set; } = "/DOANALYZEONSTART";

        /// <summary>
        /// Drives given after /FREESPACE. Drive letters are normalized and there
        /// are no duplicates.
        /// </summary>
        public static IReadOnlyList<string> FreeSpaceVolumes { get; private set; }

        /// <summary>
        /// Splits and normalizes a drive letter list. Separators are '|' and ';'.
        /// </summary>
        public static IReadOnlyList<string> ParseVolumeList(string? volumes)
        {
            // Null, empty or whitespace input gives an empty list rather than null, so a
            // /FREESPACE with no list still leaves FreeSpaceVolumes non-null.
            if (string.IsNullOrWhiteSpace(volumes)) return Array.Empty<string>();

            List<string> result = new List<string>();
            // Example: c:|d:\ ; C: splits into c:, d:\ and C:, which normalize to C:, D:, C:. The
            // case-insensitive Distinct keeps the first of each, giving C: and D: in input order.
            // Entries that normalize to nothing, such as a lone pair of quotes, are dropped.
            result.AddRange(volumes.Split(new[] { '|', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                       .Select(NormalizeVolume).Where(volume => volume.Length > 0)
                       .Distinct(StringComparer.OrdinalIgnoreCase));
            return result;
        }

        /// <summary>
        /// Accepts '\' at the end, case differences and lower case letters, so the
        /// same drive is one drive everywhere. Text that is not a drive letter is
        /// passed through.
        /// </summary>
        public static string NormalizeVolume(string volume)
        {
            // Trims whitespace, then surrounding double quotes, then trailing backslashes, so "
            // d:\ " becomes d: and then D:. C:\Temp\ becomes C:\Temp and keeps its case, because
            // only a two-character letter-colon form is rewritten.
            string normalized = volume.Trim().Trim('"').TrimEnd('\\');
            return normalized.Length == 2 && char.IsLetter(normalized[0]) && normalized[1] == ':'
                 ? $"{char.ToUpperInvariant(normalized[0])}:"
                 : normalized;
        }

        /// <summary>
        /// What an instance re-launches itself with. The service and compat markers
        /// are put first and are not repeated from the arguments.
        /// </summary>
        public static string BuildRestartArguments(IEnumerable<string> arguments, bool restartService, bool useCompatMode)
        {
            // Example: the arguments /STARTSVC, X, /compat with restartService false and
            // useCompatMode true give /COMPAT X. /STARTSVC is dropped from the arguments even when
            // it is not put in front, but /COMPAT is dropped only when it is.
            List<string> parts = new List<string>();
            if (restartService) parts.Add(StartServiceCommandLineArgument);
            if (useCompatMode) parts.Add(CompatCommandLineArgument);

            parts.AddRange(arguments.Where(arg =>
                !arg.Equals(StartServiceCommandLineArgument, StringComparison.OrdinalIgnoreCase) &&
                (!useCompatMode || !arg.Equals(CompatCommandLineArgument, StringComparison.OrdinalIgnoreCase))).ToList());
            return BuildCommandLine(parts);
        }

        /// <summary>
        /// All arguments, each one quoted exactly like the Windows parser reads
        /// them back, so paths with spaces and paths that end in '\' survive.
        /// </summary>
        public static string BuildCommandLine(IEnumerable<string> arguments)
        {
            // Each argument is quoted on its own and joined with single spaces. An empty sequence
            // gives an empty string.
            return string.Join(" ", arguments.Select(QuoteArgument));
        }

        /// <summary>
        /// Starting the file eraser on files or folders: how paths are passed
        /// around, starting it, and before an elevation relaunch.
        /// </summary>
        public static string BuildFileShredderArguments(IEnumerable<string> paths, string? requester = null)
        {
            return BuildCommandLine(FileShredderArguments(paths, requester));
        }

        public static string[] FileShredderArguments(IEnumerable<string> paths, string? requester)
        {
            // The paths are joined with '|' into one argument after /SILENT and /FILE. That is the
            // form SetArgs and ParseArguments expect: they take the argument after /FILE as the
            // path list, and ParseFilePaths splits it on '|'. Paths that look like an origin or
            // confirmation marker are left out, and the array is then passed with the requester to
            // LaunchOrigin.ForRestart.
            return LaunchOrigin.ForRestart([SilentModeCommandLineArgument, FileShredderCommandLineArgument,
                                            string.Join("|", paths.Where(path => !LaunchOrigin.IsOriginArgument(path) && !ConfirmedErase.IsConfirmedArgument(path)))],
                                           requester);
        }

        /// <summary>
        /// Makes one Windows command line argument out of one value.
        ///
        /// Rules are the ones the Windows parser uses.
        /// </summary>
        public static string QuoteArgument(string argument)
        {
            // A non-empty value without space, tab, newline, vertical tab or double quote is
            // returned unchanged. An empty string falls through and becomes "", so it still counts
            // as one argument.
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return argument;
            }

            System.Text.StringBuilder result = new System.Text.StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in argument)
            {
                // Backslashes are counted rather than written, because how many to write depends
                // on what follows them.
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }

                // Backslashes are only special in front of a '"' and before the
                // ending quote, so everywhere else they are written as they are.
                result.Append('\\', ch == '"' ? (backslashes * 2) + 1 : backslashes);
                // Example: the value a\"b is written as "a\\\"b". The one backslash before the
                // quote becomes two, plus one more to escape the quote, and the parser reads back
                // a\"b.
                result.Append(ch);
                // The run of backslashes has been written, so counting starts over.
                backslashes = 0;
            }

            // Trailing backslashes are doubled because the closing quote follows them. C:\My Dir\
            // becomes "C:\My Dir\\", which reads back as C:\My Dir\ instead of the last backslash
            // escaping the quote.
            result.Append('\\', backslashes * 2);
            result.Append('"');
            return result.ToString();
        }

        /// <summary>
        /// Clears only the file shredder, silent and free space state. Success and the other flags
        /// keep their values.
        /// </summary>
        public static void ResetArgs()
        {
            StartedFromFileShredder = false;
            StartInSilentMode = false;
            FreeSpaceVolumes = null;
        }

        public static void SetArgs(IEnumerable<string> argList)
        {
            // Success is set false only by an unsupported argument. The uninstall token is cleared
            // so that a call without /PREPAREUNINSTALL does not keep an earlier token.
            Success = true;
            PrepareUninstall = false;
            MaintenanceToken = null;

            // The body advances i itself for /FILE and /FREESPACE to consume their value argument.
            for (int i = 0; i < argList.Count(); i++)
            {
                string arg = argList.ElementAt(i);
                // A null first argument is not taken as the executable; it falls into the else
                // branch and is skipped by the null check there.
                if (i == 0 && arg != null)
                {
                    //The first argument is always the executable file name
                    StartCmdLine = arg.ToLower().Replace(".dll", ".exe");
                    // This is the application's base directory, not the process current directory.
                    WorkingDirectory = AppContext.BaseDirectory;
                }
                else
                {
                    if (arg == null)
                    {
                        continue;
                    }

                    // Matching uses CurrentCultureIgnoreCase here, except /PREPAREUNINSTALL, which
                    // uses OrdinalIgnoreCase.
                    if (arg.Equals(SilentModeCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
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
                    else if (arg.Equals(FileShredderCommandLineArgument, StringComparison.CurrentCultureIgnoreCase) ||
                             ContextMenuFileList.IsListArgument(arg) || ContextMenuFileList.IsHashArgument(arg))
                    {
                        // A list or hash argument also marks a shredder start but carries its
                        // value after its own prefix, so only the bare /FILE consumes the next
                        // argument. /FILE is tested before the marker check below, so a path list
                        // that itself starts with a marker prefix is consumed as paths.
                        StartedFromFileShredder = true;
                        //skip the paths
                        if (arg.Equals(FileShredderCommandLineArgument, StringComparison.CurrentCultureIgnoreCase) && i + 1 < argList.Count()) i++;
                    }
                    else if (LaunchOrigin.IsOriginArgument(arg) || ConfirmedErase.IsConfirmedArgument(arg))
                    {
                        // Markers are skipped without failing the parse.
                        continue;
                    }
                    else if (arg.Equals(CompatCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                    {
                        CompatMode = true;
                    }
                    else if (arg.Equals(StartServiceCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                    {
                        StartService = true;
                    }
                    else if (arg.Equals(FreeSpaceCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Drive letters are not started with '/', so the next argument is
                        // the list only when it is not a switch.
                        string? next = i + 1 < argList.Count() ? argList.ElementAt(i + 1) : null;
                        // Example: /FREESPACE C:|D: /SILENT consumes C:|D: and gives C: and D:.
                        // /FREESPACE /SILENT leaves /SILENT to be parsed next and sets an empty
                        // list.
                        if (next is not null && !next.StartsWith('/'))
                        {
                            i++;
                        }
                        else
                        {
                            next = null;
                        }
                        // FreeSpaceVolumes is null when /FREESPACE was never seen or after
                        // ResetArgs. When it was seen without a list, it is an empty list.
                        FreeSpaceVolumes = ParseVolumeList(next);
                    }
                    else if (arg.Equals(InstallCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                    {
                        Install = true;
                    }
                    else if (arg.Equals(UninstallCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                    {
                        Uninstall = true;
                    }
                    else if (arg.Equals(PrepareUninstallCommandLineArgument, StringComparison.OrdinalIgnoreCase) ||
                             arg.StartsWith(PrepareUninstallCommandLineArgument + ":", StringComparison.OrdinalIgnoreCase))
                    {
                        PrepareUninstall = true;
                        // The token is everything after the colon: /PREPAREUNINSTALL:abc gives
                        // abc, while /PREPAREUNINSTALL and a bare /PREPAREUNINSTALL: give null.
                        // /PREPAREUNINSTALLX matches neither test.
                        MaintenanceToken = arg.Length > PrepareUninstallCommandLineArgument.Length + 1
                            ? arg.Substring(PrepareUninstallCommandLineArgument.Length + 1) : null;
                    }
                    else
                    {
                        // The first unsupported argument ends parsing. Switches after it are not
                        // applied, and flags set before it stay set.
                        Success = false;
                        break; // the arguments are not supported
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds a CommandLineParseResult from the raw arguments and turns it into tasks, holding no
    /// state of its own.
    /// </summary>
    public static class CommandLineInitializer
    {
        public static CommandLineParseResult ParseArguments(string[] args)
        {
            // The arguments, the executable included, are joined with spaces and no quoting, so
            // this string cannot be split back into the same arguments when one contains a space.
            CommandLineParseResult result = new CommandLineParseResult
            {
                OriginalCommandLine = string.Join(" ", args)
            };

            try
            {
                // These stay null unless an argument sets them, and the choice after the loop
                // depends on which ones are still null.
                string filePathString = null!;

                string chosenFilePathString = null!;

                string fileListSha256Hex = null!;

                for (int i = 0; i < args.Length; i++)
                {
                    string arg = args[i];

                    // Skip the first argument (program path)
                    if (i == 0) continue;

                    // Parse known command-line options
                    if (arg.Equals("/SILENT", StringComparison.OrdinalIgnoreCase))
                    {
                        result.IsSilentMode = true;
                    }
                    else if (arg.Equals("/EMPTYREC", StringComparison.OrdinalIgnoreCase))
                    {
                        result.WipeRecycler = true;
                    }
                    else if (arg.Equals("/DOANALYZEONSTART", StringComparison.OrdinalIgnoreCase))
                    {
                        result.DoAnalyseOnStart = true;
                    }
                    else if (arg.Equals("/FILE", StringComparison.OrdinalIgnoreCase))
                    {
                        result.FileShredder = true;
                        //Next argument is path of the files
                        if (i + 1 < args.Length)
                        {
                            // /FILE takes the next argument as its path list even when it starts
                            // with '/'. As the last argument, /FILE sets the switch with no paths.
                            chosenFilePathString = args[++i];
                        }
                    }
                    else if (arg.Equals(CommandLineArgs.StartServiceCommandLineArgument, StringComparison.OrdinalIgnoreCase) ||
                             LaunchOrigin.IsOriginArgument(arg) || ConfirmedErase.IsConfirmedArgument(arg))
                    {
                        continue; //service restart marker
                    }
                    else if (arg.Equals("/COMPAT", StringComparison.OrdinalIgnoreCase))
                    {
                        result.CompatMode = true;
                    }
                    else if (arg.Equals(CommandLineArgs.FreeSpaceCommandLineArgument, StringComparison.OrdinalIgnoreCase))
                    {
                        //The drive letters are handled in CommandLineArgs, they are not tasks
                        if (i + 1 < args.Length && !args[i + 1].StartsWith('/'))
                        {
                            i++;
                        }
                    }
                    else if (ContextMenuFileList.IsListArgument(arg))
                    {
                        //The shell extension wrote this file
                        result.FileListPath = arg.Substring(ContextMenuFileList.ListPrefix.Length).Trim('"');
                    }
                    else if (ContextMenuFileList.IsHashArgument(arg))
                    {
                        // Only the digest is kept; it is used after the loop when a list path was
                        // given. The last hash argument wins.
                        fileListSha256Hex = arg.Substring(ContextMenuFileList.HashPrefix.Length);
                    }
                    else
                    {
                        //Any other argument is file paths
                        filePathString = arg;
                    }
                }

                // One path source is used: the /FILE value or the last bare argument. With only
                // /FILE X the result is X, with only a bare Y it is Y, and with both it is null,
                // so neither is parsed. Any argument the loop does not list, such as /INSTALL,
                // counts as a bare argument.
                string filePathObject = chosenFilePathString == null || filePathString == null
                    ? chosenFilePathString ?? filePathString
                    : null;

                // A list file wins over both path strings and turns FileShredder on by itself.
                // Read returns an empty list when its location, hash, size or read checks fail, so
                // FilePaths can be empty while FileShredder is set.
                if (result.FileListPath != null)
                {
                    result.FileShredder = true;
                    result.FilePaths = ContextMenuFileList.Read(result.FileListPath, fileListSha256Hex).ToArray();
                }
                else if (!string.IsNullOrEmpty(filePathObject))
                {
                    // A bare path without /FILE fills FilePaths but leaves FileShredder false, and
                    // CreateTasksFromArguments uses paths only when FileShredder is set.
                    result.FilePaths = ParseFilePaths(filePathObject);
                }

                // Reached only when nothing above threw; the catch turns any exception into
                // Success false with its message.
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = "Failed to parse command-line arguments: " + ex.Message;
            }

            return result;
        }

        private static string[] ParseFilePaths(string pathString)
        {
            if (string.IsNullOrEmpty(pathString))
            {
                return [];
            }

            // Example: C:\a| C:\b|| gives C:\a and C:\b. Only leading whitespace is trimmed, so
            // trailing spaces stay part of a path, and entries that were only spaces are dropped.
            return pathString.Split('|', StringSplitOptions.RemoveEmptyEntries)
                             .Select(p => p.TrimStart())
                             .Where(p => !string.IsNullOrEmpty(p))
                             .ToArray();
        }

        public static List<BaseTask> CreateTasksFromArguments(CommandLineParseResult parseResult)
        {
            List<BaseTask> result = new List<BaseTask>();

            // A failed parse yields an empty list, not a partial one.
            if (!parseResult.Success)
            {
                return result;
            }

            try
            {
                if (parseResult.WipeRecycler)
                {
                    // The recycler task is added before the file task, so it comes first in the
                    // returned list.
                    result.Add(DeleteRecyclerTask.Instance);
                }

                if (parseResult.FileShredder && parseResult.FilePaths.Length > 0)
                {
                    // Create DeleteFilesFoldersTask with selected objects
                    DeleteFilesFoldersTask filesFoldersTask = CreateDeleteFilesFoldersTask(parseResult.FilePaths);
                    if (filesFoldersTask != null)
                    {
                        result.Add(filesFoldersTask);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged, and any tasks added before it are still returned.
                ServiceInterface.WriteToLog("CommandLineInitializer: Failed to create tasks: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Creates a DeleteFilesFoldersTask for the given paths.
        /// </summary>
        private static DeleteFilesFoldersTask CreateDeleteFilesFoldersTask(string[] filePaths)
        {
            List<string> validPaths = new List<string>();

            // Validate paths exist
            foreach (string path in filePaths)
            {
                if (string.IsNullOrEmpty(path))
                {
                    continue;
                }

                // IsUsable refuses a path that is blank, contains a double quote, is not fully
                // qualified, or is a device path, a drive root or a protected location. This
                // happens before the file system is touched.
                if (!CommandLinePaths.IsUsable(path))
                {
                    ServiceInterface.WriteToLog("CommandLineInitializer: Path is not fully qualified or a root: " + path);
                    continue;
                }

                // A path that is neither an existing file nor an existing directory is logged and
                // dropped, and the remaining paths still go ahead.
                if (File.Exists(path) || Directory.Exists(path))
                {
                    validPaths.Add(path);
                }
                else
                {
                    ServiceInterface.WriteToLog("CommandLineInitializer: Path does not exist: " + path);
                }
            }

            if (validPaths.Count == 0)
            {
                ServiceInterface.WriteToLog("CommandLineInitializer: No valid file paths found");
                // Null tells CreateTasksFromArguments to add no file task.
                return null;
            }

            // Get or create the DeleteFilesFoldersTask instance
            var filesFoldersTask = DeleteFilesFoldersTask.Instance;
            // A null instance is logged, and no file task is made.
            if (filesFoldersTask == null)
            {
                ServiceInterface.WriteToLog("CommandLineInitializer: Failed to get DeleteFilesFoldersTask instance");
                return null;
            }

            // Add paths to the task
            filesFoldersTask.AddObjectNamesToSelectedObjects(validPaths.ToArray(), true);

            // Verify that objects were actually added
            if (filesFoldersTask.UserSelectedEraseTargets?.Count > 0)
            {
                // Returned only when UserSelectedEraseTargets ends up non-empty. A null collection
                // fails the ?. comparison and counts as empty.
                return filesFoldersTask;
            }

            ServiceInterface.WriteToLog("CommandLineInitializer: No objects were added to DeleteFilesFoldersTask");
            return null;
        }
    }
}
