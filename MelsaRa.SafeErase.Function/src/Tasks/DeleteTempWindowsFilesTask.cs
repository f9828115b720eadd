/*
 * Lazily builds the single task that erases temporary files, adding the TEMP folder from the user
 * environment and the one from the machine environment as predefined folder targets, each sized at
 * build time. The task sits under the Windows-and-application-files parent, is marked unavailable
 * in BlueCon, and is registered in AllTasks once. A failure on either folder is logged and does
 * not block the other.
 */
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.Function.Tasks;

[Serializable]
public class DeleteTempWindowsFilesTask : BaseTask
{
    public static readonly Guid TaskGuid = new Guid("{2D10D36F-61EC-4250-B048-D30F404314BC}");
    private static DeleteTempWindowsFilesTask _instance;


    private static bool inProgress;

    public static DeleteTempWindowsFilesTask Instance
    {
        get
        {
            // Handle is used for Selection Lists
            if (_instance == null && !inProgress)
            {
                inProgress = true;

                _instance = new DeleteTempWindowsFilesTask
                {
                    Id = TaskGuid,
                    Name = Resources.Properties.Strings.DeleteTempWindowsFilesTaskName,
                    NameForAnalyser = Resources.Properties.Strings.DeleteTempWindowsFilesTaskNameForAnalyser,
                    Description = Resources.Properties.Strings.DeleteTempWindowsFilesTaskDescription,
                    IsNotAvailibleInBlueCon = true
                };
                // When the parent is not yet built, its getter calls back into this getter while
                // building its child list; that call finds _instance set, skips this block and
                // gets this half-built object.
                _instance.Parent = DeleteWindowsAndAppFilesTask.Instance;

                // User Temp Folder
                long folderSize = 0;
                string folderPath = String.Empty;

                try
                {
                    folderPath = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.User);
                    if (!string.IsNullOrEmpty(folderPath))
                    {
                        folderSize = CommonUtilities.GetDirectorySize(folderPath, true);
                        _instance.PredefinedEraseTargets?.Add(new FolderTarget(
                            folderPath,
                            folderSize,
                            true));
                        Log?.Debug($"Added user TEMP folder: {folderPath}, size: {folderSize} bytes");
                    }
                }
                catch (Exception ex)
                {
                    Log?.Error(ex, "Failed to add user TEMP folder: " + folderPath);
                }

                // Machine Temp Folder
                try
                {
                    // folderPath and folderSize are reused, and the two paths are not compared, so
                    // if both environments name the same folder it is added twice.
                    folderPath = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine);
                    if (!string.IsNullOrEmpty(folderPath))
                    {
                        folderSize = CommonUtilities.GetDirectorySize(folderPath, true);
                        _instance.PredefinedEraseTargets?.Add(new FolderTarget(
                            folderPath,
                            folderSize,
                            true));
                        Log?.Debug($"Added machine TEMP folder: {folderPath}, size: {folderSize} bytes");
                    }
                }
                catch (Exception ex)
                {
                    Log?.Error(ex, "Failed to add machine TEMP folder: " + folderPath);
                }

                AllTasks.Add(TaskGuid, _instance);
            }

            // This runs on every call, including a re-entrant one, which clears the flag before
            // the outer build finishes; the non-null _instance still keeps a second build from
            // starting.
            inProgress = false;

            return _instance;
        }
    }

    public override void UpdateEnabledState()
    {
        // Enabled is false whenever SharedConfig.IsBlueCon is true.
        if (Instance != null) Instance.Enabled = !SharedConfig.IsBlueCon;
    }
}
