/*
 * Builds one shared task that groups the generic temporary internet data tasks; its ChildTasks
 * come from XmlPrograms.ToTaskList for XmlProgramType.GenericTempInternetData. Instance and Create
 * both build and register it once under guid, guarded by inProgress, and set Enabled through
 * UpdateEnabledState. Create also points each child's Parent at this task. The two
 * GetInternetFilesTasksOfType overloads copy the child list into a new Collection, either whole or
 * filtered by InternetFileType.
 */
using System;
using System.Collections.ObjectModel;

using FunctionCore;
using System.Collections.Generic;

namespace QUALERIO.Function.Task {
    [Serializable]
    public class DeleteInternetFilesTask : FunctionCore.BaseTask {
        private static DeleteInternetFilesTask _instance;
        /// <summary>
        /// Set during construction so that a read of Instance in the middle of a build does not
        /// start a second one.
        /// </summary>
        private static bool inProgress;

        public static DeleteInternetFilesTask Instance {
            get {
                if (_instance == null && !inProgress) {
                    {
                        inProgress = true;
                        _instance = new DeleteInternetFilesTask {
                            Id = guid,
                            Name = Strings.DeleteTempInternetFilesTaskName,
                            NameForAnalyser = string.Empty,
                            Description = Strings.DeleteTempInternetFilesTaskDescription,
                            ChildTasks = FunctionCore.XmlPrograms.ToTaskList(XmlProgramType.GenericTempInternetData),
                            IsNotAvailibleInBlueCon = true
                        };
                        // UpdateEnabledState goes through Instance. Because _instance is already
                        // set, that read returns it without rebuilding and clears inProgress
                        // before registration.
                        _instance.UpdateEnabledState();
                        FunctionCore.BaseTask.AllTasks.Add(guid, _instance);
                    }

                }
                inProgress = false;
                return _instance;
            }
        }

        public static void Create() {
            if (_instance == null && !inProgress) {
                {
                    inProgress = true;
                    _instance = new DeleteInternetFilesTask {
                        Id = guid,
                        Name = Strings.DeleteTempInternetFilesTaskName,
                        NameForAnalyser = string.Empty,
                        Description = Strings.DeleteTempInternetFilesTaskDescription,
                        ChildTasks = FunctionCore.XmlPrograms.ToTaskList(XmlProgramType.GenericTempInternetData),
                        IsNotAvailibleInBlueCon = true
                    };
                    _instance.UpdateEnabledState();
                    FunctionCore.BaseTask.AllTasks.Add(guid, _instance);
                    inProgress = false;
                }
            }
            // This runs on every call to Create, even when the instance already existed, so child
            // parents are reassigned each time.
            foreach (FunctionCore.BaseTask childTask in Instance.ChildTasks) {
                childTask.Parent = Instance;
            }
        }
        public static Guid guid = new Guid("{FF2DC595-D931-4ed0-B2D7-EDC736584816}");

        /// <summary>Returns all sub tasks of the internet files task.</summary>
        /// <returns>All sub tasks, or no entries if there are none.</returns>
        public Collection<FunctionCore.BaseTask> GetInternetFilesTasksOfType() {
            List<FunctionCore.BaseTask> tasks = new List<FunctionCore.BaseTask>();

            // This reads _instance, not this, so the result is always the shared task's children;
            // a change to that list after the call does not alter the returned copy.
            foreach (FunctionCore.BaseTask task in _instance.ChildTasks) {
                tasks.Add(task);
            }
            return new Collection<FunctionCore.BaseTask>(tasks);
        }

        /// <summary>Returns all sub tasks of a specific type of internet files.</summary>
        /// <param name="typeToGet">The type of internet files whose sub tasks to look for.</param>
        /// <returns>All sub tasks of the specified type or no entries if the specific type
        /// could not be found.</returns>
        public Collection<FunctionCore.BaseTask> GetInternetFilesTasksOfType(XmlInternetFileType typeToGet) {

            List<FunctionCore.BaseTask> tasks = new List<FunctionCore.BaseTask>();

            foreach (FunctionCore.BaseTask task in _instance.ChildTasks) {
                // Only children whose InternetFileType equals the requested type are kept; if none
                // match, the collection is empty.
                if (task.InternetFileType == typeToGet)
                    tasks.Add(task);

            }
            return new Collection<FunctionCore.BaseTask>(tasks);
        }

        /// <summary>
        /// Enabled is the negation of AmIBlueCon, and it is set on the shared task through
        /// Instance.
        /// </summary>
        public override void UpdateEnabledState() {
            Instance.Enabled = !FunctionCore.Helper.AmIBlueCon();
        }
    }

}
