/*
 * Builds the single secure-move task and registers it in BaseTask.AllTasks, through either
 * Instance or Create. The inProgress flag stops a second setup while one is running. The task is
 * created with DoNotResolveTargetObjects set, and each path passed in becomes a zero-size file or
 * folder target in the singleton's selection.
 */
using System;
using System.IO;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Tasks
{
    [Serializable]
    public class SecureMoveTask : BaseTask
    {
        private static SecureMoveTask _instance;
        public static readonly Guid TaskGuid = new Guid("{32CFE6E4-22BA-426d-B9BE-DD7C6E33559D}");
        private static bool inProgress = false;

        public static SecureMoveTask Instance
        {
            get
            {
                if (_instance == null && !inProgress)
                {
                    inProgress = true;

                    _instance = new SecureMoveTask
                    {
                        Id = TaskGuid,
                        Name = Strings.SecureMoveTask,
                        NameForAnalyser = string.Empty,
                        Description = Strings.SecureMoveTask,
                        ShowWhatToDelete = true,
                        DoNotResolveTargetObjects = true
                    };

                    AllTasks.Add(TaskGuid, _instance);

                    inProgress = false;
                }

                return _instance;
            }
        }

        /// <summary>
        /// Runs the same setup as Instance, but only when no instance exists and none is being
        /// built.
        /// </summary>
        public static void Create()
        {
            if (_instance != null || inProgress) return;

            inProgress = true;

            _instance = new SecureMoveTask
            {
                Id = TaskGuid,
                Name = Strings.SecureMoveTask,
                NameForAnalyser = string.Empty,
                Description = Strings.SecureMoveTask,
                ShowWhatToDelete = true,
                DoNotResolveTargetObjects = true
            };

            AllTasks.Add(TaskGuid, _instance);

            inProgress = false;
        }

        /// <summary>
        /// Any path that is not an existing file becomes a FolderTarget, including a path that does
        /// not exist at all. Existing files become FileTargets, and sizes are left at zero.
        /// </summary>
        public override void AddObjectNamesToSelectedObjects(string[] objectsToAdd)
        {
            foreach (var item in objectsToAdd)
            {
                EraseTarget eraseTarget;
                if (!File.Exists(item))
                {
                    eraseTarget = new FolderTarget(item, false) {Size = 0};
                }
                else
                {
                    eraseTarget = new FileTarget(item, 0L);
                }
                _instance?.UserSelectedEraseTargets?.Add(eraseTarget);
            }
        }

    }
}
