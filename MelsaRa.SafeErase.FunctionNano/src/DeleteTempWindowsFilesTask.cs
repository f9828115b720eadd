/*
 * Builds the single task that targets the user's and the machine's TEMP folders, places it under
 * DeleteWindowsAndAppFilesTask and registers it in AllTasks. The getter assigns _instance,
 * resolves the parent, and then adds up to two folder objects, each sized by
 * Helper.GetDirectorySize. The inProgress flag stops a nested getter call during construction from
 * starting another build. UpdateEnabledState enables the task only when SharedConfig.IsBlueCon is
 * false.
 */
using System;
using MelsaRa.SafeErase.Bases;
using MelsaRa.SafeErase.FunctionNano.Config;
using MelsaRa.SafeErase.FunctionNano.Configuration;

namespace MelsaRa.SafeErase.FunctionNano
{
    /// <summary>
    /// Task zur Verwaltung der zu löschenden temporären Windows-Dateien
    /// </summary>
    [Serializable]
    public class DeleteTempWindowsFilesTask : BaseTask
    {
        #region Fields
        private static DeleteTempWindowsFilesTask _instance;
        public static Guid guid = new Guid("{2D10D36F-61EC-4250-B048-D30F404314BC}");
        static bool inProgress;
        #endregion
        #region Properties
        /// <summary>
        /// Gibt eine einzige Instanz der Klasse zurück
        /// </summary>
        public static DeleteTempWindowsFilesTask Instance
        {
            get
            {
                if (_instance == null && !inProgress)
                {
                    inProgress = true;
                    _instance = new DeleteTempWindowsFilesTask
                    {
                        Id = guid,
                        Name = Resources.Properties.Strings.DeleteTempWindowsFilesTaskName,
                        NameForAnalyser = Resources.Properties.Strings.DeleteTempWindowsFilesTaskNameForAnalyser,
                        Description = Resources.Properties.Strings.DeleteTempWindowsFilesTaskDescription,
                        IsNotAvailibleInBlueCon = true
                    };
                    // The parent's getter requests this task as a child. Because _instance is
                    // already set, that request receives this object.
                    _instance.Parent = DeleteWindowsAndAppFilesTask.Instance;

                    long size = 0;
                    string directoryName = string.Empty;
                    try
                    {
                        // Reads TEMP as stored for the current user, not the process's own value.
                        // A null or empty value skips the entry, and any exception while reading
                        // or sizing skips it without a message.
                        directoryName = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.User);
                        if (!string.IsNullOrEmpty(directoryName))
                            _instance.PredefinedFileSystemObjects?.Add(new XmlFileSystemObject(directoryName, XmlFileSystemObjectType.Folder, true, size = Helper.GetDirectorySize(directoryName, false)));
                    }
                    catch { }
                    try
                    {
                        // The machine-level TEMP value is handled the same way in its own try
                        // block, so a failure on the user entry does not prevent this one.
                        directoryName = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine);
                        if (!string.IsNullOrEmpty(directoryName))
                            _instance.PredefinedFileSystemObjects?.Add(new XmlFileSystemObject(directoryName, XmlFileSystemObjectType.Folder, true, size = Helper.GetDirectorySize(directoryName, false)));
                    }
                    catch { }

                    // The task is registered only after both folder entries have been attempted.
                    AllTasks.Add(guid, _instance);
                }

                // Reached on every call, including the nested call the parent makes during
                // construction.
                inProgress = false;
                return _instance;
            }
        }
        #endregion

        #region Methods
        public override void UpdateEnabledState()
        {
            if(Instance != null)
                Instance.Enabled = !SharedConfig.IsBlueCon;
        }

        #endregion Methods
    }
}
