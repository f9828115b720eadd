/*
 * Builds the single task for erasing report files, with ShowWhatToDelete set, and registers it in
 * AllTasks under its Guid. The task has no parent and does not override the enabled state. The
 * getter and Create build identical objects, and both are guarded by _instance and the inProgress
 * flag so that only the first caller constructs it. DeleteReportList passes a report set to that
 * set's own secure-delete routine and returns the outcome.
 */
using System;
using MelsaRa.SafeErase.Bases;
using MelsaRa.SafeErase.FunctionNano.Config;

namespace MelsaRa.SafeErase.FunctionNano
{
    /// <summary>
    /// Task zur Verwaltung der zu löschenden Dateien
    /// </summary>
    [Serializable]
    public class DeleteReportsTask : BaseTask
    {
        #region Fields

        public static Guid guid = new Guid("{A4E6E53B-563C-407a-B9F6-19077BA6F28A}");
        static DeleteReportsTask _instance;
        static bool inProgress;
        #endregion
        #region Properties

        /// <summary>
        /// Gibt eine einzelne Instanz der Klasse zurück
        /// </summary>
        public static DeleteReportsTask Instance
        {
            get
            {
                // Returns null if asked while construction is running, and the existing object
                // after it.
                if (_instance != null || inProgress) return _instance;

                inProgress = true;
                _instance = new DeleteReportsTask
                {
                    Id = guid,
                    Name = Resources.Properties.Strings.DeleteFilesFoldersTaskName,
                    NameForAnalyser = String.Empty,
                    Description = Resources.Properties.Strings.DeleteFilesFoldersTaskDescription,
                    ShowWhatToDelete = true
                };
                AllTasks.Add(guid, _instance);
                inProgress = false;
                return _instance;
            }
        }
        #endregion

        public static void Create()
        {
            if (_instance != null || inProgress) return;

            inProgress = true;
            _instance = new DeleteReportsTask
            {
                Id = guid,
                Name = Resources.Properties.Strings.DeleteFilesFoldersTaskName,
                NameForAnalyser = String.Empty,
                Description = Resources.Properties.Strings.DeleteFilesFoldersTaskDescription,
                ShowWhatToDelete = true
            };
            AllTasks.Add(guid, _instance);
            inProgress = false;
        }

        /// <summary>
        /// Uses no state of this task. It returns true exactly when SecureDeleteReport on the given
        /// report reports success.
        /// </summary>
        public bool DeleteReportList(XmlReportLite fileNamesOfReportsToDelete)
        {
            if (!fileNamesOfReportsToDelete.SecureDeleteReport())
            {
                return false;
            }
            return true;
        }
    }
}
