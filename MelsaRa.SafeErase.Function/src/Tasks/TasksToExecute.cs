/*
 * Keeps the user's choice of tasks to run as a static list of task IDs, which are resolved to task
 * objects through BaseTask.AllTasks when read. Every add goes through AddWithoutEvent. It keeps
 * TotalEraseTask apart from other tasks and rejects disabled tasks. In a live session it also
 * rejects disk erase targets on system volumes. Each public change raises CollectionUpdated and
 * clears IsAutomaticCreatedCollection.
 */
using System;
using System.Collections.ObjectModel;
using MelsaRa.UnErase.Engine;
using System.Linq;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.WMI;

namespace MelsaRa.SafeErase.Function.Tasks
{
    public static class TasksToExecute
    {
        public static event EventHandler CollectionUpdated;

        /// <summary>
        /// Holds IDs only. An ID with no entry in AllTasks still counts in Count but is skipped by
        /// MarkedForExecution.
        /// </summary>
        private static readonly Collection<Guid> Selected = new();

        public static bool IsAutomaticCreatedCollection { get; set; }

        public static int Count
        {
            get { return Selected.Count; }
        }

        /// <summary>
        /// Builds a new collection on each read, in selection order, so changing it does not change
        /// the selection.
        /// </summary>
        public static Collection<BaseTask> MarkedForExecution
        {
            get
            {
                var tasksToExecute = new Collection<BaseTask>();
                foreach (var item in Selected)
                {
                    if (BaseTask.AllTasks.TryGetValue(item, out var task))
                    {
                        tasksToExecute.Add(task);
                    }
                }
                return tasksToExecute;
            }
        }

        /// <summary>
        /// Stops at the first rejected task, and tasks added before it stay selected.
        /// CollectionUpdated is raised either way.
        /// </summary>
        public static bool Add(BaseTask[] tasks)
        {

            foreach (var task in tasks)
            {
                if (!AddWithoutEvent(task, false))
                {
                    SendChangedEvent();
                    return false;
                }
            }
            SendChangedEvent();
            return true;
        }

        public static bool Add(BaseTask task)
        {
            var result = AddWithoutEvent(task, false);
            SendChangedEvent();
            return result;
        }

        public static void Remove(BaseTask task)
        {
            // No event is raised when the task was not selected.
            if (!Selected.Contains(task.Id)) return;
            Selected.Remove(task.Id);

            SendChangedEvent();
        }

        public static void Clear()
        {
            // The selected tasks' erase targets are cleared as well, before their IDs are dropped.
            foreach (var selectedTask in Selected)
            {
                if (BaseTask.AllTasks.TryGetValue(selectedTask, out var item))
                {
                    item.UserSelectedEraseTargets?.Clear();
                }
            }
            Selected.Clear();
            SendChangedEvent();
        }

        /// <summary>
        /// Adding a TotalEraseTask empties the selection, and so does adding any task while a
        /// TotalEraseTask is selected. This runs before the enabled check, so a rejected task still
        /// leaves the selection empty, and the tasks' targets are kept, unlike in Clear. Both Add
        /// overloads pass false for ignoreTrialCheck.
        /// </summary>
        private static bool AddWithoutEvent(BaseTask task, bool ignoreTrialCheck)
        {
            if (IsTotalEraseTask(task) || ContainsTotalEraseTask())
            {
                Selected.Clear();
            }

            if (!ignoreTrialCheck && !CheckIfTaskCanBeAddedToExecution(task))
            {
                return false;
            }

            if (!Selected.Contains(task.Id))
            {
                Selected.Add(task.Id);
            }

            return true;
        }

        private static bool CheckIfTaskCanBeAddedToExecution(BaseTask task)
        {
            // Enabled is refreshed first so the decision follows the current settings, not an old
            // value.
            task.UpdateEnabledState();

            if (!task.Enabled)
            {
                Internals.Log?.Info($"Task '{task.Name}' (ID={task.Id}) is disabled and cannot be added to execution.");

                // Optionally inform the user via the message channel, if not in silent mode
                if (!CommandLineArgs.StartInSilentMode && MessageChannel.QuestionEventListenersExist)
                {
                    var q = new MessageChannel.QuestionParameter
                    {
                        Caption = "Task Disabled",
                        MessageText = $"The task '{task.Name}' is currently disabled and cannot be executed.",
                        MessageIcon = MessageChannel.EIcon.Warning,
                        ButtonMiddleText = "OK",
                        ButtonMiddleResult = "OK"
                    };
                    MessageChannel.SendQuestionEvent(new MessageChannel.QuestionEventArgs(q), false);
                }
                return false;
            }

            if (task.UserSelectedEraseTargets != null && IsDiskEraseTask(task))
            {
                // The session counts as live unless SharedConfig.IsFortressMode or
                // SharedConfig.IsBlueCon is set, and only then are system volumes blocked.
                var isLiveSession = (
                    !SharedConfig.IsFortressMode &&
                    !SharedConfig.IsBlueCon
                );

                if (isLiveSession)
                {
                    foreach (var target in task.UserSelectedEraseTargets)
                    {
                        var isSystemVolume = target is PartitionTarget { IsSystemDrive: true } ||
                            target is PartitionTarget { IsOnlyDestructableOffline: true };

                        // A whole disk counts as a system volume when it has any region that can
                        // only be erased offline.
                        if (!isSystemVolume && target is DiskTarget dt)
                        {
                            var offline = ManagedMethods.GetOfflineDeletableRegionsOfDisk(dt.DiskId);
                            isSystemVolume = offline.Count > 0;
                        }

                        if (isSystemVolume)
                        {

                            Internals.Log?.Info("Blocked deletion of system volume in live session: " + target.DisplayName);
                            return false;
                        }
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// Matches the simple class name, so a class named TotalEraseTask in any namespace counts.
        /// </summary>
        private static bool IsTotalEraseTask(BaseTask task)
        {
            return task.GetType().Name == "TotalEraseTask";
        }

        private static bool ContainsTotalEraseTask()
        {
            foreach (var selectedTask in Selected)
            {
                if (BaseTask.AllTasks.TryGetValue(selectedTask, out var item) && IsTotalEraseTask(item))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsDiskEraseTask(BaseTask task)
        {
            return task.GetType().Name == "DiskEraseTask";
        }

        private static void SendChangedEvent()
        {
            // Every change marks the collection as not automatically created, and the event is
            // raised with a null sender.
            IsAutomaticCreatedCollection = false;
            CollectionUpdated?.Invoke(null, EventArgs.Empty);
        }
    }
}
