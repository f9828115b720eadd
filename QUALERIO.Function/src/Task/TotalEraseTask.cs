/*
 * Erases every partition and region through one shared task that is built on demand and registered
 * in BaseTask.AllTasks. Enabled combines administrator rights, the total-erase policy and a
 * non-trial registration, or Helper.AmIBlueCon() alone. CanBeSecurelyDeleted checks each entry
 * from ManagedMethods.GetDrivesAndRegions against the whole list and reports the first one that
 * cannot be erased.
 */
using System;
using System.Collections.Generic;
using QUALERIO.Function.Task;
using FunctionCore;
using System.Xml.Serialization;
using System.ComponentModel;

namespace QUALERIO.Function.Task
{
    [Serializable]
    public class TotalEraseTask : BaseTask
    {
        #region Member Declarations

        static TotalEraseTask _instance;
        public static Guid guid = new Guid("{12BE9B8E-6106-4e83-B173-1565D1F2D457}");

        /// <summary>
        /// Starts false for the shared instance; nothing in this class reads it.
        /// </summary>
        public bool AlsoDeleteExternalDrives;

        static bool inProgress = false;

        #endregion
        
        #region  Instance Property
        public static TotalEraseTask Instance
        {
            get
            {
                // Same guarded lazy construction as the other task singletons; _instance is
                // assigned before UpdateEnabledState because that method reads Instance.
                if ((_instance == null) && (!inProgress))
                {
                    inProgress = true;

                    _instance = new TotalEraseTask() { Id = TotalEraseTask.guid, IsNotAvailibleInTrialPhase = true, Name = Strings.TotalEraseTaskName, NameForAnalyser = string.Empty, Description = Strings.TotalEraseTaskDescription, AlsoDeleteExternalDrives = false };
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

                _instance = new TotalEraseTask() { Id = TotalEraseTask.guid, IsNotAvailibleInTrialPhase = true, Name = Strings.TotalEraseTaskName, NameForAnalyser = string.Empty, Description = Strings.TotalEraseTaskDescription, AlsoDeleteExternalDrives = false };
                _instance.UpdateEnabledState();

                BaseTask.AllTasks.Add(guid, _instance);

                inProgress = false;

            }
        }
        #endregion

        public override void UpdateEnabledState()
        {
            // The AmIBlueCon() term overrides the other three: when it returns true, the task is
            // enabled even for a non-administrator on a trial registration.
            TotalEraseTask.Instance.Enabled = (Helper.UserIsAdministrator && SettingsClass.Policy_Allow_TotalErase && !FunctionCore.Constants.RegistrationData.pbIsTrial) || FunctionCore.Helper.AmIBlueCon();


        }


        public override XmlFileSystemObject.SecureDeletionCheckResult CanBeSecurelyDeleted
        {
            get
            {

                // The list is fetched once, so every entry is checked against the same set of
                // drives and regions. An empty list goes straight to the success result.
                List<XmlFileSystemObject> drivesAndRegions = ManagedMethods.GetDrivesAndRegions(true, true, false, false);

                //Check every partition and region using the CanBeSafelyDeleted Method
                foreach (XmlFileSystemObject currentPartition in drivesAndRegions)
                {
                    // For a failing entry, CanBeSafelyDeleted runs a second time and that second
                    // result is returned. Checking stops at the first failure, so later entries
                    // are not examined.
                    if (!currentPartition.CanBeSafelyDeleted(drivesAndRegions).CheckResult)
                    {
                        //Return false and the result message, if one of the partitions or regions cant be erased
                        return currentPartition.CanBeSafelyDeleted(drivesAndRegions);
                    }
                    
                    

                }



                //All above checks passed. The total erase can be executed
                return new XmlFileSystemObject.SecureDeletionCheckResult() { CheckResult = true };

            }
        }

   

    }
}
