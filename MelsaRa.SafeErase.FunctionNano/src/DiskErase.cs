/*
 * Lazily creates one shared DiskErase bound to DiskEraseTask.Instance, so every caller of Instance
 * gets the same object and engine task.
 */
namespace MelsaRa.SafeErase.FunctionNano
{
    public class DiskErase : NavigationBase
    {
        private static DiskErase _instance;

        public static DiskErase Instance
        {
            get {
                if (_instance != null) { return _instance; }

                _instance = new DiskErase
                {
                    EngineTask = DiskEraseTask.Instance
                };

                return _instance;
            }
        }
    }
}
