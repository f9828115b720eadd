/*
 * Provides the single TotalEraseTask. Instance creates it on first access, registers it in
 * BaseTask.AllTasks under a fixed guid and sets its enabled state from the user's rights, the
 * policy and the licence settings.
 */
using MelsaRa.SafeErase.FunctionNano;
using MelsaRa.SafeErase.FunctionNano.Configuration;
using MelsaRa.SafeErase.Resources.Properties;
using Constants = MelsaRa.SafeErase.FunctionNative.Constants;

namespace MelsaRa.SafeErase.WinApp.Function.Task
{
    using System;

    [Serializable]
    public class TotalEraseTask : BaseTask
    {
        public static Guid guid = new Guid("{12BE9B8E-6106-4e83-B173-1565D1F2D457}");

        private static TotalEraseTask _instance;

        private static bool inProgress = false;

        public static new TotalEraseTask Instance
        {
            get
            {
                // inProgress makes a reentrant call that arrives before _instance is assigned
                // return null instead of building a second task. Once _instance is set, the null
                // check ensures the task is added to AllTasks only once.
                if (_instance == null && inProgress == false)
                {
                    inProgress = true;

                    _instance = new TotalEraseTask
                                  {
                                      Id = Task.TotalEraseTask.guid,
                                      IsNotAvailibleInTrialPhase = true,
                                      Name = Strings.TotalEraseTaskName,
                                      NameForAnalyser = string.Empty,
                                      Description = Strings.TotalEraseTaskDescription
                                  };

                    _instance.UpdateEnabledState();

                    AllTasks.Add(Task.TotalEraseTask.guid, _instance);
                }

                inProgress = false;

                return _instance;
            }
        }

        public override void UpdateEnabledState()
        {
            if (Instance != null)
            {
                // Enabled when the user is an administrator, policy allows total erase and the
                // licence is not a trial, or whenever IsBlueCon is set, because && binds tighter
                // than ||.
                Instance.Enabled = Helper.UserIsAdministrator
                                   && Settings.GlobalSettings.Policy_Allow_TotalErase
                                   && !SharedConfig.IsTrial || SharedConfig.IsBlueCon;
            }
        }
    }
}
