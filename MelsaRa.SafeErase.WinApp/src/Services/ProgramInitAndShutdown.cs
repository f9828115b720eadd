using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.Services
{
    internal static class ProgramInitAndShutdown
    {
        #region program settings and actions

        /// <summary>
        /// Initializes the application when launched with a command-line switch (e.g., /WIPERECYCLER, /FILESHREDDER)
        /// or programmatically with boolean flags.
        /// Creates the tasks from the parsed arguments and adds them to the execution queue.
        /// </summary>
        /// <param name="wipeRecycler">True to enable recycler wiping task</param>
        /// <param name="fileShredder">True to enable file shredding task</param>
        /// <returns>True if command-line arguments were successfully parsed and tasks were added to execution queue</returns>
        internal static bool InitActionsFromCommandLine(bool wipeRecycler, bool fileShredder)
        {
            // Questions raised while parsing or creating tasks are shown as dialogs. The finally
            // block unsubscribes on every return path, including failures.
            MessageChannel.QuestionEvent += MessageChannel_QuestionEvent;

            try
            {
                // Step 1: Parse command-line arguments and validate
                CommandLineParseResult result = CommandLineInitializer.ParseArguments(Environment.GetCommandLineArgs());

                // Step 2: Set programmatic flags (these override command-line parsing results)
                if (wipeRecycler) { result.WipeRecycler = true; }
                // The flags can only switch tasks on; they never clear what the command line set.
                // They are applied before the Success check, so a failed parse still returns
                // false.
                if (fileShredder) { result.FileShredder = true; }

                // Step 3: Validate parsing succeeded
                if (!result.Success)
                {
                    ServiceInterface.WriteToLog($"ProgramInitAndShutdown: Command-line parsing failed: {result.ErrorMessage}");
                    return false;
                }

                // Step 4: Create all task instances from parse results
                List<BaseTask> tasks = CommandLineInitializer.CreateTasksFromArguments(result);

                // Nothing is added to the queue when no task was created.
                if (tasks.Count == 0)
                {
                    ServiceInterface.WriteToLog("ProgramInitAndShutdown: No tasks created from command-line arguments");
                    return false;
                }

                // Step 5: Add all tasks to execution queue
                bool success = TasksToExecute.Add(tasks.ToArray());

                if (success) {
                    ServiceInterface.WriteToLog($"ProgramInitAndShutdown: Successfully added {tasks.Count} task(s) to execution queue");
                }
                else {
                    ServiceInterface.WriteToLog("ProgramInitAndShutdown: Failed to add tasks to execution queue");
                }

                return success;
            }
            catch (Exception ex)
            {
                // Only the message is logged; the stack trace is not.
                ServiceInterface.WriteToLog($"ProgramInitAndShutdown: Initialization failed: {ex.Message}");
                return false;
            }
            finally
            {
                MessageChannel.QuestionEvent -= MessageChannel_QuestionEvent;
            }
        }

        private static void MessageChannel_QuestionEvent(object sender, MessageChannel.QuestionEventArgs e) {
            // Queued to the UI dispatcher, so this handler returns before the user answers. A
            // dialog queued before the unsubscribe still appears.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                var efor = new ThreeButtonMessageBox(e.QuestionParameters);
                efor.ShowDialog();

                // Shuts the application down only in silent mode and only for Abort. The check
                // compares the pressed button against the localized Abort text.
                if (CommandLineArgs.StartInSilentMode && MessageChannel.PressedButtonResult == Strings.Abort)
                {
                    Application.Current.Shutdown();
                }
            }));
        }
        #endregion

    }
}
