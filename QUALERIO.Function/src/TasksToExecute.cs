/*
 * Keeps the process-wide selection of tasks to execute as task ids and resolves them to tasks
 * through BaseTask.AllTasks when read. Every add goes through AddWithoutEvent, which keeps
 * TotalEraseTask from being combined with other tasks. Unless told otherwise, it first checks the
 * task, which may ask the user through MessageChannel and block for the answer. Each add, each
 * clear and each successful remove raises Changed and clears IsAutomaticCreatedCollection, so that
 * flag only lasts until the next change.
 */
using System;
using System.Collections.ObjectModel;
using FunctionCore;
using QUALERIO.Function.Task;

namespace QUALERIO.Function
{
    public static class TasksToExecute
    {

        #region Vars

        /// <summary>
        /// Stores ids rather than tasks, in insertion order; AddWithoutEvent keeps duplicates out.
        /// </summary>
        private static readonly Collection<Guid> Selected = new Collection<Guid>();

        /// <summary>
        /// Set by callers; SendChangedEvent puts it back to false on every change made here.
        /// </summary>
        public static bool IsAutomaticCreatedCollection;

        #endregion


        #region Brutto

        /// <summary>
        /// Builds a fresh collection on each read, so changing the returned collection does not
        /// alter the selection.
        /// </summary>
        public static Collection<BaseTask> MarkedForExecution
        {
            get
            {
                Collection<BaseTask> result = new Collection<BaseTask>();
                foreach (Guid taskGuid in Selected)
                {
                    result.Add(BaseTask.AllTasks[taskGuid]);
                }

                return result;
            }
        }

        #endregion


        #region Manipulation

        #region Changed

        public static event EventHandler<EventArgs> Changed;

        #endregion


        #region Add

        /// <summary>
        /// Stops at the first task the check refuses, keeps the tasks already added and still
        /// raises Changed once. For [A, B, C] with B disabled, A stays selected and C is never
        /// tried.
        /// </summary>
        public static bool Add(BaseTask[] tasks)
        {
            foreach (BaseTask task in tasks)
            {
                if (AddWithoutEvent(task, false) == false)
                {
                    SendChangedEvent();
                    return false;
                }
            }
            SendChangedEvent();

            return true;
        }

        /// <summary>
        /// Passing true skips CheckIfTaskCanBeAddedToExecution, so no prompt appears and even a
        /// disabled task is added.
        /// </summary>
        public static bool Add(BaseTask task, bool ignoreTrialCheck)
        {
            bool res = AddWithoutEvent(task, ignoreTrialCheck);
            SendChangedEvent();
            return res;
        }

        public static bool Add(BaseTask task)
        {
            bool res = AddWithoutEvent(task, false);
            SendChangedEvent();
            return res;
        }

        private static bool AddWithoutEvent(BaseTask task, bool ignoreTrialCheck)
        {
            // TotalEraseTask is exclusive: adding it clears the list, and adding anything while it
            // is selected removes it first. Because this runs before the check, a task that is
            // then refused still leaves the list empty.
            if (task.Id == TotalEraseTask.Instance.Id || Selected.Contains(TotalEraseTask.Instance.Id))
                Selected.Clear();

            if (ignoreTrialCheck == false)
            {
                if (CheckIfTaskCanBeAddedToExecution(task) == false)
                    return false;
            }

            // Adding an id that is already present changes nothing but still returns true.
            if (Selected.Contains(task.Id) == false)
                Selected.Add(task.Id);

            return true;
        }

        /// <summary>
        /// Refuses a disabled task after showing its reason. In silent mode, for a DiskEraseTask,
        /// it asks about each selected system drive that can only be erased offline and refuses
        /// unless the answer is Yes or if no listener can be asked.
        /// </summary>
        private static bool CheckIfTaskCanBeAddedToExecution(BaseTask task)
        {
            if (task.Enabled == false)
            {
                if (MessageChannel.QuestionEventListenersExist)
                {
                    MessageChannel.QuestionEventArgs e = new MessageChannel.QuestionEventArgs();
                    e.QuestionParameters.Caption = task.Name;
                    e.QuestionParameters.MessageText = task.ReasonForNotAvailible;
                    e.QuestionParameters.ButtonRightText = Strings.OK;
                    e.QuestionParameters.ButtonRightResult = Strings.OK;
                    e.QuestionParameters.ButtonMiddleText = string.Empty;
                    e.QuestionParameters.ButtonMiddleResult = string.Empty;
                    e.QuestionParameters.ButtonLeftText = string.Empty;
                    e.QuestionParameters.ButtonLeftResult = string.Empty;
                    e.QuestionParameters.MessageIcon = MessageChannel.EIcon.Warning;
                    e.QuestionParameters.DefaultDialogResult = Strings.OK;

                    // Waits for the user to close the message; the answer is not read, and the
                    // task is refused either way.
                    MessageChannel.SendQuestionEvent(e, true);
                }
                return false;
            }

            foreach (XmlFileSystemObject xmlFileSystemObject in task.UserSelectedFileSystemObjects)
            {
                if (Constants.CommandLineArgs.StartInSilentMode && xmlFileSystemObject.IsOnlyDestructableOffline && xmlFileSystemObject.IsSystemDrive && task is DiskEraseTask)
                {
                    if (MessageChannel.QuestionEventListenersExist)
                    {
                        MessageChannel.QuestionEventArgs e = new MessageChannel.QuestionEventArgs();
                        e.QuestionParameters.Caption = Strings.BootDriveForEraseSelectedWarningCaption;
                        e.QuestionParameters.MessageText = Strings.BootDriveForEraseSelectedWarning;
                        e.QuestionParameters.ButtonRightText = Strings.No;
                        e.QuestionParameters.ButtonRightResult = Strings.No;
                        e.QuestionParameters.ButtonMiddleText = Strings.Yes;
                        e.QuestionParameters.ButtonMiddleResult = Strings.Yes;
                        e.QuestionParameters.ButtonLeftText = string.Empty;
                        e.QuestionParameters.ButtonLeftResult = string.Empty;
                        e.QuestionParameters.MessageIcon = MessageChannel.EIcon.Question;
                        e.QuestionParameters.DefaultDialogResult = Strings.OK;

                        MessageChannel.SendQuestionEvent(e, true);
                        // Only Yes lets the task through; any other answer refuses it.
                        if (MessageChannel.PressedButtonResult != Strings.Yes)
                            return false;
                    }
                    else
                        return false;

                }
            }
            return true;
        }

        #endregion


        #region Clear

        /// <summary>
        /// Also empties each selected task's UserSelectedFileSystemObjects before the ids are
        /// dropped, so those tasks keep no chosen items.
        /// </summary>
        public static void Clear()
        {
            foreach (Guid guid in Selected)
            {
                BaseTask.AllTasks[guid].UserSelectedFileSystemObjects.Clear();
            }
            Selected.Clear();
            SendChangedEvent();
        }

        #endregion


        #region Remove

        /// <summary>
        /// Raises Changed only when the id was actually present.
        /// </summary>
        public static void Remove(BaseTask task)
        {
            if (Selected.Contains(task.Id))
            {
                Selected.Remove(task.Id);
                SendChangedEvent();
            }
        }

        #endregion

        /// <summary>
        /// Any change marks the collection as no longer automatically created; handlers receive a
        /// null sender.
        /// </summary>
        private static void SendChangedEvent()
        {
            IsAutomaticCreatedCollection = false;

            if (Changed != null)
                Changed(null, EventArgs.Empty);
        }

        #endregion


        #region Count

        /// <summary>
        /// Counts the stored ids, which matches the size of MarkedForExecution.
        /// </summary>
        public static int Count
        {
            get
            {
                return Selected.Count;
            }
        }

        #endregion

    }
}
