/*
 * Provides a single selection-list task, built either by the Instance getter or by Create with
 * identical settings and registered in AllTasks once, plus a static helper that securely deletes a
 * set of reports. The inProgress flag makes a call that arrives while the object is being built
 * return without building a second one.
 */
using MelsaRa.SafeErase.Function.Reporting.Xml;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.SafeErase.Function.Tasks;

[Serializable]
public class DeleteReportsTask : BaseTask
{
    public static readonly Guid TaskGuid = new Guid("{A4E6E53B-563C-407a-B9F6-19077BA6F28A}");
    private static DeleteReportsTask _instance;

    private static bool inProgress;

    public static DeleteReportsTask Instance
    {
        get
        {
            if (_instance != null || inProgress) return _instance;
            // Handle Task is used for Selection Lists
            inProgress = true;

            // Name and description reuse the DeleteFilesFoldersTask resource strings, and no
            // Parent is set.
            _instance = new DeleteReportsTask
            {
                Id = TaskGuid,
                Name = Resources.Properties.Strings.DeleteFilesFoldersTaskName,
                NameForAnalyser = string.Empty,
                Description = Resources.Properties.Strings.DeleteFilesFoldersTaskDescription,
                ShowWhatToDelete = true
            };

            AllTasks.Add(TaskGuid, _instance);
            inProgress = false;

            return _instance;
        }
    }

    /// <summary>
    ///     Creates an instance og this object if none existed before.
    /// </summary>
    public static void Create()
    {
        if (_instance != null || inProgress) return;

        //Handle is only used for Selection Lists
        inProgress = true;

        _instance = new DeleteReportsTask
        {
            Id = TaskGuid,
            Name = Resources.Properties.Strings.DeleteFilesFoldersTaskName,
            NameForAnalyser = string.Empty,
            Description = Resources.Properties.Strings.DeleteFilesFoldersTaskDescription,
            ShowWhatToDelete = true
        };

        AllTasks.Add(TaskGuid, _instance);
        inProgress = false;
    }

    /// <summary>
    /// Returns exactly what SecureDeleteReport returns for the given method; a null report list
    /// throws NullReferenceException.
    /// </summary>
    public static bool DeleteReportList(XmlReportLite fileNamesOfReportsToDelete, Core.EraseMethod method)
    {
        if (!fileNamesOfReportsToDelete.SecureDeleteReport(method))
            return false;

        return true;
    }
}
