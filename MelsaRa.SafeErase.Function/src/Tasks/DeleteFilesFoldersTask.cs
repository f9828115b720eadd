using System.IO;
using MelsaRa.SafeErase.Function.Browser.Configuration;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.SafeErase.Function.Tasks;

[Serializable]
public class DeleteFilesFoldersTask : BaseTask
{
    public static readonly Guid TaskGuid = new Guid("{690F2915-263C-4f05-8C1A-9BA28C1B29C8}");
    private static DeleteFilesFoldersTask _instance;


    /// <summary>
    /// Set while the instance is being built, so a re-entrant call returns null instead of building
    /// a second instance.
    /// </summary>
    private static bool inProgress;

    public static DeleteFilesFoldersTask Instance
    {
        get
        {
            // During construction this returns null, so callers reached from inside the build must
            // handle that.
            if (_instance != null || inProgress) return _instance;
            // Handle is only used for Selection Lists
            inProgress = true;

            _instance = new DeleteFilesFoldersTask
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

        // Same construction as the Instance getter; whichever runs first wins and the other does
        // nothing.
        _instance = new DeleteFilesFoldersTask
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
    /// With checkReparsePoints set, each folder is flattened into the paths of the targets it
    /// resolves to, and those replace the folder itself.
    /// </summary>
    public void AddObjectNamesToSelectedObjects(string[] objectsToAdd, bool checkReparsePoints)
    {
        // If checkReparsePoints is true, we need to pre-process the objects
        // to ensure that we're working with actual targets, not link files
        if (checkReparsePoints)
        {
            List<string> processedObjects = new List<string>();

            // Paths that are neither an existing file nor an existing folder are dropped here, but
            // kept when checkReparsePoints is false.
            foreach (string objectPath in objectsToAdd)
            {
                // Check if it's a file (including reparse points)
                if (File.Exists(objectPath))
                {
                    // File path should be used as-is
                    processedObjects.Add(objectPath);
                }
                // Check if it's a directory (including reparse points)
                else if (Directory.Exists(objectPath))
                {
                    // Resolve directory and all its contents to actual file targets
                    try
                    {
                        var resolvedTargets = DirectoryHelper.ResolveDirectoryToEraseTargets(new DirectoryInfo(objectPath));
                        foreach (var target in resolvedTargets)
                        {
                            processedObjects.Add(target.Path);
                        }
                    }
                    catch (Exception)
                    {
                        // If resolution fails, keep the original path
                        processedObjects.Add(objectPath);
                    }
                }
            }

            objectsToAdd = processedObjects.ToArray();
        }

        AddObjectNamesToSelectedObjects(objectsToAdd);
    }

    /// <summary>
    /// Any path that is not an existing file is treated as a folder, including paths that do not
    /// exist.
    /// </summary>
    public override void AddObjectNamesToSelectedObjects(string[] objectsToAdd)
    {
        foreach (var o in objectsToAdd)
        {
            //is it a file?
            if (File.Exists(o))
            {
                //Add a fileItem
                var fileItem = new FileTarget(o, new FileInfo(o).Length);
                // Targets go to the shared instance, not to this object, so calls on a different
                // object still fill the singleton's list.
                _instance?.UserSelectedEraseTargets?.Add(fileItem);
            }
            else //No, so it must be a folder
            {
                //Add a folderItem
                var folderItem = new FolderTarget(o, false)
                {
                    Size = CommonUtilities.GetDirectorySize(o, true)
                };
                _instance?.UserSelectedEraseTargets?.Add(folderItem);
            }
        }
    }
}
