/*
 * Lazily builds the single task that erases the current user's Recent folder, the shell's list of
 * recently opened items, as one predefined folder target whose size is measured up front. The task
 * is parented under the Windows-and-application-files task and registered in AllTasks once.
 */
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.Function.Tasks;

[Serializable]
public class DeleteLastOpenedFilesTask : BaseTask
{
    public static readonly Guid TaskGuid = new Guid("{F7E6964F-4030-4eec-A251-5B30C4413F15}");
    private static DeleteLastOpenedFilesTask _instance;

    public static DeleteLastOpenedFilesTask Instance
    {
        get
        {
            if (_instance != null) return _instance;
            _instance = new DeleteLastOpenedFilesTask
            {
                Id = TaskGuid,
                Name = Resources.Properties.Strings.DeleteLastOpenedFilesTaskName,
                NameForAnalyser = Resources.Properties.Strings.DeleteLastOpenedFilesTaskNameForAnalyser,
                Description = Resources.Properties.Strings.DeleteLastOpenedFilesTaskDescription
            };
            _instance.Parent = DeleteWindowsAndAppFilesTask.Instance;

            //Last Opened Files
            try
            {
                // If the path or size lookup throws, the catch logs it and the task is still
                // registered, just with no predefined target.
                var recentFolder = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
                var folderSize = CommonUtilities.GetDirectorySize(recentFolder, true);
                _instance.PredefinedEraseTargets?.Add(new FolderTarget(
                    recentFolder,
                    folderSize,
                    true));
            }
            catch (Exception ex)
            {
                // The path is fetched again for the message because recentFolder is scoped to the
                // try block.
                Log?.Error(ex, "Failed to initialize DeleteLastOpenedFilesTask for Recent folder: " + Environment.GetFolderPath(Environment.SpecialFolder.Recent));
            }

            AllTasks.Add(TaskGuid, _instance);

            return _instance;
        }
    }
}
