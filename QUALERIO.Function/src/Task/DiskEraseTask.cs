/*
 * Wipes whole partitions or disks through one shared task that is built on demand and registered
 * in BaseTask.AllTasks. Its selected objects come either from drive letters or from a physical
 * disk number, looked up among the entries returned by ManagedMethods.GetDrivesAndRegions. It is
 * enabled only for administrators, and CheckForConflictsOfTask reports where its selection
 * overlaps the targets of other tasks in a given collection. The members read and fill the shared
 * _instance rather than the object they are called on.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security;
using FunctionCore;
using System;

namespace QUALERIO.Function.Task
{
    public class DiskEraseTask : BaseTask
    {
        public static Guid guid = new Guid("{24EE8C9D-2E7C-456f-8933-5777B6CB55CF}");

        static DiskEraseTask _instance;

        static bool inProgress = false;

        public static DiskEraseTask Instance
        {
            get
            {

                // Same guarded lazy construction as the other task singletons; a re-entrant call
                // while inProgress is set returns the field unchanged.
                if ((_instance == null) && (!inProgress))
                {
                    inProgress = true;

                    _instance = new DiskEraseTask() { Id = DiskEraseTask.guid, Name = Strings.WipePartitionTaskName, NameForAnalyser = string.Empty, Description = Strings.WipePartitionTaskDescription, ShowWhatToDelete = true };
                    // Runs after _instance is assigned, because UpdateEnabledState reads Instance.
                    _instance.UpdateEnabledState();

                    BaseTask.AllTasks.Add(guid, _instance);

                }
                inProgress = false;
                return _instance;
            }
        }

        public static void Create()
        {
            if ((_instance == null) && (!inProgress))
            {
                inProgress = true;

                _instance = new DiskEraseTask() { Id = DiskEraseTask.guid, Name = Strings.WipePartitionTaskName, NameForAnalyser = string.Empty, Description = Strings.WipePartitionTaskDescription, ShowWhatToDelete = true };
                _instance.UpdateEnabledState();

                BaseTask.AllTasks.Add(guid, _instance);

                inProgress = false;

            }
        }

        public override void UpdateEnabledState()
        {
            DiskEraseTask.Instance.Enabled = Helper.UserIsAdministrator;
        }

        public override ConflictedBaseTask CheckForConflictsOfTask(Collection<BaseTask> whereToSearch)
        {
            // This object is returned even when nothing is added to it.
            ConflictedBaseTask conflict = new ConflictedBaseTask() { SourceConflictBaseTask = Instance };


            foreach (BaseTask task in whereToSearch)
            {
                // Other DiskEraseTask entries are skipped. Every other task's predefined and user
                // targets are paired with each object selected here.
                if (!(task is DiskEraseTask))
                {
                    
                    foreach (XmlFileSystemObject otherTargetFileSystemObject in task.PredefinedAndUserTargetObjects)
                    {
                        foreach (XmlFileSystemObject myTargetDirectory in Instance.UserSelectedFileSystemObjects)
                        {
                            // An ArgumentException thrown while comparing a pair is swallowed, so
                            // that pair counts as no conflict and the scan goes on.
                            try
                            {
                                // Overlap in either direction counts. Each matching pair adds one
                                // source entry and one target entry, so a selected object that
                                // matches several targets is passed to
                                // AddSourceConflictedSystemObject once per match.
                                if (myTargetDirectory.Equals(otherTargetFileSystemObject)
                                    || myTargetDirectory.Contains(otherTargetFileSystemObject) || otherTargetFileSystemObject.Contains(myTargetDirectory))
                                {
                                    conflict.AddSourceConflictedSystemObject(myTargetDirectory);
                                    conflict.AddTargetofConflict(task, otherTargetFileSystemObject);
                                   
                                }
                            }
                            catch (ArgumentException)
                            {}
                           
                        }

                        
                    }
                }
            }


            return conflict;
        }

        public void AddObjectViaDiskNumberToSelectedObject(int diskNumber)
        {
            // Every returned entry whose DriveNumber matches and whose type is Drive is added.
            // diskRemoved records that at least one was found.
            List<XmlFileSystemObject> tmp = ManagedMethods.GetDrivesAndRegions(false, false, false, true);
            bool diskRemoved = false;

            foreach (XmlFileSystemObject fso in tmp)
            {
                if (fso.DriveNumber == diskNumber && fso.ObjectType == XmlFileSystemObjectType.Drive)
                {
                    _instance.UserSelectedFileSystemObjects.Add(fso);
                    diskRemoved = true;
                }
            }

            // A disk number with no matching drive entry adds nothing and is reported by throwing
            // NotSupportedException.
            if (!diskRemoved)
            {
                throw new NotSupportedException();
            }
        }

        public static bool CheckIfObjectWithDriveLetterSuitableForDiskErase(string driveLetter)
        {
            // True when the letter resolves to a partition entry, using the same lookup as
            // AddObjectNamesToSelectedObjects.
            return GetObjectForEraseViaDriveLetter(driveLetter) != null;
        }

        private static XmlFileSystemObject GetObjectForEraseViaDriveLetter(string driveLetter)
        {

            // Null or empty input yields null before driveLetter[0] would be indexed.
            if (string.IsNullOrEmpty(driveLetter)) { return null; }


            foreach (XmlFileSystemObject fso in ManagedMethods.GetDrivesAndRegions(false, false, false, false))
            {
                if (!string.IsNullOrEmpty(fso.ObjectMnemonicName) && fso.ObjectMnemonicName.Length >= 1)
                {
                    // Only the first character of each side is compared, after upper-casing. So
                    // "c", "C:" and "c:\" all match an entry whose name starts with C, and the
                    // first match in list order wins.
                    if (fso.ObjectMnemonicName[0].ToString().ToUpper() == driveLetter[0].ToString().ToUpper())
                    {
                        return fso;
                    }
                }
            }

            //No suitable partition found

            return null;
        }


        public override void AddObjectNamesToSelectedObjects(string[] objectsToAdd)
        {
            // Letters with no matching entry are skipped silently. Each lookup fetches the list
            // again and appends its match, so a repeated letter adds that partition again.
            foreach (string driveLetterToAdd in objectsToAdd)
            {
                XmlFileSystemObject itemToAdd = GetObjectForEraseViaDriveLetter(driveLetterToAdd);

                if (itemToAdd != null)
                {
                    _instance.UserSelectedFileSystemObjects.Add(itemToAdd);
                }

            }
        }

    }
}
