/*
 * Builds the single parent task that groups the Windows and application cleanup tasks, either
 * through the Instance getter or through Create, which run the same steps. Both assign _instance
 * before touching any child. Each child's own getter sets its Parent from
 * DeleteWindowsAndAppFilesTask.Instance, so it gets this object back instead of starting a second
 * build. The children are then appended in a fixed order and the parent is registered in AllTasks,
 * with inProgress keeping a second build from starting.
 */
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Configuration.Legacy;

namespace MelsaRa.SafeErase.Function.Tasks;

[Serializable]
public class DeleteWindowsAndAppFilesTask : BaseTask
{
    public static readonly Guid TaskGuid = new Guid("{874DE696-A5EE-45bd-8538-70C9D2DA3520}");
    private static DeleteWindowsAndAppFilesTask _instance;

    private static bool inProgress;

    public static DeleteWindowsAndAppFilesTask Instance
    {
        get
        {
            //Handle is used for Selecting Lists
            if (_instance == null && !inProgress)
            {
                inProgress = true;

                _instance = new DeleteWindowsAndAppFilesTask
                {
                    Name = Resources.Properties.Strings.DeleteWindowsAndAppFilesTaskName,
                    NameForAnalyser = string.Empty,
                    Description = Resources.Properties.Strings.DeleteWindowsAndAppFilesTaskDescription,
                    Id = TaskGuid,
                    IsNotAvailibleInBlueCon = true
                };
                // Runs on the half-built object: UpdateEnabledState goes through Instance, which
                // returns the already assigned _instance, and sets Enabled to the inverse of
                // SharedConfig.IsBlueCon.
                _instance.UpdateEnabledState();

                // folder for os files
                if (DeleteTempWindowsFilesTask.Instance != null)
                    _instance.ChildTasks.Add(DeleteTempWindowsFilesTask.Instance);

                //Last Opened Files
                if (DeleteLastOpenedFilesTask.Instance != null)
                    _instance.ChildTasks.Add(DeleteLastOpenedFilesTask.Instance);

                //Picture Preview
                if (DeletePicturePreviewCacheTask.Instance != null)
                    _instance.ChildTasks.Add(DeletePicturePreviewCacheTask.Instance);

                //Recycle Bin
                if (DeleteRecyclerTask.Instance != null)
                    _instance.ChildTasks.Add(DeleteRecyclerTask.Instance);

                // Each child getter is read twice, once for the check and once for the add; the
                // second read returns the cached singleton, so a child built here is built only
                // once, and a getter returning null leaves that child out.
                if (DeleteAdobeFlashTask.Instance != null)
                    _instance.ChildTasks.Add(DeleteAdobeFlashTask.Instance);

                // If DeleteDumpsTask.Instance was the first access, its object is already assigned
                // and is returned here before its dump targets exist; they are added once this
                // parent build returns to it.
                if (DeleteDumpsTask.Instance != null)
                    _instance.ChildTasks.Add(DeleteDumpsTask.Instance);

                if (DeleteCheckDiskFilesTask.Instance != null)
                    _instance.ChildTasks.Add(DeleteCheckDiskFilesTask.Instance);

                if (DeleteFTPAccountsTask.Instance != null)
                    _instance.ChildTasks.Add(DeleteFTPAccountsTask.Instance);

                // ChildTasks is not checked for duplicates; each child is appended only once
                // because this block runs only on the first build.
                AllTasks.Add(TaskGuid, _instance);
                inProgress = false;
            }

            return _instance;
        }
    }

    public static void Create()
    {
        if (_instance != null || inProgress) return;

        //Handle is used for Selecting Lists
        inProgress = true;

        _instance = new DeleteWindowsAndAppFilesTask
        {
            Name = Resources.Properties.Strings.DeleteWindowsAndAppFilesTaskName,
            NameForAnalyser = string.Empty,
            Description = Resources.Properties.Strings.DeleteWindowsAndAppFilesTaskDescription,
            Id = TaskGuid,
            IsNotAvailibleInBlueCon = true
        };
        _instance.UpdateEnabledState();

        // folder for os files
        if (DeleteTempWindowsFilesTask.Instance != null)
            _instance.ChildTasks.Add(DeleteTempWindowsFilesTask.Instance);

        //Last Opened Files
        if (DeleteLastOpenedFilesTask.Instance != null)
            _instance.ChildTasks.Add(DeleteLastOpenedFilesTask.Instance);

        //Picture Preview
        if (DeletePicturePreviewCacheTask.Instance != null)
            _instance.ChildTasks.Add(DeletePicturePreviewCacheTask.Instance);

        //Recycle Bin
        if (DeleteRecyclerTask.Instance != null)
            _instance.ChildTasks.Add(DeleteRecyclerTask.Instance);

        if (DeleteAdobeFlashTask.Instance != null)
            _instance.ChildTasks.Add(DeleteAdobeFlashTask.Instance);

        if (DeleteDumpsTask.Instance != null)
            _instance.ChildTasks.Add(DeleteDumpsTask.Instance);

        if (DeleteCheckDiskFilesTask.Instance != null)
            _instance.ChildTasks.Add(DeleteCheckDiskFilesTask.Instance);

        if (DeleteFTPAccountsTask.Instance != null)
            _instance.ChildTasks.Add(DeleteFTPAccountsTask.Instance);

        AllTasks.Add(TaskGuid, _instance);
        inProgress = false;
    }

    public override void UpdateEnabledState()
    {
        // Reading Instance here builds the whole parent and child tree if it does not exist yet.
        if (Instance != null)
        {
            Instance.Enabled = !SharedConfig.IsBlueCon;
        }
    }
}
