/*
 * Lazily creates one shared DeleteWindowsAndAppFiles bound to
 * DeleteWindowsAndAppFilesTask.Instance, so every caller of Instance gets the same object and
 * engine task.
 */
namespace MelsaRa.SafeErase.FunctionNano
{
    public class DeleteWindowsAndAppFiles : NavigationBase
    {
        private static DeleteWindowsAndAppFiles _instance;

        public static DeleteWindowsAndAppFiles Instance
        {
            get {
                if (_instance != null) { return _instance; }

                _instance = new DeleteWindowsAndAppFiles
                {
                    EngineTask = DeleteWindowsAndAppFilesTask.Instance
                };

                return _instance;
            }
        }
    }
}
