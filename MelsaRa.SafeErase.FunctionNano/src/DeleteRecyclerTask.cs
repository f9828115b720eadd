using System;
using MelsaRa.SafeErase.Bases;
using MelsaRa.SafeErase.FunctionNano.Config;
using MelsaRa.SafeErase.FunctionNano.Configuration;

namespace MelsaRa.SafeErase.FunctionNano
{
    /// <summary>
    /// Task zur Verwaltung der zu löschenden Dateien
    /// </summary>
    [Serializable]
    public class DeleteRecyclerTask : BaseTask
    {
        #region Fields

        public static Guid guid = new Guid("{6722EFC0-C4E8-431d-849C-B129B3C96DBC}");
        private static DeleteRecyclerTask _instance;
        #endregion
        #region Properties

        /// <summary>
        /// Gibt eine einzelne Instanz der Klasse zurück
        /// </summary>
        public static DeleteRecyclerTask Instance
        {
            get
            {
                if (_instance != null)
                    return _instance;

                // Parent construction asks for this task as a child; _instance is set before the
                // parent is resolved, so a re-entered getter returns it.
                _instance = new DeleteRecyclerTask
                {
                    Id = guid,
                    Name = Resources.Properties.Strings.DeleteRecyclerTaskName,
                    NameForAnalyser = Resources.Properties.Strings.DeleteRecyclerTaskNameForAnalyser,
                    Description = Resources.Properties.Strings.DeleteRecyclerTaskDescription,
                    IsNotAvailibleInBlueCon = true,

                };
                _instance.Parent = DeleteWindowsAndAppFilesTask.Instance;

                AllTasks.Add(guid, _instance);
                return _instance;
            }
        }
        #endregion

        #region Methods

        public override void UpdateEnabledState()
        {
            // Goes through Instance, so calling this before construction builds the instance
            // first.
            Instance.Enabled = !SharedConfig.IsBlueCon;
        }

        #endregion Methods
    }
}
