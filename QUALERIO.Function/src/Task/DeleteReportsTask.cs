/*
 * Provides one shared task used to delete saved reports, built by Instance or Create and
 * registered in BaseTask.AllTasks under guid. It reuses the files-and-folders name and description
 * strings and sets ShowWhatToDelete. DeleteReportList hands a single XmlReportLite to its
 * SecureDeleteReport and passes the result on.
 */
using System;
using FunctionCore;
using QUALERIO.Function.Xml;

namespace QUALERIO.Function.Task {
    [Serializable]
    public class DeleteReportsTask : FunctionCore.BaseTask {

        #region Fields

        private static DeleteReportsTask _instance;
        /// <summary>
        /// True only while construction runs; here it is cleared inside the creation block, so
        /// reads of an existing instance leave it alone.
        /// </summary>
        private static bool inProgress;

        #endregion

        #region Properties

        public static DeleteReportsTask Instance {
            get {
                if (_instance == null && !inProgress) {
                    {
                        inProgress = true;
                        _instance = new DeleteReportsTask {
                            Id = guid,
                            Name = Strings.DeleteFilesFoldersTaskName,
                            NameForAnalyser = string.Empty,
                            Description = Strings.DeleteFilesFoldersTaskDescription,
                            ShowWhatToDelete = true
                        };
                        FunctionCore.BaseTask.AllTasks.Add(guid, _instance);

                        inProgress = false;
                    }
                }

                return _instance;
            }
        }
        /// <summary>
        /// Same construction as Instance, for callers that only need the task to exist.
        /// </summary>
        public static void Create() {
            if (_instance == null && !inProgress) {
                {
                    inProgress = true;

                    _instance = new DeleteReportsTask {
                        Id = guid,
                        Name = Strings.DeleteFilesFoldersTaskName,
                        NameForAnalyser = string.Empty,
                        Description = Strings.DeleteFilesFoldersTaskDescription,
                        ShowWhatToDelete = true
                    };
                    FunctionCore.BaseTask.AllTasks.Add(guid, _instance);
                    inProgress = false;
                }
            }

        }
        #endregion

        #region Methods

        /// <summary>
        /// Returns false only when SecureDeleteReport returns false. Exceptions from it, which it
        /// logs and rethrows, propagate to the caller.
        /// </summary>
        public bool DeleteReportList(XmlReportLite fileNamesOfReportsToDelete) {
            if (!fileNamesOfReportsToDelete.SecureDeleteReport()) {
                return false;
            }
            return true;
        }

        #endregion Methods

        public static Guid guid = new Guid("{A4E6E53B-563C-407a-B9F6-19077BA6F28A}");
    }

}
