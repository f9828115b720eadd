using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Tasks;

/// <summary>
/// Base for all erase tasks: it holds predefined and user-selected erase targets and resolves them
/// to the files, folders and keys the engine erases.
/// </summary>
[Serializable]
public class BaseTask
{
  /// <summary>
  /// Shared registry keyed by task Guid; each singleton adds itself once, and a second add of the
  /// same Guid throws.
  /// </summary>
  public static IDictionary<Guid, BaseTask> AllTasks = new ConcurrentDictionary<Guid, BaseTask>();

  public enum IgnoreID
  {
    Default = 0,
    PasswordAndFormularFiles = 1,
    Favorites = 2,
    SiteSpecificData = 3
  }

  /// <summary>
  /// When set, folders stay whole instead of being expanded into their files.
  /// </summary>
  public bool DoNotResolveTargetObjects { get; set; }

  public Guid Id { get; set; }
  public string Name { get; set; } = string.Empty;
  public string NameForAnalyser { get; set; } = string.Empty;
  public string Description { get; set; } = string.Empty;
  public BaseTask? Parent { get; set; }
  public List<BaseTask> ChildTasks { get; set; } = new();

  /// <summary>
  /// If true the Task will be executed 
  /// If false th task will be ignored
  /// If not shown because its parent is disabled its value will be ignored too
  /// </summary>
  public bool Enabled { get; set; } = true;

  public IgnoreID IgnoreId { get; set; }
  public bool IsNotAvailibleInTrialPhase { get; set; }
  public bool IsNotAvailibleInBlueCon { get; set; }
  public bool ShowWhatToDelete { get; set; }
  public string? TargetForFileMove { get; set; }
  public bool SaveTotalEraseReport { get; set; }

  // Installed-program data of the catalog (browser) tasks.
  public XmlProgram? CatalogProgram { get; set; }
  public XmlTask? CatalogTask { get; set; }
  public XmlPrivacyCategory PrivacyCategory { get; set; }
  public XmlInternetFileType InternetFileType { get; set; }
  public List<XmlSqLiteToModifyObject>? SqLiteModifikationObjects { get; set; }
  public string? ProgramKey { get; set; }
  public string? ProgramName { get; set; }
  public string? ProgramInstallationFolder { get; set; }
  public Version? InstalledVersion { get; set; }
  public bool InstalledProgramMajorVersionIsSupported { get; set; } = true;
  public bool OnlyShowIfInstalled { get; set; }
  public List<string>? ProcessNames { get; set; }
  public string? AdditionalConfigFile { get; set; }
  public string? UninstallRegistryName { get; set; }
  public string? UninstallRegistryPublisher { get; set; }
  [DefaultValue(false)]
  public bool AllDeletableObjectsContainedOnSameDisk { get; set; }

  public bool ProgramIsInstalled => !string.IsNullOrEmpty(ProgramInstallationFolder);
  public string DisplayProgramVersion => InstalledVersion != null ? InstalledVersion.ToString() : string.Empty;

  public List<EraseTarget>? PredefinedEraseTargets { get; set; } = new();
  public Collection<EraseTarget>? UserSelectedEraseTargets { get; set; } = new();

  /// <summary>
  /// Returns a fresh copy that lists predefined targets before user ones; duplicates are not
  /// removed.
  /// </summary>
  public IEnumerable<EraseTarget> PredefinedAndUserEraseTargets
  {
    get
    {
      var all = new List<EraseTarget>();
      if (PredefinedEraseTargets != null) all.AddRange(PredefinedEraseTargets);
      if (UserSelectedEraseTargets != null) all.AddRange(UserSelectedEraseTargets);
      return all;
    }
  }

  /// <summary>
  /// All targets of the task as they were chosen, not yet resolved.
  /// </summary>
  public IEnumerable<EraseTarget> GetAllTargets() => PredefinedAndUserEraseTargets;

  public virtual void UpdateEnabledState()
  {
    Enabled = true;
  }

  public virtual void AddObjectNamesToSelectedObjects(string[] objectsToAdd)
  {
  }

  /// <summary>Drops the user's selection; the predefined targets stay.</summary>
  public void ClearSelectedObjects() => UserSelectedEraseTargets?.Clear();

  /// <summary>
  /// The task's existing targets as chosen (folders stay whole) and the browser databases it
  /// modifies, as files; each is reported to <paramref name="progress"/> as it is found.
  /// </summary>
  public Task<List<EraseTarget>> EnumerateTargetsAsync(IProgress<EraseTarget>? progress, CancellationToken cancellationToken)
  {
    return Task.Run(() =>
    {
      var found = new List<EraseTarget>();
      var databases = SqLiteModifikationObjects?.Select(o => (EraseTarget)new FileTarget(o.Path, 0)) ?? [];
      foreach (var target in GetAllTargets().Concat(databases))
      {
        cancellationToken.ThrowIfCancellationRequested();
        if (!target.Exists || found.Contains(target))
          continue;
        found.Add(target);
        progress?.Report(target);
      }
      return found;
    }, cancellationToken);
  }

  /// <summary>
  /// Expands targets to erasable items; entries that do not exist are skipped. A folder becomes
  /// its files and subfolders (and itself unless PreserveRoot is set), unless
  /// DoNotResolveTargetObjects keeps it whole.
  /// </summary>
  public List<EraseTarget> ResolveEraseTargets()
  {
    var resolved = new List<EraseTarget>();

    foreach (var target in PredefinedAndUserEraseTargets)
    {
      if (!target.Exists)
        continue;

      if (target is FolderTarget folder && !DoNotResolveTargetObjects)
      {
        resolved.AddRange(Helper.GetFilesOfFoldersRecursive(folder.Path, !folder.PreserveRoot, false)
                                .Where(item => !resolved.Contains(item)));
      }
      else if (!resolved.Contains(target))
      {
        resolved.Add(target);
      }
    }

    return resolved;
  }
}
