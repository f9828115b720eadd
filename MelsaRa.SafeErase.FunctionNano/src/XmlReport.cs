using MelsaRa.SafeErase.FunctionNano.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace MelsaRa.SafeErase.FunctionNano
{
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.eraseware.example/")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://www.eraseware.example/", IsNullable = false)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class XmlReport
    {
        private string productVersionField;

        private string usernameField;

        private string deleteMethodField;

        private string deleteMethodBriefDescriptionField;

        private string analyzeOnlyWarningField;

        private string startTimeField;

        private string endTimeField;

        private XmlReportStatus statusField;

        private string productNameField;

        private XmlReportTask[] xmlReportTaskField;

        private string statusStringField;

        private bool showLocationAndSignatureField;

        private bool isAutoClean;
        private string computerNameField;

        public string ProductVersion
        {
            get
            {
                return this.productVersionField;
            }
            set
            {
                this.productVersionField = value;
            }
        }

        public string Username
        {
            get
            {
                return this.usernameField;
            }
            set
            {
                this.usernameField = value;
            }
        }

        public string DeleteMethod
        {
            get
            {
                return this.deleteMethodField;
            }
            set
            {
                this.deleteMethodField = value;
            }
        }
        public string DeleteMethodBriefDescription
        {
            get
            {
                return this.deleteMethodBriefDescriptionField;
            }
            set
            {
                this.deleteMethodBriefDescriptionField = value;
            }
        }

        public string AnalyzeOnlyWarning
        {
            get
            {
                return this.analyzeOnlyWarningField;
            }
            set
            {
                this.analyzeOnlyWarningField = value;
            }
        }
        public string StartTime
        {
            get
            {
                return this.startTimeField;
            }
            set
            {
                this.startTimeField = value;
            }
        }

        public string EndTime
        {
            get
            {
                return this.endTimeField;
            }
            set
            {
                this.endTimeField = value;
            }
        }

        public XmlReportStatus Status
        {
            get
            {
                return this.statusField;
            }
            set
            {
                this.statusField = value;
            }
        }

        public string ProductName
        {
            get
            {
                return this.productNameField;
            }
            set
            {
                this.productNameField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("XmlReportTask")]
        public XmlReportTask[] XmlReportTask
        {
            get
            {
                return this.xmlReportTaskField;
            }
            set
            {
                this.xmlReportTaskField = value;
            }
        }

        public string StatusString
        {
            get
            {
                return this.statusStringField;
            }
            set
            {
                this.statusStringField = value;
            }
        }

        public bool ShowLocationAndSignature
        {
            get
            {
                return this.showLocationAndSignatureField;
            }
            set
            {
                this.showLocationAndSignatureField = value;
            }
        }

        public bool IsAutoClean
        {
            get
            {
                return this.isAutoClean;
            }
            set
            {
                this.isAutoClean = value;
            }
        }
        public string ComputerName
        {
            get
            {
                return this.computerNameField;
            }
            set
            {
                this.computerNameField = value;
            }
        }
        internal static string MetaDataStatusVariable = "$Status";
        internal static string MetaDataTasksVariable = "$Tasks";
        internal static string MetaDataAnalyseVariable = "$IsAnalyse";
        internal static string MetaDataCleanVariable = "$IsClean";
        public static Dictionary<XmlReportStatus, string> ReportStatusTranslations
        {
            get
            {
                return new Dictionary<XmlReportStatus, string>()
                {
                    {XmlReportStatus.Aborted, Resources.Properties.Strings.CancelledByUser },
                    {XmlReportStatus.Error, Resources.Properties.Strings.Error },
                    {XmlReportStatus.Success, Resources.Properties.Strings.Successful },
                    {XmlReportStatus.Warning, Resources.Properties.Strings.Warning },
                };
            }
        }

        public static string ToFileSystem(XmlReport report)
        {
            return XmlReport.ToFileSystem(report, string.Empty);
        }

        public static string CreateFullReportNameWithPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                path = SharedConfig.UserSettings.ReportsFolder;
            }

            string filenameWithoutPath = string.Format(Resources.Properties.Strings.TotalEraseReportWithDate, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            return Path.Combine(path, filenameWithoutPath);
        }

        public static string ToFileSystem(XmlReport report, string path)
        {
            if (path == null || string.IsNullOrEmpty(path))
            {
                path = CreateFullReportNameWithPath(string.Empty);
            }
            report.StatusString = XmlReport.ReportStatusTranslations[report.Status];
            try
            {
                string dirName = Path.GetDirectoryName(path);
                if (!Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }
                XmlReport.SequentialSave(path, report);
            }
            catch (Exception ex)
            {
                Helper.LogException(ex);
				if (MessageChannel.QuestionEventListenersExist)
				{
					throw;
				}
                if (ex is UnauthorizedAccessException || ex is IOException)
                {
                    string message = string.Format(Resources.Properties.Strings.ReportCannotWriteToGivenPath, SafeErase.FunctionNano.Configuration.SharedConfig.UserSettings.ReportsFolder);
                    MessageChannel.QuestionEventArgs qea = new MessageChannel.QuestionEventArgs();
                    qea.QuestionParameters.Caption = Resources.Properties.Strings.Error;
                    qea.QuestionParameters.MessageText = message;
                    qea.QuestionParameters.ButtonRightText = Resources.Properties.Strings.DontSaveReport;
                    qea.QuestionParameters.ButtonRightResult = Resources.Properties.Strings.Ignore;
                    qea.QuestionParameters.ButtonMiddleText = "";
                    qea.QuestionParameters.ButtonMiddleResult = "";
                    qea.QuestionParameters.ButtonLeftText = Resources.Properties.Strings.Retry;
                    qea.QuestionParameters.ButtonLeftResult = Resources.Properties.Strings.Retry;
                    qea.QuestionParameters.MessageIcon = MessageChannel.EIcon.Error;
                    MessageChannel.SendQuestionEvent(qea, true);
                    
                    if (MessageChannel.PressedButtonResult == Resources.Properties.Strings.Retry)
                    {
                        path = XmlReport.ToFileSystem(report);
                    }
                    else if (MessageChannel.PressedButtonResult == Resources.Properties.Strings.Yes)
                    {
                        MessageChannel.PathResult = string.Empty;
                        string temporaryPath = XmlReport.AskForANewPath();
                        path = (string.IsNullOrEmpty(temporaryPath)) ? XmlReport.ToFileSystem(report) : XmlReport.ToFileSystem(report, temporaryPath);
                    }
                    return path;
                }
                else
                {
                    throw;
                }
            }
            return path;
        }
        private static void WriteMetaData(TextWriter sw, XmlReport report)
        {
            string statusString = "<!-- " + XmlReport.MetaDataStatusVariable + report.Status.ToString() + " -->";
            sw.WriteLine(statusString);
            string isAnalyseString = "<!-- " + XmlReport.MetaDataAnalyseVariable + "false -->";
            sw.WriteLine(isAnalyseString);
            string isCleanString = "<!-- " + XmlReport.MetaDataCleanVariable + report.IsAutoClean.ToString() + " -->";
            sw.WriteLine(isCleanString);
            string tasksString = "<!-- " + MetaDataTasksVariable;
            if (report.XmlReportTask != null)
            {
                foreach (XmlReportTask task in report.XmlReportTask)
                {
                    tasksString += task.Name + ",";
                }
                tasksString = tasksString.TrimEnd(new char[] { ',' });
            }
            tasksString += "-->";

            sw.WriteLine(tasksString);
        }

        private static void SequentialSave(string path, XmlReport report)
        {
            string dirName = Path.GetDirectoryName(path);
            string filenameWoExt = Path.GetFileNameWithoutExtension(path);
            string newFilename = Path.Combine(dirName, filenameWoExt + ".xml");
            string xmlString = XmlReport.GetXmlFromObject(report);
            File.WriteAllText(newFilename, xmlString);
        }
        public static string GetXmlFromObject(XmlReport o)
        {
            StringWriter sw = new StringWriter();
            XmlTextWriter tw = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(o.GetType());
                tw = new XmlTextWriter(sw);
                tw.Formatting = Formatting.Indented;
                serializer.Serialize(tw, o);
            }
            catch (Exception ex)
            {
                Helper.LogException(ex);
                throw;
            }
            finally
            {
                XmlReport.WriteMetaData(sw, o);
                sw.Close();
                if (tw != null)
                {
                    tw.Close();
                }
            }
            return sw.ToString();
        }
        private static string AskForANewPath()
        {
            if (MessageChannel.PathNessaryEvent != null)
            {
                MessageChannel.WaitHandle.Reset();
                MessageChannel.PathNessaryEvent(null, new MessageChannel.PathNessaryEventArgs());
                MessageChannel.WaitHandle.WaitOne();
            }
            return MessageChannel.PathResult;
        }
        public void InsertNewReportTask(BaseTask task)
        {
            //Fill the report
            if (XmlReportTask == null)
            {
                XmlReportTask = new XmlReportTask[0];
            }
            XmlReportTask[] allTasks = new XmlReportTask[XmlReportTask.Length];
            XmlReportTask.CopyTo(allTasks, 0);
            XmlReportTask = new XmlReportTask[allTasks.Length + 1];
            allTasks.CopyTo(XmlReportTask, 0);
            int lastIndex = XmlReportTask.Length - 1;
            XmlReportTask[lastIndex] = new XmlReportTask();
            XmlReportTask[lastIndex].Name = (!string.IsNullOrEmpty(task.ProgramName) ? task.Name + " (" + task.ProgramName + ") " : task.Name);
        }
        private readonly object _lockObject = new object();
        public void InsertNewReportTaskObject(string firstCol, string secondCol, bool isSubTask)
        {
            this.InsertNewReportTaskObject(firstCol, secondCol, isSubTask, -1);
        }

        public void InsertNewReportTaskObject(string firstCol, string secondCol, bool isSubTask, int diskId)
        {
            lock (_lockObject)
            {
                XmlReportDeletedObject newObject = new XmlReportDeletedObject() { IsSubTask = isSubTask, ObjectName = firstCol, ObjectSize = secondCol, DiskId = diskId };
                this.WriteNewReportTaskObject(newObject, diskId);
            }
        }

        public void InsertNewReportTaskObject(string objectName, long size, DateTime dt, string result, bool isSubTask, int diskId)
        {
            lock (_lockObject)
            {
                XmlReportDeletedObject newObject = new XmlReportDeletedObject();
                if (SharedConfig.UserSettings.AnonymizeReports) 
                {
                    objectName = System.Text.RegularExpressions.Regex.Replace(objectName, @"\\[^\\\.]+", @"\*");
                }
                newObject.ObjectName = objectName;
                newObject.IsSubTask = isSubTask;
                newObject.DiskId = diskId;
                if (size > 0)
                {
                    newObject.ObjectSize = Helper.GetReadableFileSize(size);
                }
                newObject.AdditionalMessage = result;
                if (dt != default(DateTime))
                {
                    newObject.ObjectTime = dt.ToString();
                }
                this.WriteNewReportTaskObject(newObject, diskId);
            }
        }

        private void WriteNewReportTaskObject(XmlReportDeletedObject objectToInsert, int diskId)
        {
            int currentTaskIndex = this.XmlReportTask.Length - 1;
            if (this.XmlReportTask[currentTaskIndex].XmlReportDeletedObject == null)
            {
                this.XmlReportTask[currentTaskIndex].XmlReportDeletedObject = new XmlReportDeletedObject[0];
            }

            XmlReportDeletedObject[] deletedObjects = new XmlReportDeletedObject[this.XmlReportTask[currentTaskIndex].XmlReportDeletedObject.Length];
            this.XmlReportTask[currentTaskIndex].XmlReportDeletedObject.CopyTo(deletedObjects, 0);
            this.XmlReportTask[currentTaskIndex].XmlReportDeletedObject = new XmlReportDeletedObject[deletedObjects.Length + 1];
            int lastIndexOfObjectWithDiskId = -1;
            for (int i = deletedObjects.Length - 1; i >= 0; i--)
            {
                if (deletedObjects[i].DiskId == diskId)
                {
                    lastIndexOfObjectWithDiskId = i;
                    break;
                }
            }
            /*only for the first - if there is no subseqent index since the last element is not in the current diskId (due to multiple objects on different devices, i.e. SSD and NTFS-Files and NTFS-Folder)*/
            if (deletedObjects.Length != 0 && lastIndexOfObjectWithDiskId == -1)
            {
                lastIndexOfObjectWithDiskId = deletedObjects.Length - 1;
            }
            Array.Copy(deletedObjects, 0, this.XmlReportTask[currentTaskIndex].XmlReportDeletedObject, 0, lastIndexOfObjectWithDiskId + 1);
            this.XmlReportTask[currentTaskIndex].XmlReportDeletedObject[lastIndexOfObjectWithDiskId + 1] = objectToInsert;
            Array.Copy(deletedObjects, lastIndexOfObjectWithDiskId + 1, this.XmlReportTask[currentTaskIndex].XmlReportDeletedObject, lastIndexOfObjectWithDiskId + 2, deletedObjects.Length - (lastIndexOfObjectWithDiskId + 1));
        }
        #region This method inserts objects as child objects into the report
        public void InsertXmlFileSystemObjectIntoReport(XmlFileSystemObject objectToInsert, int diskId)
        {

            var readableSizeString = Helper.GetReadableFileSize(objectToInsert.Size);
            this.InsertNewReportTaskObject(string.Empty, string.Empty, true, diskId);
            if (objectToInsert.ObjectType == XmlFileSystemObjectType.Region)
            {
                this.InsertNewReportTaskObject(Resources.Properties.Strings.Drive + ": " + objectToInsert.VendorName, string.Empty, true, diskId);
                this.InsertNewReportTaskObject(Resources.Properties.Strings.Region + ": (" + objectToInsert.ObjectName + ")", readableSizeString, true, diskId);
                this.InsertNewReportTaskObject(Resources.Properties.Strings.FileSystem + ": " + objectToInsert.FileSystem, string.Empty, true, diskId);
            }
            else
            {
                this.InsertNewReportTaskObject(Resources.Properties.Strings.DeletingDrive + ": " + objectToInsert.VendorName, readableSizeString, true, diskId);
                this.InsertNewReportTaskObject(Resources.Properties.Strings.DriveSerialNumber + ": " + objectToInsert.SerialNumber, string.Empty, true, diskId);
                this.InsertNewReportTaskObject(Resources.Properties.Strings.DriveRevision + ": " + objectToInsert.Revision, string.Empty, true, diskId);
            }
        }
        #endregion
    }
}
