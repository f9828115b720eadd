/*
 * Lazily builds one shared task that erases the Flash Player data folders under the roaming
 * application-data path. It attaches the task beneath the Windows-and-app-files task and registers
 * it in AllTasks. The Instance getter does all the work on first access; later accesses return the
 * cached object, so the folders are sized only once.
 */
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.SafeErase.Function.Tasks
{
    [Serializable]
    public class DeleteAdobeFlashTask : BaseTask
    {
        private static DeleteAdobeFlashTask? _instance;

        public static readonly Guid TaskGuid = new("{422D4FFE-172D-4b66-839C-6665917E2F5B}");

        public static DeleteAdobeFlashTask Instance
        {
            get
            {
                if (_instance != null)
                    return _instance;

                #region PredefinedFileSystemObjects
                // _instance is set before Parent is resolved, so any access to Instance made while
                // the parent is being built returns this object instead of starting a second
                // build.
                _instance = new()
                {
                    Id = TaskGuid,
                    Name = Strings.DeleteFlashTempFilesTaskName,
                    NameForAnalyser = Strings.DeleteFlashTempFilesTaskNameForAnalyser,
                    Description = Strings.DeleteFlashTempFilesTaskDescription
                };
                _instance.Parent = DeleteWindowsAndAppFilesTask.Instance;
                try
                {
                    var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string folderPath1 = Path.Combine(appData, @"Adobe\Flash Player");
                    string folderPath2 = Path.Combine(appData, @"Macromedia\Flash Player");

                    long folderSize = CommonUtilities.GetDirectorySize(folderPath1, true);
                    // A missing folder still gets a target, with size 0 from GetDirectorySize; if
                    // PredefinedEraseTargets is null, the ?. skips the add silently.
                    _instance.PredefinedEraseTargets?.Add(
                        new FolderTarget(folderPath1, folderSize, true)
                    );

                    folderSize = CommonUtilities.GetDirectorySize(folderPath2, true);
                    _instance.PredefinedEraseTargets?.Add(
                        new FolderTarget(folderPath2, folderSize, true)
                    );
                }
                catch (Exception ex)
                {
                    Log?.Error(ex, "Failed to initialize DeleteAdobeFlashTask predefined file system objects");
                }
                #endregion
                // Registration happens after the targets are added and runs only on the first
                // call, since every later call leaves at the early return.
                AllTasks.Add(TaskGuid, _instance);
                return _instance;
            }
        }
        public DeleteAdobeFlashTask()
        { }
    }
}
