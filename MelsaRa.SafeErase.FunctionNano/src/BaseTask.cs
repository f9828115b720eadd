/*
 * Holds the state shared by every erase task: predefined and user-selected target objects,
 * program-install facts and availability flags, plus the static AllTasks registry that each
 * derived singleton getter adds itself to by Guid. ResolveTargetObjects is the main path. It
 * merges predefined and user objects through PredefinedAndUserTargetObjects and expands path
 * placeholders through ReplaceKnownXMLTags, which also fills in sizes. It then keeps existing
 * files, disks, partitions and regions as they are, and either keeps folders whole or expands them
 * into their files. Derived tasks fill PredefinedFileSystemObjects after construction, so the
 * constructor must create that list and the user collection first.
 */
using MelsaRa.Erase.FunctionNano;
using MelsaRa.SafeErase.FunctionNano.Configuration;
using MelsaRa.SafeErase.Resources.Properties;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace MelsaRa.SafeErase.FunctionNano
{
    [Serializable]
    public class BaseTask : ISerializable
    {
        /// <summary>
        /// When true, ResolveTargetObjects keeps each existing folder as a single entry instead of
        /// expanding it into the files under it; only derived classes can set it.
        /// </summary>
        protected bool DoNotResolveTargetObjects;
        public XmlInternetFileType InternetFileType;

        /// <summary>
        /// A null or empty value makes ProgramIsInstalled false; ReplaceKnownXMLTags passes this
        /// folder on for placeholder replacement.
        /// </summary>
        public string ProgramInstallationFolder;
        public Version InstalledVersion;

        public bool OnlyShowIfInstalled;
        /// <summary>
        /// Returns true as soon as one user-selected object matches both the object type and the
        /// disk type. Predefined objects are not searched, and a null user collection yields false.
        /// </summary>
        public bool ContainsUserSelectedObjectOfType(XmlFileSystemObjectType typeToSearch, XmlDiskType diskTypeToSearch)
        {
            if (UserSelectedFileSystemObjects == null)
            {
                return false;
            }
            foreach (XmlFileSystemObject userObject in this.UserSelectedFileSystemObjects)
            {
                if (userObject.ObjectType == typeToSearch && userObject.DiskType == diskTypeToSearch)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Starts true. When set false, ReasonForNotAvailible reports the program name and version
        /// as unsupported, unless the trial or IsNotAvailibleInBlueCon checks match first.
        /// </summary>
        public bool InstalledProgramMajorVersionIsSupported = true;
        /// <summary>
        /// Process-wide registry of tasks keyed by Id. Each derived Instance getter calls Add once
        /// when it creates its singleton; through IDictionary.Add a second entry with the same Guid
        /// throws ArgumentException.
        /// </summary>
        public static IDictionary<Guid, BaseTask> AllTasks = new ConcurrentDictionary<Guid, BaseTask>();
        /// <summary>
        /// Creates the empty collections that derived Instance getters later fill with ?.Add, and
        /// starts the task enabled.
        /// </summary>
        public BaseTask()
        {
            UserSelectedFileSystemObjects = new Collection<XmlFileSystemObject>();
          
            this.PredefinedFileSystemObjects = new List<XmlFileSystemObject>();

            this.ChildTasks = new List<BaseTask>();
            Enabled = true;
        }
        public List<BaseTask> ChildTasks { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// If true the Task will be executed 
        /// If false th task will be ignored
        /// If not shown because its parent is disabled its value will be ignored too
        /// </summary>
        public bool Enabled { get; set; }


        /// <summary>
        /// The base version only re-enables the task; derived classes can override it to decide
        /// from their own state.
        /// </summary>
        public virtual void UpdateEnabledState()
        {
            Enabled = true;
        }
        public Guid Id { get; set; }
        public enum IgnoreID
        {
            Default = 0,
            PasswordAndFormularFiles = 1,
            Favorites = 2,
            SiteSpecificData = 3
        }
        public IgnoreID IgnoreId { get; set; }
        public bool IsNotAvailibleInTrialPhase { get; set; }

        public bool IsNotAvailibleInBlueCon { get; set; }

        public string AdditionalConfigFile { get; set; }

        public List<string> ProcessNames { get; set; }


        public string Name { get; set; }
        public string NameForAnalyser { get; set; }
        public BaseTask Parent { get; set; }
        /// <summary>
        /// Builds a new collection on each read, predefined objects first and then user-selected
        /// ones. Duplicates are not removed, and either source list may be null.
        /// </summary>
        public IEnumerable<XmlFileSystemObject> PredefinedAndUserTargetObjects
        {
            get
            {
                Collection<XmlFileSystemObject> all = new Collection<XmlFileSystemObject>();
                if (PredefinedFileSystemObjects != null)
                {
                    foreach (XmlFileSystemObject obj in PredefinedFileSystemObjects)
                    {
                        all.Add(obj);
                    }
                }
                if (UserSelectedFileSystemObjects != null)
                {
                    foreach (XmlFileSystemObject obj in UserSelectedFileSystemObjects)
                    {
                        all.Add(obj);
                    }
                }
                return all;
            }
        }

        public List<XmlFileSystemObject> PredefinedFileSystemObjects { get; set; }
        public List<XmlSqLiteToModifyObject> SqLiteModifikationObjects { get; set; }
        public string ProgramName { get; set; }
        public string UninstallRegistryName { get; set; }
        public string UninstallRegistryPublisher { get; set; }
        [DefaultValue(false)]
        public bool AllDeletableObjectsContainedOnSameDisk { get; set; }

        public bool ProgramIsInstalled { get { return !string.IsNullOrEmpty(ProgramInstallationFolder); } }
        /// <summary>
        /// Empty when no version is known, so the unsupported-program message then holds only the
        /// program name followed by a space.
        /// </summary>
        public string DisplayProgramVersion { get { return InstalledVersion != null ? InstalledVersion.ToString() : string.Empty; } }
        /// <summary>
        /// The checks run in a fixed order: the trial restriction (only while
        /// SharedConfig.IsTrial), then IsNotAvailibleInBlueCon, then the unsupported major version.
        /// If none match, the admin-only message is returned.
        /// </summary>
        public string ReasonForNotAvailible
        {
            get
            {
                if (IsNotAvailibleInTrialPhase && SharedConfig.IsTrial)
                {
                    return Strings.FunctionNotAvailibleInTrialVersion;
                }
                if (this.IsNotAvailibleInBlueCon)
                {
                    return Strings.TaskOnlyEnabledForLive;

                }
                if(!InstalledProgramMajorVersionIsSupported)
                {
                    return string.Format(Resources.Properties.Strings.ProgramIsNotSupported, this.ProgramName + " "+ this.DisplayProgramVersion);
                }
                return Strings.TaskOnlyEnabledForAdmins;
            }
        }
        public bool ShowWhatToDelete { get; set; }

        public string TargetForFileMove { get; set; }
        public bool SaveTotalEraseReport { get; set; }

        public Collection<XmlFileSystemObject> UserSelectedFileSystemObjects { get; set; }

        // Implement this method to serialize data. The method is called 
        // on serialization.
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Use the AddValue method to specify serialized values.
            info.AddValue("Name", this.Name);
        }
     
        /// <summary>
        /// Returns the concrete objects to erase. ReplaceKnownXMLTags can turn one merged object
        /// into several, and only objects whose ObjectExists is true are kept. Types without a case
        /// below, such as RegistryKey, fall to default and are left out of the result.
        /// </summary>
        public List<XmlFileSystemObject> ResolveTargetObjects()
        {
            List<XmlFileSystemObject> objectFileList = new List<XmlFileSystemObject>();

            foreach (XmlFileSystemObject mainObject in this.ReplaceKnownXMLTags(PredefinedAndUserTargetObjects))
            {

                if (mainObject.ObjectExists)
                {
                    switch (mainObject.ObjectType)
                    {
                        case XmlFileSystemObjectType.File:
                        case XmlFileSystemObjectType.Disk:
                        case XmlFileSystemObjectType.Partition:
                        case XmlFileSystemObjectType.Region:
                            objectFileList.Add(mainObject);
                            break;
                        case XmlFileSystemObjectType.Folder:

                            if (DoNotResolveTargetObjects)
                            {
                                // Skips an object already in the list, as judged by
                                // XmlFileSystemObject equality.
                                if (!objectFileList.Contains(mainObject))
                                {
                                    objectFileList.Add(mainObject);
                                }
                            }
                            else
                            {
                                // Expands the folder into the files under it. The second argument
                                // is true unless DoNotDeleteRoot is set. Entries already in the
                                // list, by XmlFileSystemObject equality, are filtered out before
                                // adding.
                                List<XmlFileSystemObject> tmpObjectFileList = Helper.GetFilesOfFoldersRecursive(mainObject.ObjectPath, !(mainObject.DoNotDeleteRoot), false);
                                objectFileList.AddRange(tmpObjectFileList.Where(fileOfFolder => !objectFileList.Contains(fileOfFolder)));
                            }
                            break;

                        default:
                            break;
                    }
                }



            }
            return objectFileList;
        }
        /// <summary>
        /// Does nothing in the base class; tasks that take paths from the caller override it.
        /// </summary>
        public virtual void AddObjectNamesToSelectedObjects(string[] objectsToAdd)
        {
        }
       
        /// <summary>
        /// For each input object, XmlPrograms.ReplaceKnownXMLTags turns its path into zero or more
        /// concrete paths, using the install folder and AdditionalConfigFile. Each path becomes a
        /// new object with the same type and DoNotDeleteRoot flag. Sizes are then set for files and
        /// folders that exist. An exception while measuring is swallowed and leaves that size as
        /// constructed, so one unreadable path does not stop the rest. The output keeps the input
        /// order.
        /// </summary>
        internal XmlFileSystemObject[] ReplaceKnownXMLTags(IEnumerable<XmlFileSystemObject> objectsToProcess)
        {
            List<XmlFileSystemObject> resolvedObjects = new List<XmlFileSystemObject>();

            foreach (XmlFileSystemObject currentObject in objectsToProcess)
            {
                List<XmlFileSystemObject> newObjects = new List<XmlFileSystemObject>();
                foreach (string path in XmlPrograms.ReplaceKnownXMLTags(currentObject.ObjectPath, currentObject.ObjectType, this.ProgramInstallationFolder, this.AdditionalConfigFile))
                {
                    XmlFileSystemObject foo = new XmlFileSystemObject(path, currentObject.ObjectType, currentObject.DoNotDeleteRoot);
                    newObjects.Add(foo);
                }
                foreach (var item in newObjects)
                {
                    if (item.ObjectType == XmlFileSystemObjectType.File)
                    {
                        if (File.Exists(item.ObjectPath))
                        {
                            try
                            {
                                item.Size = new FileInfo(item.ObjectPath).Length;
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                        
                    }
                    else if (item.ObjectType == XmlFileSystemObjectType.Folder)
                    {
                        if(Directory.Exists(item.ObjectPath))
                        {
                            try
                            {
                                item.Size = Helper.GetDirectorySize(item.ObjectPath, false);
                            }
                            catch (Exception ex)
                            {
                            }
                            
                        }
                       
                    }
                }

               

                resolvedObjects.AddRange(newObjects);
            }
            return resolvedObjects.ToArray();
        }
    }
}
