/*
 * Keeps the set of tasks chosen for execution as their Guids and resolves them through
 * BaseTask.AllTasks whenever MarkedForExecution is read. Every Add overload goes through
 * AddWithoutEvent. That method first keeps TotalEraseTask apart from all other selections, then,
 * unless told to skip the check, asks CheckIfTaskCanBeAddedToExecution whether the task may run,
 * which can raise a question through MessageChannel. Each change ends in SendChangedEvent, which
 * here only resets IsAutomaticCreatedCollection to false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MelsaRa.SafeErase.FunctionNano.Config;
using MelsaRa.SafeErase.WinApp.Function.Task;


namespace MelsaRa.SafeErase.FunctionNano
{
    /// <summary>
    /// Klasse zum Speichern der ausgewählten Tasks
    /// </summary>
    public static class TasksToExecute
    {
        #region Fields

        /// <summary>
        /// Holds Guids in insertion order. A Guid appears at most once, because AddWithoutEvent
        /// checks Contains before adding.
        /// </summary>
        static readonly Collection<Guid> Selected = new Collection<Guid>();
        /// <summary>
        /// Never set to true in this class. Every Add, every Clear and any Remove that actually
        /// removes something reset it to false.
        /// </summary>
        public static bool IsAutomaticCreatedCollection;
        #endregion

        public static int Count
        {
            get { return Selected.Count; }
        }
        #region Methods
        /// <summary>
        /// Gibt die für das Löschen markierten Tasks zurück
        /// </summary>
        public static Collection<BaseTask> MarkedForExecution
        {
            // Builds a new collection on each read, in selection order, so changing the returned
            // collection does not change the selection.
            get
            {
                Collection<BaseTask> result = new Collection<BaseTask>();
                foreach (Guid guid in Selected)
                    result.Add(BaseTask.AllTasks[guid]);
                return result;
            }
        }
        /// <summary>
        /// Markiert einen Task zum Löschen
        /// </summary>
        /// <param name="tasks">die zu löschenden Tasks</param>
        /// <returns>true bei Erfolg, false bei Misserfolg</returns>
        public static bool Add(BaseTask[] tasks)
        {
            // Stops at the first task that is refused. Tasks before it stay selected, the refused
            // task and the rest are not added, and SendChangedEvent still runs. For [A, B, C] with
            // B disabled, A stays selected and C is never tried.
            foreach (var item in tasks)
            {
                if (!AddWithoutEvent(item, false))
                {
                    SendChangedEvent();
                    return false;
                }
            }
            SendChangedEvent();
            return true;
        }
        /// <summary>
        /// Markiert einen Task zum Löschen
        /// </summary>
        /// <param name="task">der zu löschende Task</param>
        /// <param name="ignoreTrialCheck">true, um die Prüfung auf Ausführbarkeit zu überspringen</param>
        /// <returns>true bei Erfolg, false bei Misserfolg</returns>
        public static bool Add(BaseTask task, bool ignoreTrialCheck)
        {
            // With ignoreTrialCheck true, a disabled task is selected without any prompt, and the
            // silent-mode system-drive question is skipped as well.
            bool ret = AddWithoutEvent(task, ignoreTrialCheck);
            SendChangedEvent();
            return ret;
        }

        /// <summary>
        /// Markiert einen Task zum Löschen
        /// </summary>
        /// <param name="task">der zu löschende Task</param>
        /// <returns>true bei Erfolg, false bei Misserfolg</returns>
        public static bool Add(BaseTask task)
        {
            bool ret = AddWithoutEvent(task, false);
            SendChangedEvent();
            return ret;
        }

        /// <summary>
        /// Returns false only when the check refuses the task. Adding a task that is already
        /// selected returns true and leaves the order unchanged.
        /// </summary>
        static bool AddWithoutEvent(BaseTask task, bool ignoreTrialCheck)
        {
            if (TotalEraseTask.Instance != null)
            {
                // Selecting TotalEraseTask drops everything chosen before, and selecting anything
                // while TotalEraseTask is chosen drops TotalEraseTask first, so it is never
                // combined with other tasks. The clearing happens before the check, so a task that
                // is then refused still leaves the selection empty. The whole step is skipped when
                // TotalEraseTask.Instance is null.
                if (task.Id == TotalEraseTask.Instance.Id || Selected.Contains(TotalEraseTask.Instance.Id))
                {
                    // Unlike Clear, this keeps each task's UserSelectedFileSystemObjects and sends
                    // no event.
                    Selected.Clear();
                }
            }

            if ((!ignoreTrialCheck) && (!CheckIfTaskCanBeAddedToExecution(task)))
            {
                return false;
            }

            if (!Selected.Contains(task.Id))
            {
                Selected.Add(task.Id);
            }

            return true;
        }

        /// <summary>
        /// Refuses a disabled task, first showing its ReasonForNotAvailible as a one-button warning
        /// if anyone is listening. In silent mode, it also asks before letting DiskEraseTask erase
        /// a system drive that can only be destroyed offline. In every other case the task passes.
        /// </summary>
        static bool CheckIfTaskCanBeAddedToExecution(BaseTask task)
        {
            // Taskt noch ausführbar
            if (!task.Enabled)
            {
                // With no listeners, the refusal happens without any message.
                if (MessageChannel.QuestionEventListenersExist)
                {
                    MessageChannel.QuestionEventArgs questionEventArgs = new MessageChannel.QuestionEventArgs();
                    questionEventArgs.QuestionParameters.Caption = task.Name == null ? String.Empty : task.Name;
                    questionEventArgs.QuestionParameters.MessageText = task.ReasonForNotAvailible;
                    questionEventArgs.QuestionParameters.ButtonRightText = Resources.Properties.Strings.OK;
                    questionEventArgs.QuestionParameters.ButtonRightResult = Resources.Properties.Strings.OK;
                    questionEventArgs.QuestionParameters.ButtonMiddleText = String.Empty;
                    questionEventArgs.QuestionParameters.ButtonMiddleResult = String.Empty;
                    questionEventArgs.QuestionParameters.ButtonLeftText = String.Empty;
                    questionEventArgs.QuestionParameters.ButtonLeftResult = String.Empty;
                    questionEventArgs.QuestionParameters.MessageIcon = MessageChannel.EIcon.Warning;
                    questionEventArgs.QuestionParameters.DefaultDialogResult = Resources.Properties.Strings.OK;

                    MessageChannel.SendQuestionEvent(questionEventArgs, true);
                }

                return false;
            }
            // Abfragen, ob die Systemplatte gelöscht werden soll, wenn nur MBS-Objekte da sind

            if (task.UserSelectedFileSystemObjects != null)
            {
                foreach (XmlFileSystemObject objectToCheck in task.UserSelectedFileSystemObjects)
                {
                    // All four conditions must hold. Outside silent mode, for other task types, or
                    // for drives that are not the system drive, no question is asked.
                    if (CommandLineArgs.StartInSilentMode && (objectToCheck.IsOnlyDestructableOffline) && (objectToCheck.IsSystemDrive) && (task is DiskEraseTask))
                    {
                        if (MessageChannel.QuestionEventListenersExist)
                        {
                            MessageChannel.QuestionEventArgs questionEventArgs = new MessageChannel.QuestionEventArgs();
                            questionEventArgs.QuestionParameters.Caption = Resources.Properties.Strings.BootDriveForEraseSelectedWarningCaption;
                            questionEventArgs.QuestionParameters.MessageText = Resources.Properties.Strings.BootDriveForEraseSelectedWarning;
                            questionEventArgs.QuestionParameters.ButtonRightText = Resources.Properties.Strings.No;
                            questionEventArgs.QuestionParameters.ButtonRightResult = Resources.Properties.Strings.No;
                            questionEventArgs.QuestionParameters.ButtonMiddleText = Resources.Properties.Strings.Yes;
                            questionEventArgs.QuestionParameters.ButtonMiddleResult = Resources.Properties.Strings.Yes;
                            questionEventArgs.QuestionParameters.ButtonLeftText = String.Empty;
                            questionEventArgs.QuestionParameters.ButtonLeftResult = String.Empty;
                            questionEventArgs.QuestionParameters.MessageIcon = MessageChannel.EIcon.Question;
                            questionEventArgs.QuestionParameters.DefaultDialogResult = Resources.Properties.Strings.OK;

                            // The answer is read from MessageChannel.PressedButtonResult right
                            // after this call and compared with the Yes resource string.
                            MessageChannel.SendQuestionEvent(questionEventArgs, true);

                            // Only Yes allows the task; any other answer refuses it.
                            if (MessageChannel.PressedButtonResult != Resources.Properties.Strings.Yes)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            // In silent mode with nobody to ask, a system drive of this kind is
                            // refused rather than erased.
                            return false;
                        }
                    }
                }
            }

            // Reached when the task is enabled and no system-drive question refused it. A null or
            // empty object list passes straight through.
            return true;
        }

        /// <summary>
        /// Markierung zum Löschen wird zurückgesetzt
        /// </summary>
        public static void Clear()
        {
            // Empties the objects each selected task collected from the user before the selection
            // itself is dropped, so re-selecting a task does not carry over its old objects.
            foreach (Guid guid in Selected)
            {
                var task = BaseTask.AllTasks[guid];
                task.UserSelectedFileSystemObjects?.Clear();
            }
            Selected.Clear();
            SendChangedEvent();
        }
        /// <summary>
        /// Markierung von diesem Task zum Löschen wird aufgehoben
        /// </summary>
        /// <param name="task">der zu entfernende Task</param>
        public static void Remove(BaseTask task)
        {
            // Removing a task that is not selected sends no event and leaves
            // IsAutomaticCreatedCollection unchanged. Unlike Clear, removing a task keeps its
            // selected objects.
            if (!Selected.Contains(task.Id))
                return;

            Selected.Remove(task.Id);
            SendChangedEvent();
        }
        /// <summary>
        /// Versand eines Änderungsevents
        /// </summary>
        private static void SendChangedEvent()
        {
            // Raises no event; its only effect is setting IsAutomaticCreatedCollection to false.
            IsAutomaticCreatedCollection = false;
        }
        #endregion
    }
}
