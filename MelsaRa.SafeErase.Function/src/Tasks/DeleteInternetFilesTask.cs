using MelsaRa.SafeErase.Function.Browser.Services;
using MelsaRa.SafeErase.Function.Configuration;

namespace MelsaRa.SafeErase.Function.Tasks;

[Serializable]
public class DeleteInternetFilesTask : BaseTask
{
    public static readonly Guid TaskGuid = new Guid("{FF2DC595-D931-4ed0-B2D7-EDC736584816}");
    private static DeleteInternetFilesTask _instance;


    /// <summary>
    /// Guards against re-entry while the child list below is being built.
    /// </summary>
    private static bool inProgress;

    public static DeleteInternetFilesTask Instance
    {
        get
        {
            // Handle Task is used for Selection Lists. A call re-entering while the child list is
            // being built gets null.
            Create();
            return _instance;
        }
    }

    /// <summary>
    ///     Creates an instance og this object if none existed before.
    /// </summary>
    public static void Create()
    {
        if (_instance != null || inProgress) return;

        //Handle Task is used for Selection Lists
        inProgress = true;

        _instance = new DeleteInternetFilesTask
        {
            Id = TaskGuid,
            Name = Resources.Properties.Strings.DeleteTempInternetFilesTaskName,
            NameForAnalyser = string.Empty,
            Description = Resources.Properties.Strings.DeleteTempInternetFilesTaskDescription,
            ChildTasks = new TaskConversionService().ToTaskList(),
            IsNotAvailibleInBlueCon = true
        };
        // The enabled state is set before registration so the task is never listed as enabled
        // in the restricted mode.
        _instance.UpdateEnabledState();
        AllTasks.Add(TaskGuid, _instance);
        if (_instance != null)
        {
            foreach (var t in _instance.ChildTasks)
            {
                if (t != null) t.Parent = _instance;
            }
        }

        inProgress = false;
    }

    /// <summary>
    /// Uses the shared instance, so calling this on any object updates the singleton.
    /// </summary>
    public override void UpdateEnabledState()
    {
        if (_instance != null)
        {
            _instance.Enabled = !SharedConfig.IsBlueCon;
        }
    }
}
