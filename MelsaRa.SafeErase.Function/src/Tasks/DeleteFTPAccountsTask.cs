/*
 * Lazily builds the single task that erases the current user's FTP settings, registered under the
 * Windows-and-application-files parent. Its only predefined target is a RegistryTarget for
 * HKEY_CURRENT_USER\Software\Microsoft\FTP, and it is added to AllTasks on the first build only.
 */
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

namespace MelsaRa.SafeErase.Function.Tasks;

[Serializable]
public class DeleteFTPAccountsTask : BaseTask
{
    public static readonly Guid TaskGuid = new Guid("{B2B12E19-6D2B-4c65-B446-6B9F42AA42A8}");
    private static DeleteFTPAccountsTask _instance;

    public static DeleteFTPAccountsTask Instance
    {
        get
        {
            if (_instance != null) return _instance;

            _instance = new DeleteFTPAccountsTask
            {
                Id = TaskGuid,
                Name = Resources.Properties.Strings.DeleteFTPAccountsTaskName,
                NameForAnalyser = Resources.Properties.Strings.DeleteFTPAccountsTaskNameForAnalyser,
                Description = Resources.Properties.Strings.DeleteFTPAccountsTaskName
            };
            // _instance is already assigned here, so the parent's re-entrant child lookup gets
            // this object back.
            _instance.Parent = DeleteWindowsAndAppFilesTask.Instance;

            const string ftpRegKey = "HKEY_CURRENT_USER\\Software\\Microsoft\\FTP\\";
            _instance.PredefinedEraseTargets?.Add(new RegistryTarget(ftpRegKey));

            AllTasks.Add(TaskGuid, _instance);

            return _instance;
        }
    }
}
