namespace FunctionCore
{
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using FunctionCore.StringResources;

// Summary:
// Represents a base task that can be used to perfrom actions on a system.

  [Serializable()]
  public class BaseTask : ISerializable
  {
    /// <summary>
    /// A reference to all BaseTasks that are read to run on  system.
    /// </summary>
    public static IDictionary<Guid, BaseTask> AllTasks = new Dictionary<Guid, BaseTask>();
    public bool InstalledProgramMajorVersionIsSupported = true;
    protected bool DoNotResolveTargetObjects = false;
    public List<string> ExecutableNames;
    public XmlInternetFileType InternetFileType;
    public string ProgramInstallationFolder;
    public int? InstalledVersion;
    public bool OnlyShowIfInstalled = false;

      /// <summary>
      /// Starts with empty target collections and an empty child task list so the enumerating
      /// members can run without null checks. A new task is enabled until UpdateEnabledState runs.
      /// </summary>
      public BaseTask()
    {
      UserSelectedFileSystemObjects = new Collection<XmlFileSystemObject>();
      PredefinedFileSystemObjects = new List<XmlFileSystemObject>();
      ChildTasks = new List<BaseTask>();
      Enabled = true;
    }

    /// <summary>
    /// Returns the result of the first predefined or user-selected object that fails its check, so
    /// a caller sees only one reason. When every object passes, or there are no objects at all, the
    /// result is a success.
    /// </summary>
    public virtual XmlFileSystemObject.SecureDeletionCheckResult CanBeSecurelyDeleted
    {
      get
      {
        foreach (var objectToCheck in PredefinedAndUserTargetObjects)
        {
          var objectCheckResult = objectToCheck.CanBeSafelyDeleted();
          if (!objectCheckResult.CheckResult)
          {
            return objectCheckResult;
          }
        }
        return new XmlFileSystemObject.SecureDeletionCheckResult { CheckResult = true };
      }
    }


    /// <summary>
    /// A match needs both the object type and the disk type to be equal. A null user selection
    /// counts as no match rather than throwing.
    /// </summary>
    public bool ContainsUserSelectedObjectOfType(XmlFileSystemObjectType typeToSearch, XmlDiskType diskTypeToSearch)
    {
      if (UserSelectedFileSystemObjects == null)
        return false;
      foreach (XmlFileSystemObject fileSystemObject in UserSelectedFileSystemObjects)
      {
        if (fileSystemObject.ObjectType == typeToSearch
            && fileSystemObject.DiskType == diskTypeToSearch)
          return true;
      }
      return false;
    }

    /// <summary>
    /// Summary:
    /// A list of all child tasks that belongs to this task.
    /// </summary>
    public List<BaseTask> ChildTasks { get; set; }
    /// <summary>
    /// Summary:
    /// A description of what the tasks do.
    /// </summary>
    public string Description { get; set; }
    /// <summary>
    /// Summary:
    /// True if task are enabled, else false.
    /// </summary>
    public bool Enabled { get; set; }
        
    /// <summary>
    /// This base version always enables the task. Derived tasks can override it, and
    /// Constants.RegistrationData calls it on every registered task whenever the registration data
    /// is replaced.
    /// </summary>
    public virtual void UpdateEnabledState()
    {
      Enabled = true;
    }

    /// <summary>
    /// Summary:
    /// Returns the unique id of task.
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>
    /// Summary:
    /// Returns a flag enumeartor what data can be ignored.
    /// </summary>
    public IgnoreID IgnoreId { get; set; }
    /// <summary>
    /// Summary:
    /// Indice that this task is not availible in the trial phase and when neccesary,
    /// this value reflects the value in the read regpath for trial restrictions.
    /// </summary>
    public bool IsNotAvailibleInTrialPhase { get; set; }

    //Summary:
    ///Indicator that this task is availible only in the blue con version.
    ///and when neccesary, this value reflects the value in the read reg path 
    ///for trial restrictions.
    public bool IsNotAvailibleInBlueCon { get; set; }     
    /// <summary>
    /// Summary:
    /// String containing the absolute path, where a additional config file can be readed.
    /// </summary>
    public string AdditionalConfigFile { get; set; }
    /// <summary>
    /// Summary:
    /// Contains a list of processes which needs to be terminated before task operation.
    /// </summary>
    public List<string> ProcessNames { get; set; }

    /// <summary>
    /// Summary:
    /// Contains the task name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Summary:
    /// Contains the name for the analyser. If null, use name.
    /// </summary>
    public string NameForAnalyser { get; set; }

    /// <summary>
    /// Summary:
    /// The tasks parent task, that can be null.
    /// </summary>
    public BaseTask Parent { get; set; }
    /// <summary>
    /// Summary:
    /// Indicates if object can be forced to overwrite with zeros, if it is locked by
    /// another process.
    /// </summary>
    public bool OverwriteWithZerosIfLocked { get; set; }

    /// <summary>
    /// Builds a new collection on each read, with the predefined objects first and the
    /// user-selected objects after them. Adding to or removing from the result does not change the
    /// task. Duplicates are kept.
    /// </summary>
    public Collection<XmlFileSystemObject> PredefinedAndUserTargetObjects
    {
      get
      {
        var targetObjects = new Collection<XmlFileSystemObject>();
        foreach (var predefinedItem in PredefinedFileSystemObjects)
        {
          targetObjects.Add(predefinedItem);
        }
        foreach (var userSelected in UserSelectedFileSystemObjects)
        {
          targetObjects.Add(userSelected);
        }

        return targetObjects;
      }
    }

    /// <summary>
    /// Summary:
    /// Contains a collection of predefined objects that can be found or not. If it exists it should be deleted.
    /// </summary>
    public List<XmlFileSystemObject> PredefinedFileSystemObjects { get; set; }

    public List<XmlSqLiteToModifyObject> SqLiteModifikationObjects { get; set; }

    public string ProgramName { get; set; }
    //For Modern Programs
    public string UninstallRegistryName { get; set; }
    public string UninstallRegistryPublisher { get; set; }

    /// <summary>
    /// Indice is true if all delete-able objects couldbe containend in
    /// this folder.
    /// </summary>
    [System.ComponentModel.DefaultValue(false)]
    public bool AllDeletableObjectsContainedOnSameDisk { get; set; }
        
    /// <summary>
    /// Summary:
    /// True if program is installed on target computer.
    /// </summary>
    public bool ProgramIsInstalled
    {
      get
      {
        // A task counts as installed only when an installation folder is known. An empty string
        // counts the same as null.
        return !String.IsNullOrEmpty(ProgramInstallationFolder);
      }
    }
    public string DisplayProgramVersion
    {
      get
      {
          // Gives an empty string when no version was detected, because the nullable int is empty.
          return InstalledVersion.ToString();
      }
    }

    /// <summary>
    /// The checks run in priority order: trial restriction first, then the edition restriction,
    /// then an unsupported program version. If none of them applies, the reason falls back to
    /// missing admin rights, so this is only meaningful for a task that is actually disabled.
    /// </summary>
    public string ReasonForNotAvailible
    {
        get
        {
          if (IsNotAvailibleInTrialPhase && Constants.RegistrationData.pbIsTrial)
            return Strings.FunctionNotAvailibleInTrialVersion;
          if (IsNotAvailibleInBlueCon)
            return Strings.TaskOnlyEnabledForLive;
          if (!InstalledProgramMajorVersionIsSupported)
            return String.Format(Strings.ProgramIsNotSupported , (this.ProgramName + " " + this.DisplayProgramVersion));

          return Strings.TaskOnlyEnabledForAdmins;
        }
    }

    /// <summary>
    ///   Returns all user selected objects that are existing.
    /// </summary>
    public Collection<XmlFileSystemObject> ResolvedUserSelectObjects
    {
      // Copies the selection into a list before filtering, so later changes to
      // UserSelectedFileSystemObjects do not affect the returned set.
      get { return XmlFileSystemObject.RetrieveExistingObjects(new List<XmlFileSystemObject>(UserSelectedFileSystemObjects)); }
    }

    /// <summary>
    /// Indicates if user should be alerted before starting a secure delete.
    /// </summary>
    public bool ShowWhatToDelete { get; set; }

    /// <summary>
    /// Contains a list of known major versions that this progor are tested with.
    /// </summary>
    public List<int> SupportedMajorProgramVersions { get; set; }
    /// <summary>
    ///  If the task moves files from a location to other location this property
    ///  is not null.
    /// </summary>
    public string TargetForFileMove { get; set; }

    /// <summary>
    /// Summary:
    /// Indicates if report of wiping process should be saved.
    /// </summary>
    public bool SaveTotalEraseReport { get; set; }

    /// <summary>
    /// Contains a List of selected files, that are selected in user interface.
    /// </summary>
    public Collection<XmlFileSystemObject> UserSelectedFileSystemObjects { get; set; }

    /// <summary>
    /// Only the name is written. Any other state is not part of the serialized form.
    /// </summary>
    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue("Name", Name);
    }

    /// <summary>
    /// Expands the predefined and user targets into the concrete objects to erase. Placeholder tags
    /// are resolved first, and objects that do not exist are dropped.
    /// </summary>
    public List<XmlFileSystemObject> ResolveTargetObjects()
    {            
      var targetObjects = new List<XmlFileSystemObject>();
      // Tag replacement can turn one configured entry into several real paths, so this loop works
      // on the expanded array.
      foreach (var loadedObject in ReplaceKnownXMLTags(PredefinedAndUserTargetObjects))
      {
        if (!loadedObject.ObjectExists)
          continue;

        switch (loadedObject.ObjectType)
        {
          // These types are added as they are, without checking for duplicates.
          case XmlFileSystemObjectType.File:
          case XmlFileSystemObjectType.Ini:
          case XmlFileSystemObjectType.ServiceDomainNameFolder:
          case XmlFileSystemObjectType.WebSite:
            targetObjects.Add(loadedObject);
            break;

          case XmlFileSystemObjectType.Folder:
            // When DoNotResolveTargetObjects is set, the folder itself is the target and its
            // contents are not listed.
            if (this.DoNotResolveTargetObjects)
            {
              if (!targetObjects.Contains(loadedObject))
                targetObjects.Add(loadedObject);
            }
            else
            {
              // The second argument is true unless the folder's root must be kept, so a folder
              // marked DoNotDeleteRoot contributes only its contents.
              var existingFiles = Helper.GetFilesOfFoldersRecursive(loadedObject.ObjectPath, !loadedObject.DoNotDeleteRoot, false);
              // Skips files that are already collected, so overlapping folders add each file only
              // once. Each Contains call scans the whole list, which makes large folders costly.
              targetObjects.AddRange(existingFiles.Where(fileOfFolder => !targetObjects.Contains(fileOfFolder)));
            }
            break;

          // Other object types, such as registry or database entries, are handled by other code.
          default:
            //Ignore all other types. They handled outside this class
            break;
        }
      }
      return targetObjects;
    }
          
    public virtual void AddObjectNamesToSelectedObjects(string[] objectsToAdd)
    {}

    /// <summary>
    /// Resolves each object's path tags against the installation folder and additional config file.
    /// Each resulting path becomes a new object that keeps the original type and DoNotDeleteRoot
    /// flag, so the input objects are not modified.
    /// </summary>
    internal XmlFileSystemObject[] ReplaceKnownXMLTags(IEnumerable<XmlFileSystemObject> objectsToProcess)
    {
      var fileSystemObjects = new List<XmlFileSystemObject>();
      foreach (var objectToProceess in objectsToProcess)
      {
        var resolvedObjectsPath = new List<XmlFileSystemObject>();
        var resolvedPaths = XmlPrograms.ReplaceKnownXMLTags(objectToProceess.ObjectPath,
            objectToProceess.ObjectType,
            ProgramInstallationFolder, AdditionalConfigFile);

        foreach (var resolvedPath in resolvedPaths)
        {
          resolvedObjectsPath.Add(new XmlFileSystemObject(resolvedPath, objectToProceess.ObjectType,
                                                          objectToProceess.DoNotDeleteRoot));
        }

        foreach (var resolvedObjectPath in resolvedObjectsPath)
        {
          // Size is filled in only for files and folders. Other types keep their default size.
          if (resolvedObjectPath.ObjectType == XmlFileSystemObjectType.File)
          {
            try
            {
              // A missing or unreadable file is swallowed here, and its size stays unset instead
              // of stopping the whole resolution.
              resolvedObjectPath.Size = new FileInfo(resolvedObjectPath.ObjectPath).Length;
            }
            catch(DirectoryNotFoundException){}
            catch(FileNotFoundException){}
            catch{}
           
            //we are not interested in exceptions here
          }

          else if (resolvedObjectPath.ObjectType == XmlFileSystemObjectType.Folder)
          {
            try
            {
              // The second argument is false here, the same value used for file listing above.
              resolvedObjectPath.Size = Helper.GetDirectorySize(resolvedObjectPath.ObjectPath, false);
            }
            catch (DirectoryNotFoundException){}
            catch(FileNotFoundException){}
            catch{}

            //we are not interested in exceptions here
          }
        }
        fileSystemObjects.AddRange(resolvedObjectsPath);
      }

      return fileSystemObjects.ToArray();
    }

    /// <summary>
    /// The base task reports an empty result. HasConflicts on that result is false because no
    /// targets were ever added.
    /// </summary>
    public virtual ConflictedBaseTask CheckForConflictsOfTask(Collection<BaseTask> whereToSearch)
    {
      var foundConflicts = new ConflictedBaseTask();
      return foundConflicts;
    }

    #region Nested type: TaskSendingProgressMessageEventArgs

    /// <summary>
    /// Carries a single, immutable progress text.
    /// </summary>
    public class TaskSendingProgressMessageEventArgs : EventArgs
    {
      readonly string _message;

      public TaskSendingProgressMessageEventArgs(string message)
      {
        _message = message;
      }

      public string Message
      {
        get { return _message; }
      }
    }

    #endregion

    #region Nested type: IgnoreId

    public enum IgnoreID
    {
      Default,
      PasswordAndFormularFiles,
      Favorites,
      SiteSpecificData
    }

    #endregion
  }
}
