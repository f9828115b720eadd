/*
 * Lazily creates one shared DeleteFilesFolders bound to DeleteFilesFoldersTask.Instance, so every
 * caller of Instance gets the same object and engine task.
 */
namespace MelsaRa.SafeErase.FunctionNano
{
    public class DeleteFilesFolders : NavigationBase
    {
        private static DeleteFilesFolders _instance;

        public static DeleteFilesFolders Instance
        {
            get {
                if (_instance != null) { return _instance; }

                _instance = new DeleteFilesFolders
                {
                    EngineTask = DeleteFilesFoldersTask.Instance
                };

                return _instance;
            }
        }
    }
}
