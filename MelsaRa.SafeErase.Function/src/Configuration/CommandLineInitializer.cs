using MelsaRa.SafeErase.Function.Tasks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelsaRa.SafeErase.Function.Configuration
{
    /// <summary>
    /// Command line initializer for processing command line arguments at application startup.
    /// </summary>
    public static class CommandLineInitializer
    {
        /// <summary>
        /// Parses command line arguments and returns the parse result.
        /// </summary>
        /// <param name="args">Command line arguments passed to the application.</param>
        /// <returns>The parsed command line result containing all extracted arguments.</returns>
        public static CommandLineParseResult ParseArguments(string[] args)
        {
            var result = new CommandLineParseResult
            {
                OriginalCommandLine = string.Join(" ", args)
            };

            try
            {
                string? pathString = null;

                for (int i = 0; i < args.Length; i++)
                {
                    string arg = args[i];

                    // Skip first arg (executable path)
                    if (i == 0)
                        continue;

                    // Parse known flags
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
                    }
                    else if (arg.Equals("/COMPAT", StringComparison.OrdinalIgnoreCase))
                    {
                        result.CompatMode = true;
                    }
                    else
                    {
                        // Everything else is paths (preserve full path with spaces)
                        pathString = arg;
                    }
                }

                // Parse and split paths by pipe delimiter
                if (!string.IsNullOrEmpty(pathString))
                {
                    // Left as an empty array when no path argument is given.
                    result.FilePaths = ParseFilePaths(pathString);
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = "Failed to parse command-line arguments: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Parses file paths from pipe-delimited string.
        /// </summary>
        /// <param name="pathString">The pipe-delimited path string.</param>
        /// <returns>Array of cleaned file paths.</returns>
        private static string[] ParseFilePaths(string pathString)
        {
            if (string.IsNullOrEmpty(pathString))
                return Array.Empty<string>();

            // Split by pipe delimiter
            string[] paths = pathString.Split('|', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => !string.IsNullOrEmpty(p))
                .ToArray();

            return paths;
        }

        /// <summary>
        /// Creates and configures tasks based on parsed command line arguments.
        /// </summary>
        /// <param name="parseResult">The parse result from ParseArguments.</param>
        /// <returns>List of tasks to be added to the task manager.</returns>
        public static List<BaseTask> CreateTasksFromArguments(CommandLineParseResult parseResult)
        {
            var tasks = new List<BaseTask>();

            // A failed parse makes no tasks, even when flags were set before the failure.
            if (!parseResult.Success)
                return tasks;

            try
            {
                // Create recycler emptying task
                if (parseResult.WipeRecycler)
                {
                    tasks.Add(DeleteRecyclerTask.Instance);
                }

                // Create file/folder deletion task if paths are provided
                if (parseResult.FileShredder && parseResult.FilePaths.Length > 0)
                {
                    var deleteFilesFoldersTask = CreateDeleteFilesFoldersTask(parseResult.FilePaths);
                    if (deleteFilesFoldersTask != null)
                    {
                        tasks.Add(deleteFilesFoldersTask);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while building the tasks is only logged, and the tasks made before it
                // are still returned.
                ServiceInterface.WriteToLog("CommandLineInitializer: Failed to create tasks: " + ex.Message);
            }

            return tasks;
        }

        /// <summary>
        /// Creates and configures a DeleteFilesFoldersTask with specified paths.
        /// </summary>
        /// <param name="filePaths">Array of file or folder paths to delete.</param>
        /// <returns>Configured DeleteFilesFoldersTask or null if no valid paths.</returns>
        private static DeleteFilesFoldersTask? CreateDeleteFilesFoldersTask(string[] filePaths)
        {
            // Filter out empty paths and validate existence
            List<string> validPaths = new List<string>();
            foreach (string path in filePaths)
            {
                if (string.IsNullOrEmpty(path))
                    continue;

                // A root, device path or protected folder is refused even when it exists.
                if (!CommandLinePaths.IsUsable(path))
                {
                    ServiceInterface.WriteToLog("CommandLineInitializer: Path is not fully qualified or a root: " + path);
                    continue;
                }

                // Paths that do not exist are logged and left out, so the task gets only entries
                // that existed when checked.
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
                return null;
            }

            // Get DeleteFilesFoldersTask instance
            var task = DeleteFilesFoldersTask.Instance;
            if (task == null)
            {
                ServiceInterface.WriteToLog("CommandLineInitializer: Failed to get DeleteFilesFoldersTask instance");
                return null;
            }

            // Add each path to the task's selected objects
            task.AddObjectNamesToSelectedObjects(validPaths.ToArray(), skipConfirm: true);

            // Verify something was added
            if (task.UserSelectedEraseTargets?.Count > 0)
            {
                return task;
            }
            else
            {
                ServiceInterface.WriteToLog("CommandLineInitializer: No objects were added to DeleteFilesFoldersTask");
                return null;
            }
        }
    }
}
