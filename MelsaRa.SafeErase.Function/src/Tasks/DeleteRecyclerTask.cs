/*
 * Lazily builds the single Recycle Bin task with no predefined targets, hangs it under the
 * Windows-and-application-files parent, marks it unavailable in BlueCon and registers it in
 * AllTasks once.
 */
using MelsaRa.SafeErase.Function.Browser.Configuration;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Configuration.Legacy;

namespace MelsaRa.SafeErase.Function.Tasks;

[Serializable]
public class DeleteRecyclerTask : BaseTask
{
    public static readonly Guid TaskGuid = new Guid("{6722EFC0-C4E8-431d-849C-B129B3C96DBC}");
    private static DeleteRecyclerTask _instance;

    public static DeleteRecyclerTask Instance
    {
        get
        {
            if (_instance != null) return _instance;

            _instance = new DeleteRecyclerTask
            {
                Id = TaskGuid,
                Name = Resources.Properties.Strings.DeleteRecyclerTaskName,
                NameForAnalyser = Resources.Properties.Strings.DeleteRecyclerTaskNameForAnalyser,
                Description = Resources.Properties.Strings.DeleteRecyclerTaskDescription,
                IsNotAvailibleInBlueCon = true
            };
            _instance.Parent = DeleteWindowsAndAppFilesTask.Instance;

            AllTasks.Add(TaskGuid, _instance);
            return _instance;
        }
    }

    /// <summary>
    /// Updates the singleton through Instance, building it if needed, whichever object the call is
    /// made on; the task is enabled only when SharedConfig.IsBlueCon is false.
    /// </summary>
    public override void UpdateEnabledState() =>
        Instance.Enabled = !SharedConfig.IsBlueCon;
}
