namespace QUALERIO.Function
{
    #region using

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using FunctionCore;
    using static FunctionCore.Helper;
    using static FunctionCore.StringResources;

    #endregion

    /// <summary>
    /// small class that can also stores the delete list to a file, to be executed after system restart.
    /// </summary>
    [Serializable()]
    public class ActionSerializable : ISerializable
    {
        /// <summary>
        ///     The _id. Id of the task
        /// </summary>
        private readonly Guid _id;

        /// <summary>
        ///     The _objects to delete. list of objects to pe after restart
        /// </summary>
        private readonly Collection<XmlFileSystemObject> _objectsToDelete;

        /// <summary>
        ///     The _method. Method to delete objects with
        /// </summary>
        private readonly string _method;

        /// <summary>
        /// The _path to report. Flag for saving the total erase report
        /// </summary>
        private static bool _pathToReport;

        /// <summary>
        /// The _total erase. Flag for total erase.
        /// </summary>
        private bool _totalErase;

        /// <summary>
        ///     Creates an action for a task and the objects it deletes.
        /// </summary>
        /// <param name="id">The task id.</param>
        /// <param name="objectsToDelete">The objects to delete.</param>
        /// <param name="method">The delete method.</param>
        /// <param name="pathToReport">Whether to save the report.</param>
        /// <param name="totalErase">Whether to erase totally.</param>
        public ActionSerializable(
                Guid id,
                Collection<XmlFileSystemObject> objectsToDelete,
                string method,
                bool pathToReport,
                bool totalErase)
        {
            _id = id;
            _objectsToDelete = objectsToDelete;
            _method = method;
            _pathToReport = pathToReport;
            _totalErase = totalErase;
        }

        /// <summary>
        ///     On reload the ISerializable implementation will read back in
        ///     the data from the serialization info.
        /// </summary>
        /// <param name="info">
        /// Information!
        /// </param>
        /// <param name="ctxt">
        /// Context!
        /// </param>
        public ActionSerializable(SerializationInfo info, StreamingContext ctxt)
        {
            _id = (Guid)info.GetValue("ID", typeof(Guid));

            _objectsToDelete = (Collection<XmlFileSystemObject>)info.GetValue("OBJECTSTODELETE", typeof(Collection<XmlFileSystemObject>));

            _method = (string)info.GetValue("METHOD", typeof(string));

            _pathToReport = (bool)info.GetValue("REPORT", typeof(bool));

            _totalErase = (bool)info.GetValue("TOTALERASE", typeof(bool));
        }

        /// <summary>
        ///     Gets the id of the task.
        /// </summary>
        public Guid Id => _id;

        /// <summary>
        /// Gets ObjectsToDelete.
        /// </summary>
        public Collection<XmlFileSystemObject> ObjectsToDelete => _objectsToDelete;

        /// <summary>
        /// Gets SelectedMethod.
        /// </summary>
        public string SelectedMethod => _method;

        /// <summary>
        /// Gets a value indicating whether SaveReport.
        /// </summary>
        public static bool SaveReport => _pathToReport;

        /// <summary>
        /// Gets a value indicating whether TotalErase.
        /// </summary>
        public bool TotalErase => _totalErase;

        #region IFileHelper Members

        /// <summary>
        /// The load delete list from file.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool LoadDeleteListFromFile(string path)
        {
            #region IFileHelper Members

            IEnumerable<ActionSerializable> actions = FromFile(path);

            foreach (ActionSerializable action in actions)
            {
                Collection<XmlFileSystemObject> objects =
                        XmlFileSystemObject.RetrieveExistingObjects(new List<XmlFileSystemObject>(action.ObjectsToDelete));

                // test if this task should be executed, e.g. if the object (maybe the main-task?.) 
                // is to be executed without having any object selected.
                // this may occur if the user selected nothing before executing, e.g. selected for a reboot
                // or to pick an alternative anti virus solution
                bool skipTask = true;

                if (BaseTask.AllTasks.ContainsKey(action.Id))
                {
                    skipTask = objects.Count == 0
                               && !(BaseTask.AllTasks[action.Id] is Task.DeleteFilesFoldersTask
                                    || BaseTask.AllTasks[action.Id] is Task.FreeSpaceWipingTask
                                    || BaseTask.AllTasks[action.Id] is Task.TotalEraseTask
                                    || BaseTask.AllTasks[action.Id] is Task.SecureMoveTask);
                }

                if (!skipTask)
                {
                    BaseTask.AllTasks[action.Id].UserSelectedFileSystemObjects = objects;

                    if (TasksToExecute.Add(BaseTask.AllTasks[action.Id]))
                    {
                        // store in properties. method and total erase
                        Properties.Settings.Default.MethodForPE = action.SelectedMethod;
                        Properties.Settings.Default.TotalErase = action.TotalErase;

                        Properties.Settings.Default.Save();
                    }
                }
            }

            #endregion

            return TasksToExecute.Count > 0;
        }

        #endregion

        /// <summary>
        /// The from file.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <returns>
        /// The <see cref="List{T}"/>.
        /// </returns>
        private static List<ActionSerializable> FromFile(string path)
        {
            List<ActionSerializable> obj = new List<ActionSerializable>();

            try
            {
                using (Stream stream = File.Open(path, FileMode.Open, FileAccess.Read))
                {
                    BinaryFormatter bformatter = new BinaryFormatter { Binder = new DeleteListBinder() };

                    obj = (List<ActionSerializable>)bformatter.Deserialize(stream);
                    stream.Close();
                }
            }
            catch (Exception exeption)
            {
                LogException(exeption);

                string msg = string.Format(Strings.CouldNotLoadDeleteListFile, exeption.Message);
                if (MessageChannel.QuestionEventListenersExist)
                {
                    MessageChannel.QuestionEventArgs args = new MessageChannel.QuestionEventArgs();
                    args.QuestionParameters.Caption = StringResources.Strings.Error;
                    args.QuestionParameters.MessageText = msg;
                    args.QuestionParameters.ButtonRightText = Strings.OK;
                    args.QuestionParameters.ButtonRightResult = Strings.OK;
                    args.QuestionParameters.MessageIcon = MessageChannel.EIcon.Error;
                    args.QuestionParameters.DefaultDialogResult = Strings.OK;
                    MessageChannel.SendQuestionEvent(args, true);
                }
            }

            return obj;
        }

        /// <summary>
        /// The save delete list.
        /// </summary>
        public static void SaveDeleteList()
        {
            try
            {
                foreach (DriveInfo driveInfo in DriveInfo.GetDrives())
                {
                    if (driveInfo.DriveType == DriveType.Fixed)
                    {
                        if (SaveDeleteList(driveInfo.Name + @"\PEDeleteList" + Constants.DeleteListExtention()))
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception exeption)
            {
                LogException(exeption);
            }
        }

        /// <summary>
        /// The save delete list.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool SaveDeleteList(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                List<ActionSerializable> obj = new List<ActionSerializable>();

                foreach (BaseTask task in TasksToExecute.MarkedForExecution)
                {
                    ActionSerializable action = new ActionSerializable(
                            task.Id,
                            task.UserSelectedFileSystemObjects,
                            Properties.Settings.Default.MethodForPE,

                            (task as Task.DiskEraseTask).SaveTotalEraseReport,
                            Properties.Settings.Default.TotalErase);
                    obj.Add(action);
                }

                string tempPath = Path.GetTempFileName();

                Stream tempStream = File.Open(tempPath, FileMode.Create, FileAccess.ReadWrite);
                BinaryFormatter tempFormatter = new BinaryFormatter();

                tempFormatter.Serialize(tempStream, obj);
                tempStream.Close();

                ServiceInterface.CopyTempfileToTarget(tempPath, path);

                // successfull
                return true;
            }
            catch (Exception exeption)
            {
                // Unsuccessfull
                LogException(exeption);

                return false;
            }
        }

        /// <summary>
        /// Binds only the types that SaveDeleteList writes, so the list file can't name others.
        /// </summary>
        private sealed class DeleteListBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type != null && (type.IsEnum || type == typeof(Guid) || type == typeof(ActionSerializable) || type == typeof(XmlFileSystemObject)
                    || type == typeof(List<ActionSerializable>) || type == typeof(Collection<XmlFileSystemObject>) || type == typeof(List<XmlFileSystemObject>)))
                {
                    return type;
                }

                throw new SerializationException("The delete list names a type it never holds: " + typeName);
            }
        }

        #region ISerializable Members

        /// <summary>
        /// The get object data.
        /// </summary>
        /// <param name="info">
        /// The info.
        /// </param>
        /// <param name="context">
        /// The context.
        /// </param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ID", _id);

            info.AddValue("OBJECTSTODELETE", _objectsToDelete);

            info.AddValue("METHOD", _method);

            // You can use any custom name for your name-value pair
            // But make sure you read the values with the same name
            info.AddValue("REPORT", _pathToReport);

            info.AddValue("TOTALERASE", _totalErase);
        }

        #endregion
    }
}
