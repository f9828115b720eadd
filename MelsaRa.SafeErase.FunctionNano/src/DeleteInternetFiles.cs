/*
 * Lazily creates one shared DeleteInternetFiles bound to DeleteInternetFilesTask.Instance, so
 * every caller of Instance gets the same object and engine task.
 */
namespace MelsaRa.SafeErase.FunctionNano
{
    public class DeleteInternetFiles : NavigationBase
    {
        private static DeleteInternetFiles _instance;

        public static DeleteInternetFiles Instance
        {
            get {
                if (_instance != null) { return _instance; }

                _instance = new DeleteInternetFiles
                {
                    EngineTask = DeleteInternetFilesTask.Instance
                };

                return _instance;
            }
        }
    }
}
