using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Function.Utilities.Registry;

namespace MelsaRa.SafeErase.Function.Browser.Services;

/// <summary>
/// Converts the bundled browser program catalog into runtime erase tasks: detects each
/// program's installation, resolves the registered file and registry targets, and assembles
/// the <see cref="DeleteInternetFilesTask"/> objects. Each constructed task is registered in
/// the global task registry.
/// </summary>
public class TaskConversionService
{
    private readonly Func<UninstallRegistry> _createUninstallRegistry;
    private readonly ProgramFileProbe _programFiles;

    /// <summary>
    /// Creates the service that reads the program catalog compiled into the service assembly.
    /// </summary>
    public TaskConversionService()
        : this(() => new UninstallRegistry(), new ProgramFileProbe())
    {
    }

    /// <summary>
    /// Creates the service around injected collaborators, so callers (and tests) supply the uninstall
    /// registry and the program file probe. A freshly created registry is used for each bulk conversion.
    /// </summary>
    /// <param name="createUninstallRegistry">Creates the uninstall registry view used to detect installed browsers</param>
    /// <param name="programFiles">The program file probe used for the last-resort install folder check</param>
    internal TaskConversionService(Func<UninstallRegistry> createUninstallRegistry, ProgramFileProbe programFiles)
    {
        _createUninstallRegistry = createUninstallRegistry;
        _programFiles = programFiles;
    }

    /// <summary>
    /// Produces all tasks from the bundled program catalog and registers each converted task in the
    /// global task registry.
    /// </summary>
    public List<BaseTask> ToTaskList()
    {
        XmlPrograms catalog = LoadCatalog();
        return ConvertProgramsToTasks(catalog);
    }

    /// <summary>
    /// Loads the program catalog. It is compiled into this assembly, so it is always available and
    /// independent of the working directory.
    /// </summary>
    public static XmlPrograms LoadCatalog()
    {
        return TaskConversionService.GetAllXmlPrograms(TaskConversionService.LoadSupportedProgramsFromResources());
    }

    /// <summary>
    /// Converts the given catalog programs into erase tasks, registering each converted task in the
    /// global task registry. Programs that are not installed and flagged to show only when installed
    /// produce no tasks; a program whose conversion fails is logged and skipped.
    /// </summary>
    /// <param name="xmlPrograms">The catalog to convert</param>
    /// <returns>A list of converted tasks</returns>
    public List<BaseTask> ConvertProgramsToTasks(XmlPrograms xmlPrograms)
    {
        List<BaseTask> tasks = new List<BaseTask>();
        // One registry view is shared by all programs of this conversion, so every lookup sees the
        // same snapshot.
        UninstallRegistry uninstallRegistry = this._createUninstallRegistry();
        PathResolutionService pathResolutionService = new PathResolutionService(true);
        foreach (XmlProgram xmlProgram in xmlPrograms.Programs)
        {
            try
            {
                var converted = ConvertProgram(xmlProgram, uninstallRegistry, pathResolutionService);
                foreach (var programTask in converted)
                {
                    // The global registry is keyed by task Id, so a duplicate Id replaces the
                    // earlier registration. The returned list keeps both tasks.
                    BaseTask.AllTasks[programTask.Id] = programTask;
                    tasks.Add(programTask);
                }
            }
            catch (Exception exc)
            {
                // Catching per program lets the remaining browsers convert. ConvertProgram
                // materialises all its tasks before any are registered, so a failing program
                // leaves nothing in the global registry.
                ServiceInterface.WriteError("Browser " + xmlProgram.Key + " skipped: detecting it or creating its tasks failed", exc);
            }
        }
        return tasks;
    }

    // Converts one catalog program into its erase tasks: detect every known executable of the program
    // via its uninstall registry entry and installation folder, and when none is found fall back to
    // probing the program's install folders. It returns an empty list when the program is not
    // installed and is shown only when installed.
    private List<DeleteInternetFilesTask> ConvertProgram(XmlProgram program, UninstallRegistry uninstallRegistry, PathResolutionService pathResolutionService)
    {
        string? programInstallationFolder = null;
        bool majorVersionIsSupported = false;
        Version? installedVersion = null;
        string? detectedDisplayName = null;
        string? detectedInstallFolder = null;
        // The Program Files check uses the program's main executable name. Its result applies to
        // every executable in the loop.
        BrowserDiscoveryService.CheckBrowserInProgramFiles(program.ExecutableName, out bool isInProgramFilesx86, out bool isInProgramFiles);
        // This flag carries across the executables of this one program, which is what makes
        // GetRegistryName return the plain name first and the Beta name afterwards.
        bool edgeBetaRegistryChecked = false;
        foreach (string executable in program.ExecutableNames)
        {
            // Only whether either Program Files flag is set matters here. The flags are passed in
            // the order the callee's parameters expect them swapped, and that does not change the
            // result.
            string registryName = TaskConversionService.GetRegistryName(program, executable, isInProgramFilesx86, isInProgramFiles, ref edgeBetaRegistryChecked);
            // The out values are overwritten for every executable. Only the detected* variables
            // carry a supported build past the loop, so a later unsupported executable cannot
            // erase an earlier hit.
            BrowserDiscoveryService.GetProgramInstallationFolder(registryName, executable, program.SupportedMajorVersions, program.UninstallRegistryPublisher, out programInstallationFolder, out installedVersion, out majorVersionIsSupported, uninstallRegistry);
            if (majorVersionIsSupported)
            {
                detectedDisplayName = BrowserDiscoveryService.GetBrowserDisplayName(executable, program.DisplayName, installedVersion, programInstallationFolder, detectedDisplayName);
                detectedInstallFolder = programInstallationFolder;
            }
        }

        // Without a detected installation folder, probe the program's install folders as a last resort.
        if ((string.IsNullOrEmpty(detectedDisplayName) ? string.IsNullOrEmpty(programInstallationFolder) : string.IsNullOrEmpty(detectedInstallFolder))
            && BrowserDiscoveryService.FindProgramInstallationFolderFallback(program, uninstallRegistry, _programFiles, out string? fallbackFolder, out Version? fallbackVersion, out bool fallbackSupported))
        {
            programInstallationFolder = fallbackFolder;
            installedVersion = fallbackVersion;
            majorVersionIsSupported = fallbackSupported;
            if (fallbackSupported)
            {
                detectedDisplayName = BrowserDiscoveryService.GetBrowserDisplayName(
                    program.FallbackExecutableName ?? string.Empty, program.DisplayName, fallbackVersion, fallbackFolder, null);
                detectedInstallFolder = fallbackFolder;
            }
        }

        if (!string.IsNullOrEmpty(detectedDisplayName))
        {
            // An installation was found: the build-specific name applies and its paths win.
            program.Name = detectedDisplayName;
            // Once a supported build is detected, every task of the program is enabled and records
            // no installed version, whatever the per-executable lookups returned.
            installedVersion = null;
            majorVersionIsSupported = true;
            programInstallationFolder = detectedInstallFolder;
        }

        // A program without an installation folder still gets its tasks unless it is flagged
        // show-only-when-installed. Those tasks are then enabled only if a lookup reported a
        // supported version.
        if (string.IsNullOrEmpty(programInstallationFolder) && program.OnlyShowIfInstalled)
        {
            TaskConversionService.LogHiddenProgram(program, uninstallRegistry);
            return new List<DeleteInternetFilesTask>();
        }

        return program.Tasks.Select(xmlTask =>
            TaskConversionService.CreateTaskFromXmlTask(program, xmlTask, programInstallationFolder, majorVersionIsSupported, installedVersion, pathResolutionService)).ToList();
    }

    // Best-effort diagnostics for a browser hidden as not installed: logs which uninstall lookups were
    // tried next to the similar entries actually found, so a run where no candidate registry key
    // existed points at a name, publisher or key mismatch. The log is a single string so it reaches the
    // operation log as one entry; any failure is logged and swallowed.
    private static void LogHiddenProgram(XmlProgram program, UninstallRegistry uninstallRegistry)
    {
        try
        {
            StringBuilder message = new StringBuilder();
            message.Append($"Browser {program.Key} hidden, not installed: Uninstall name \"{program.UninstallRegistryName}\", publisher \"{program.UninstallRegistryPublisher}\"");
            if (!string.IsNullOrEmpty(program.UninstallRegistryKey))
            {
                message.Append($", key \"{program.UninstallRegistryKey}\"");
            }
            if (program.InstallFolders.Count > 0)
            {
                message.Append($", folders \"{String.Join(";", program.InstallFolders)}\" ({program.FallbackExecutableName})");
            }

            // The lookup names include the uninstall key, which may be empty when the catalog
            // defines none.
            List<(UninstallHive Hive, UninstallRegistry.Product Product)> similarEntries =
                uninstallRegistry.FindSimilar([program.UninstallRegistryName, program.UninstallRegistryKey], [program.UninstallRegistryPublisher], 5);
            message.Append(similarEntries.Count == 0
                ? "; no similar Uninstall entries"
                : "; similar Uninstall entries:");
            foreach ((UninstallHive hive, UninstallRegistry.Product product) in similarEntries)
            {
                message.Append($" [{hive} \"{product.KeyName}\": \"{product.DisplayName}\" {product.Version} \"{product.Publisher}\" \"{product.InstallLocation}\"]");
            }

            message.Append("; entries read: ");
            // Per-hive counts show whether the uninstall data was read at all. Zero in every hive
            // points at reading, not at a naming mismatch.
            message.Append(String.Join(", ", Enum.GetValues<UninstallHive>().Select(hive => $"{hive} {uninstallRegistry.GetProducts(hive).Count}")));
            ServiceInterface.WriteToLog(message.ToString());
        }
        catch (Exception exception)
        {
            CommonUtilities.LogException(exception);
        }
    }

    // Beta builds are registered under the uninstall name with a " Beta" suffix; for the Edge Beta
    // executable the plain name is used the first time and the suffixed name afterwards.
    private static string GetRegistryName(XmlProgram program, string executableName, bool isInProgramFiles, bool isInProgramFilesx86, ref bool edgeChecked)
    {
        // The generic beta tag is tested before the Edge Beta executable. An executable matching
        // both always gets the suffixed name. Neither rule applies unless the program was seen in
        // a Program Files folder.
        if (executableName.Contains(GlobalsBrowser.BrowserBetaTag, StringComparison.CurrentCultureIgnoreCase) && (isInProgramFiles || isInProgramFilesx86))
        {
            return program.UninstallRegistryName + " Beta";
        }
        if (executableName.Contains(GlobalsBrowser.BrowserMicrosoftEdgeBetaExecutable, StringComparison.CurrentCultureIgnoreCase) && (isInProgramFiles || isInProgramFilesx86))
        {
            if (!edgeChecked)
            {
                edgeChecked = true;
                return program.UninstallRegistryName;
            }
            return program.UninstallRegistryName + " Beta";
        }
        return program.UninstallRegistryName;
    }

    private static DeleteInternetFilesTask CreateTaskFromXmlTask(XmlProgram program, XmlTask xmlTask, string? programInstallationFolder, bool majorVersionIsSupported, Version? installedVersion, PathResolutionService pathResolutionService)
    {
        var programTask = new DeleteInternetFilesTask
        {
            ProgramName = program.Name,
            ProgramKey = program.Key,
            PrivacyCategory = xmlTask.PrivacyCategory,
            Id = new Guid(xmlTask.Id),
            Name = GetPropertyByUiCulture(xmlTask.Name),
            NameForAnalyser = GetPropertyByUiCulture(xmlTask.NameForAnalyser),
            Description = GetPropertyByUiCulture(xmlTask.Description),
            InstalledProgramMajorVersionIsSupported = majorVersionIsSupported,
            Enabled = majorVersionIsSupported,
            InstalledVersion = installedVersion
        };

        try
        {
            programTask.IgnoreId = (BaseTask.IgnoreID)xmlTask.IgnoreId;
        }
        catch (Exception)
        {
            programTask.IgnoreId = BaseTask.IgnoreID.Default;
        }

        programTask.AdditionalConfigFile = program.AdditionalConfigFile;
        programTask.ProgramInstallationFolder = programInstallationFolder;
        programTask.CatalogProgram = program;
        programTask.CatalogTask = xmlTask;

        ResolveDerivedTargets(programTask, program, xmlTask, pathResolutionService);

        // Split always yields at least one entry. An empty ProcessName gives a single empty name.
        programTask.ProcessNames = program.ProcessName.Split(';').ToList();
        programTask.UninstallRegistryName = program.UninstallRegistryName;
        programTask.UninstallRegistryPublisher = program.UninstallRegistryPublisher;
        programTask.OnlyShowIfInstalled = program.OnlyShowIfInstalled;
        programTask.InternetFileType = xmlTask.InternetFileType;
        programTask.AllDeletableObjectsContainedOnSameDisk = programTask.AllDeletableObjectsContainedOnSameDisk;
        return programTask;
    }

    /// <summary>
    /// Resolves the placeholders of the task's file and registry targets and SQLite erase objects into
    /// the concrete paths for the installed program. Each placeholder expands to zero or more paths
    /// (such as every profile folder); a target is kept as one target per resolved path, and file and
    /// folder targets whose resolved path does not exist are dropped.
    /// </summary>
    /// <param name="programTask">The program-level task whose targets to resolve</param>
    /// <param name="program">The catalog program the task belongs to</param>
    /// <param name="xmlTask">The catalog task with the placeholder-based targets</param>
    /// <param name="pathResolutionService">The service that expands program-relative paths</param>
    internal static void ResolveDerivedTargets(DeleteInternetFilesTask programTask, XmlProgram program, XmlTask xmlTask, PathResolutionService pathResolutionService)
    {
        var eraseTargetList = new List<EraseTarget>();
        if (xmlTask.EraseTargets != null && xmlTask.EraseTargets.Count > 0)
        {
            eraseTargetList.AddRange(TaskConversionService.ResolveEraseTargets(xmlTask.EraseTargets, programTask.ProgramInstallationFolder, programTask.AdditionalConfigFile, program, pathResolutionService));
        }

        // A missing SQLite list stays null, while a present but empty one becomes an empty list.
        // Callers can tell the two cases apart.
        List<XmlSqLiteToModifyObject>? resolvedSqLitePathes = null;
        if (xmlTask.SqLiteToModify != null)
        {
            resolvedSqLitePathes = new List<XmlSqLiteToModifyObject>();
            foreach (XmlSqLiteToModifyObject sqLiteModifikationObject in xmlTask.SqLiteToModify)
            {
                // Each catalog entry expands to one object per resolved path, all sharing the same
                // script. Unlike file and folder targets, these paths are not checked for
                // existence.
                foreach (string resolvedPath in pathResolutionService.ReplaceKnownXMLTags(sqLiteModifikationObject.Path, XmlFileSystemObjectType.File, programTask.ProgramInstallationFolder, programTask.AdditionalConfigFile, program))
                {
                    resolvedSqLitePathes.Add(new XmlSqLiteToModifyObject
                    {
                        Path = resolvedPath,
                        Script = sqLiteModifikationObject.Script
                    });
                }
            }
        }
        programTask.PredefinedEraseTargets = eraseTargetList;
        programTask.SqLiteModifikationObjects = resolvedSqLitePathes;
    }

    private static EraseTarget[] ResolveEraseTargets(IEnumerable<EraseTarget> targets, string? programInstallationFolder, string? additionalConfigFile, XmlProgram? program, PathResolutionService pathResolutionService)
    {
        var resolvedTargets = new List<EraseTarget>();
        foreach (EraseTarget eraseTarget in targets)
        {
            // Partition targets map to the Region path type. Target kinds not listed here are
            // dropped without resolving.
            XmlFileSystemObjectType type = eraseTarget switch
            {
                FileTarget => XmlFileSystemObjectType.File,
                FolderTarget => XmlFileSystemObjectType.Folder,
                DiskTarget => XmlFileSystemObjectType.Disk,
                PartitionTarget => XmlFileSystemObjectType.Region,
                RegistryTarget => XmlFileSystemObjectType.Registry,
                _ => XmlFileSystemObjectType.Unknown,
            };

            if (type == XmlFileSystemObjectType.Unknown)
            {
                continue;
            }

            foreach (string resolvedPath in pathResolutionService.ReplaceKnownXMLTags(eraseTarget.Path, type, programInstallationFolder, additionalConfigFile, program))
            {
                // Only file and folder targets are checked on disk. Disk, partition and registry
                // targets are kept for every resolved path.
                bool targetIsMissing = eraseTarget switch
                {
                    FileTarget => !File.Exists(resolvedPath),
                    FolderTarget => !Directory.Exists(resolvedPath),
                    _ => false,
                };

                if (targetIsMissing)
                {
                    continue;
                }

                // A fresh target is built per resolved path so the catalog's placeholder targets
                // stay unchanged for later conversions. The folder exclusion list is copied for
                // the same reason. For example, a folder placeholder that expands to three profile
                // folders, two of which exist, yields two FolderTargets.
                EraseTarget? resolvedTarget = eraseTarget switch
                {
                    FileTarget fileTarget => new FileTarget
                    {
                        Path = resolvedPath,
                        Size = fileTarget.Size,
                        IsDisabled = fileTarget.IsDisabled,
                        Comment = fileTarget.Comment,
                        ReadableSizeString = fileTarget.ReadableSizeString
                    },
                    FolderTarget folderTarget => new FolderTarget
                    {
                        Path = resolvedPath,
                        Size = folderTarget.Size,
                        IsDisabled = folderTarget.IsDisabled,
                        Comment = folderTarget.Comment,
                        ReadableSizeString = folderTarget.ReadableSizeString,
                        PreserveRoot = folderTarget.PreserveRoot,
                        IncludeSubfolders = folderTarget.IncludeSubfolders,
                        IsReparsePoint = folderTarget.IsReparsePoint,
                        ExcludeSubfolders = folderTarget.ExcludeSubfolders.ToList()
                    },
                    DiskTarget diskTarget => new DiskTarget
                    {
                        Path = resolvedPath,
                        Size = diskTarget.Size,
                        IsDisabled = diskTarget.IsDisabled,
                        Comment = diskTarget.Comment,
                        ReadableSizeString = diskTarget.ReadableSizeString,

                        SerialNumber = diskTarget.SerialNumber,
                        VendorName = diskTarget.VendorName,
                        Revision = diskTarget.Revision,
                        DiskId = diskTarget.DiskId,
                        DiskName = diskTarget.DiskName,
                        DiskType = diskTarget.DiskType,
                        BusType = diskTarget.BusType,
                        SupportsUnErase = diskTarget.SupportsUnErase,
                        IsOnlyDestructableOffline = diskTarget.IsOnlyDestructableOffline,
                        Device = diskTarget.Device,
                    },
                    PartitionTarget partitionTarget => new PartitionTarget
                    {
                        Path = resolvedPath,
                        Size = partitionTarget.Size,
                        IsDisabled = partitionTarget.IsDisabled,
                        Comment = partitionTarget.Comment,
                        ReadableSizeString = partitionTarget.ReadableSizeString,

                        VolumeName = partitionTarget.VolumeName,
                        VolumeLetter = partitionTarget.VolumeLetter,
                        StartCluster = partitionTarget.StartCluster,
                        DriveNumber = partitionTarget.DriveNumber,
                        RegionNumber = partitionTarget.RegionNumber,
                        RegionId = partitionTarget.RegionId,
                        FileSystem = partitionTarget.FileSystem,
                        IsSystemDrive = partitionTarget.IsSystemDrive,
                        IsActive = partitionTarget.IsActive,
                        IsPageFileDrive = partitionTarget.IsPageFileDrive,

                        SerialNumber = partitionTarget.SerialNumber,
                        DiskId = partitionTarget.DiskId,
                        SupportsUnErase = partitionTarget.SupportsUnErase,
                        IsOnlyDestructableOffline = partitionTarget.IsOnlyDestructableOffline,
                        DiskName = partitionTarget.DiskName,
                        Device = partitionTarget.Device,
                    },
                    RegistryTarget registryTarget => new RegistryTarget
                    {
                        Path = resolvedPath,
                        Size = registryTarget.Size,
                        IsDisabled = registryTarget.IsDisabled,
                        Comment = registryTarget.Comment,
                        ReadableSizeString = registryTarget.ReadableSizeString
                    },
                    _ => null
                };

                if (resolvedTarget is not null)
                {
                    resolvedTargets.Add(resolvedTarget);
                }
            }
        }
        return resolvedTargets.ToArray();
    }

    private static string LoadSupportedProgramsFromResources()
    {
        // The resource name is fixed. Renaming or moving the embedded file makes this throw, and
        // then ToTaskList and LoadCatalog fail.
        using var stream = typeof(TaskConversionService).Assembly.GetManifestResourceStream("MelsaRa.SafeErase.Function.Browser.Configuration.SupportedPrograms_v2.xml")
            ?? throw new InvalidOperationException("Failed to load SupportedPrograms.xml from embedded resources. The resource may be missing or not properly embedded in the assembly.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static XmlPrograms GetAllXmlPrograms(string xmlData)
    {
        StringReader? textReader = null;
        XmlTextReader? xmlTextReader = null;
        try
        {
            XmlSerializer serializer = new XmlSerializer(typeof(XmlPrograms));
            textReader = new StringReader(xmlData);
            xmlTextReader = new XmlTextReader(textReader);
            // With no resolver, external DTDs and entities referenced by the document are not
            // fetched.
            xmlTextReader.XmlResolver = null;
            return (XmlPrograms)serializer.Deserialize(xmlTextReader)!;
        }
        catch (Exception ex)
        {
            CommonUtilities.LogException(ex);
            // Rethrowing after logging makes a broken catalog fail the whole load instead of
            // yielding an empty program list.
            throw;
        }
        finally
        {
            textReader?.Close();
            xmlTextReader?.Close();
        }
    }

    private static string GetPropertyByUiCulture(object? ofObject)
    {
        if (ofObject == null)
        {
            return string.Empty;
        }
        CultureInfo currentUICulture = Thread.CurrentThread.CurrentUICulture;
        // The localized value is read from a property named after the UI culture's two-letter
        // language code, for example "en" or "de". A missing property throws, and the caller skips
        // the program. A null property value gives an empty string.
        return ofObject.GetType().InvokeMember(currentUICulture.TwoLetterISOLanguageName, System.Reflection.BindingFlags.GetProperty, null, ofObject, Array.Empty<object>())?.ToString() ?? string.Empty;
    }
}
