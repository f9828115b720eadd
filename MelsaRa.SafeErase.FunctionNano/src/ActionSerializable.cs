/*
 * Saves the tasks marked for execution as an XML delete list and restores them later.
 * SaveDeleteList turns each marked task into an ActionSerializable holding its id, selected file
 * system objects, erase method and flags. It serializes the list with the data contract serializer
 * into a temp file, which ServiceInterface then copies to the target. LoadDeleteListFromFile reads
 * a list back through FromFile, rebuilds the stored objects, attaches them to the matching task in
 * BaseTask.AllTasks and adds that task to TasksToExecute. Both directions depend on the key names
 * shared by GetObjectData and the serialization constructor.
 */
namespace MelsaRa.SafeErase.FunctionNano
{
    using System;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Xml;
    using System.Collections.Generic;

    using MelsaRa.SafeErase.FunctionNano.Configuration;

    using MelsaRa.SafeErase.Resources.Properties;

    /// <summary>
    /// KnownType lets the data contract serializer accept the Collection&lt;XmlFileSystemObject&gt;
    /// type that the serialization constructor expects under OBJECTSTODELETE.
    /// </summary>
    [Serializable]
    [KnownType(typeof(Collection<XmlFileSystemObject>))]
    public class ActionSerializable : ISerializable
    {
        private readonly Guid _id;
        private readonly IEnumerable<XmlFileSystemObject> _objectsToDelete;
        private readonly string _method;

        #region preevent specific stuff

        /// <summary>
        /// Static, so one value is shared by every instance and read through the static SaveReport.
        /// </summary>
        private static bool _pathToReport;
        private bool _totalErase;

        #endregion preevent specific stuff

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionSerializable"/> class.
        /// </summary>
        /// <param name="id">
        /// The id.
        /// </param>
        /// <param name="objectsToDelete">
        /// The objects to delete.
        /// </param>
        /// <param name="method">
        /// The method.
        /// </param>
        public ActionSerializable(Guid id, IEnumerable<XmlFileSystemObject> objectsToDelete, string method, bool pathToReport, bool totalErase)
        {
            this._id = id;
            this._objectsToDelete = objectsToDelete;
            this._method = method;
            _pathToReport = pathToReport;
            _totalErase = totalErase;
        }

        /// <summary>
        /// Serialization constructor used when a list is read; each key must match one written by
        /// GetObjectData, and OBJECTSTODELETE is cast to Collection&lt;XmlFileSystemObject&gt;, so
        /// a stored value of any other type fails with an InvalidCastException.
        /// </summary>
        public ActionSerializable(SerializationInfo info, StreamingContext ctxt)
        {
            this._id = (Guid)info.GetValue("ID", typeof(Guid));
            this._objectsToDelete = (Collection<XmlFileSystemObject>)info.GetValue("OBJECTSTODELETE", typeof(Collection<XmlFileSystemObject>));
            this._method = (string)info.GetValue("METHOD", typeof(string));
            _pathToReport = (bool)info.GetValue("REPORT", typeof(bool));
            _totalErase = (bool)info.GetValue("TOTALERASE", typeof(bool));
        }

        /// <summary>
        /// Gets the id.
        /// </summary>
        public Guid Id => this._id;

        /// <summary>
        /// Gets the objects to delete.
        /// </summary>
        public IEnumerable<XmlFileSystemObject> ObjectsToDelete => this._objectsToDelete;

        /// <summary>
        /// Gets the selected method.
        /// </summary>
        public string SelectedMethod => this._method;

        /// <summary>
        /// Gets whether a report is to be saved.
        /// </summary>
        public static bool SaveReport => _pathToReport;

        /// <summary>
        /// Gets whether a total erase is requested.
        /// </summary>
        public bool TotalErase => this._totalErase;

        /// <summary>
        /// Load a List of Serialized Actions from a given path
        /// </summary>
        /// <param name="path">
        /// This is the path to the deletelist
        /// </param>
        public static bool LoadDeleteListFromFile(string path)
        {
            // FromFile returns an empty list when the file can't be read or parsed, and the loop
            // then adds nothing.
            foreach (ActionSerializable actionSerializable in FromFile(path))
            {
                // Rebuilds the object list from the stored entries through
                // RetrieveExistingObjects; the count of the result decides below whether the entry
                // is skipped.
                Collection<XmlFileSystemObject> objectsToDelete =
                    XmlFileSystemObject.RetrieveExistingObjects(actionSerializable.ObjectsToDelete);

                // Starts as true, so an id that is not in BaseTask.AllTasks is always ignored.
                bool skipTask = true;
                
                if (BaseTask.AllTasks.ContainsKey(actionSerializable.Id))
                {
                    // An entry is skipped only when no objects came back and the task is one of
                    // these four types; for example, a DeleteFilesFoldersTask with 0 objects is
                    // skipped, while a task of any other type with 0 objects is still added.
                    skipTask = objectsToDelete.Count == 0
                                  && (BaseTask.AllTasks[actionSerializable.Id] is DeleteFilesFoldersTask
                                      || BaseTask.AllTasks[actionSerializable.Id] is FreeSpaceWipingTask
                                      || BaseTask.AllTasks[actionSerializable.Id] is WinApp.Function.Task.TotalEraseTask
                                      || BaseTask.AllTasks[actionSerializable.Id] is SecureMoveTask);
                }

                if (!skipTask)
                {
                    // The task's selection is replaced with the rebuilt objects even when
                    // TasksToExecute already holds the task and Add returns false.
                    BaseTask.AllTasks[actionSerializable.Id].UserSelectedFileSystemObjects = objectsToDelete;
                    {// if statement Just needed for preevent logic
                        // Settings are copied only when Add returns true, and each later
                        // successful entry overwrites them, so the last added entry's method and
                        // total erase flag win.
                        if(TasksToExecute.Add(BaseTask.AllTasks[actionSerializable.Id]))
                        {
                            SharedConfig.UserSettings.MethodForPE = actionSerializable.SelectedMethod;
                            SharedConfig.UserSettings.TotalErase = actionSerializable.TotalErase;
                        }
                    }
                }
            }


            // Counts the whole TasksToExecute collection, which this method never clears, so tasks
            // added before this call also make the result true.
            return TasksToExecute.Count != 0;
        }

        private static IEnumerable<ActionSerializable> FromFile(string path)
        {
            List<ActionSerializable> objects = new List<ActionSerializable>();
            try
            {
                // The reader rejects DTDs and has no resolver, so no external resource is loaded
                // while parsing.
                using (Stream s = File.Open(path, FileMode.Open, FileAccess.Read))
                using (XmlReader reader = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    // The list goes through ISerializable (GetObjectData and the serialization
                    // constructor), which the data contract serializer uses and XmlSerializer can't.
                    DataContractSerializer serializer = new DataContractSerializer(typeof(List<ActionSerializable>));
                    objects = (List<ActionSerializable>)serializer.ReadObject(reader);
                    s.Close();
                }
            }
            catch (Exception e)
            {
                // Any failure, from opening the file to deserializing it, is logged; objects is
                // still the empty list created above, so callers get no entries instead of an
                // exception.
                Helper.LogException(e);

                var message = string.Format(Strings.CouldNotLoadDeleteListFile, e.Message);

                // The error dialog is raised only when a listener is attached; otherwise the
                // failure is only logged.
                if (MessageChannel.QuestionEventListenersExist)
                {
                   var questionEventArgs = new MessageChannel.QuestionEventArgs();
                    questionEventArgs.QuestionParameters.Caption = Strings.Error;
                    questionEventArgs.QuestionParameters.MessageText = message;
                    questionEventArgs.QuestionParameters.ButtonRightText = Strings.OK;
                    questionEventArgs.QuestionParameters.ButtonRightResult = Strings.OK;
                    questionEventArgs.QuestionParameters.MessageIcon = MessageChannel.EIcon.Error;
                    questionEventArgs.QuestionParameters.DefaultDialogResult = Strings.OK;

                    MessageChannel.SendQuestionEvent(questionEventArgs, true);
                }
            }

            return objects;
        }

        /// <summary>
        /// Save LaunchList default Name and path
        /// </summary>
        public static void SaveDeleteList()
        {
            try
            {
                var drives = DriveInfo.GetDrives();
                foreach (var drive in drives)
                {
                    // Tries the fixed drives in the order GetDrives returns them and stops at the
                    // first successful save. A drive that fails is passed over because
                    // SaveDeleteList(string) returns false instead of throwing.
                    if (drive.DriveType == DriveType.Fixed)
                    {
                        if (SaveDeleteList(drive.Name + "\\PEDeleteList" + Constants.DeleteListExtention()))
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Reached only for failures outside the per-drive save, such as in GetDrives,
                // because that overload catches its own exceptions.
                Helper.LogException(e);
            }


        }

        /// <summary>
        /// Save LaunchList with default Name To given Path
        /// </summary>
        /// <param name="path">The Path where the LaunchList will be saved</param>
        /// <returns>A Bool that is true if successfull</returns>
        public static bool SaveDeleteList(string path)
        {
            try
            {
                // The existing list is deleted before the new one is built, so a later failure
                // returns false and leaves no list at path.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                List<ActionSerializable> objects=new List<ActionSerializable>();
                foreach (BaseTask task in TasksToExecute.MarkedForExecution)
                {
                    var files = task.UserSelectedFileSystemObjects;
                    // Only a DiskEraseTask supplies a report flag; for any other task pdf is null
                    // and the entry stores false.
                    bool? pdf = (task as DiskEraseTask)?.SaveTotalEraseReport;
                    // Method and total erase come from the shared user settings, so every entry in
                    // one list carries the same two values.
                    string method = SharedConfig.UserSettings.MethodForPE;
                    bool totalerase = SharedConfig.UserSettings.TotalErase;
                    var serializableAction = new ActionSerializable(task.Id,files, method, pdf != null && pdf.Value, totalerase);
                    objects.Add(serializableAction);

                }

                // Path.GetTempFileName creates an empty, uniquely named file; FileMode.Create
                // below truncates it and writes into it.
                var tempListFile = Path.GetTempFileName();   // create temp file to avoid race conditions on saving parameters
                using (Stream file = File.Open(tempListFile, FileMode.Create,FileAccess.ReadWrite))
                {


                    DataContractSerializer serializer = new DataContractSerializer(typeof(List<ActionSerializable>));

                    serializer.WriteObject(file, objects);
                    file.Close();
                }               

                // The serialized list reaches path only through this copy; if the copy throws, the
                // catch returns false.
                ServiceInterface.CopyTempfileToTarget(tempListFile, path);  // copy file with required privileges

                return true;
            }
            catch (Exception e)
            {
                Helper.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Writes the five keys that the serialization constructor reads; renaming a key on only
        /// one side makes saved lists fail to load.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ID", this._id);
            info.AddValue("OBJECTSTODELETE", this._objectsToDelete);
            info.AddValue("METHOD", this._method);
            info.AddValue("REPORT", _pathToReport);
            info.AddValue("TOTALERASE", _totalErase);
        }
    }
}
