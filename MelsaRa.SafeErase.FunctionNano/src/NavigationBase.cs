using MelsaRa.SafeErase.XmlFileSystem;

namespace MelsaRa.SafeErase.FunctionNano
{
    /// <summary>
    /// This class is the abstract class for navigation of the user in FunctionNano.
    /// </summary>
    public abstract class NavigationBase
    {
        public BaseTask EngineTask;

        /// <summary>
        /// Returns null when no task is assigned, so callers must check before enumerating.
        /// </summary>
        public System.Collections.Generic.ICollection<XmlFileSystemObject> UserSelectedFileSystemObjects => EngineTask?.UserSelectedFileSystemObjects;       

        /// <summary>
        /// Counts zero when either the task or its selection is missing.
        /// </summary>
        public int UserSelectedItemCount => EngineTask?.UserSelectedFileSystemObjects?.Count ?? 0;

        public void ClearUserSelectedItems() => EngineTask?.UserSelectedFileSystemObjects?.Clear();             

        /// <summary>
        /// Does nothing when no task is assigned; the object is silently dropped.
        /// </summary>
        public void AddUserSelectedFileSystemObject(XmlFileSystemObject myObject) => EngineTask?.UserSelectedFileSystemObjects?.Add(myObject);           
    }
}
