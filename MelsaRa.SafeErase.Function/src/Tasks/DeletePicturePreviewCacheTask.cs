/*
 * Lazily builds the single task that erases Explorer's thumbnail and icon cache databases. It adds
 * one file target, with its current length, for each file matching thumbcache_*.db or
 * iconcache_*.db in the Explorer folder under local application data. The task sits under the
 * Windows-and-application-files parent and is registered in AllTasks once.
 */
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.SafeErase.Function.Tasks;

[Serializable]
public class DeletePicturePreviewCacheTask : BaseTask
{
    public static readonly Guid TaskGuid = new Guid("{43CBED62-5958-427e-B0DA-3E731C248238}");
    private static DeletePicturePreviewCacheTask _instance;

    /// <summary>
    /// Writes into _instance, so it must run after the getter has assigned it; while _instance is
    /// null nothing is added.
    /// </summary>
    private static void AddPredefinedObject(string fileFilter)
    {
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            const string explorerCache = "Microsoft\\Windows\\Explorer";

            var targetPath = Path.Combine(localAppData, explorerCache);
            // Only the top folder is searched, and the sequence is lazy: an error raised while
            // advancing it lands in the outer catch, keeping the files already added and skipping
            // the rest.
            var foundFiles = Directory.EnumerateFiles(targetPath, fileFilter);

            foreach (var file in foundFiles)
            {
                // A file that vanishes or can't be read between listing and sizing is logged and
                // skipped without stopping the loop.
                try
                {
                    var length = new FileInfo(file).Length;
                    _instance?.PredefinedEraseTargets?.Add(new FileTarget(
                        file,
                        length));
                }
                catch (Exception ex)
                {
                    Log?.Error(ex, "Failed to add picture preview cache file: " + file);
                }
            }
        }
        catch (Exception ex)
        {
            Log?.Error(ex, "Failed to enumerate picture preview cache files with filter: " + fileFilter);
        }
    }

    public static DeletePicturePreviewCacheTask Instance
    {
        get
        {
            if (_instance != null) return _instance;

            _instance = new DeletePicturePreviewCacheTask
            {
                Id = TaskGuid,
                Name = Resources.Properties.Strings.DeletePicturePreviewCacheTaskName,
                NameForAnalyser = Resources.Properties.Strings.DeletePicturePreviewCacheTaskNameForAnalyser,
                Description = Resources.Properties.Strings.DeletePicturePreviewCacheTaskDescription
            };
            _instance.Parent = DeleteWindowsAndAppFilesTask.Instance;

            //Picture Preview
            AddPredefinedObject("thumbcache_*.db");
            AddPredefinedObject("iconcache_*.db");

            AllTasks.Add(TaskGuid, _instance);
            return _instance;
        }
    }
}
