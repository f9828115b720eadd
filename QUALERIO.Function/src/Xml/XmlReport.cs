namespace QUALERIO.Function.Xml {
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Collections.Generic;

    using FunctionCore;

    /// <remarks/>
    [GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [Serializable()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="http://schemas.example/")]
    [XmlRootAttribute(Namespace="http://schemas.example/", IsNullable=false)]
    public class XmlReport
    {
        #region Public static members
        internal static string MetaDataStatusVariable = "$Status";

        internal static string MetaDataTasksVariable = "$Tasks";

        internal static string MetaDataAnalyseVariable = "$IsAnalyse";

        internal static string MetaDataCleanVariable = "$IsClean";
        #endregion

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

        #region Public properties
         /// <remarks/>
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

        /// <remarks/>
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

        /// <remarks/>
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

        /// <remarks/>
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

        /// <remarks/>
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

        /// <remarks/>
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

        /// <remarks/>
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

        /// <remarks/>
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

        /// <remarks/>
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

        /// <remarks/>
        [XmlElementAttribute("XmlReportTask")]
        public XmlReportTask[] XmlReportTask {
            get {
                return this.xmlReportTaskField;
            }
            set {
                this.xmlReportTaskField = value;
            }
        }

        /// <remarks/>
        public string StatusString
        {
            get
            {
                return statusStringField;
            }
            set
            {
                this.statusStringField = value;
            }
        }

        /// <remarks/>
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

        /// <remarks/>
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

        /// <remarks/>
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

        /// <remarks/>
        public static Dictionary<XmlReportStatus, string> ReportStatusTranslations
        {
            get
            {
                return new Dictionary<XmlReportStatus, string>
                {
                    { XmlReportStatus.Aborted, Strings.CancelledByUser },
                    { XmlReportStatus.Error, FunctionCore.StringResources.Strings.Error },
                    { XmlReportStatus.Success, Strings.Successful },
                    { XmlReportStatus.Warning, FunctionCore.StringResources.Strings.Warning }
                };
            }
        }
        #endregion

        /// <remarks/>
        public static string ToFileSystem(XmlReport report)
        {

            return ToFileSystem(report, string.Empty);
        }

        /// <remarks/>
        public static string CreateFullReportNameWithPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                path = Function.Properties.Settings.Default.ReportsFolder;
            }

            var fileExtension = "xml";
            var fileName = string.Format("{0}-{1}-{2}-{3}-{4}-{5}.{6}",
                            DateTime.Now.Year.ToString(),
                            DateTime.Now.Month.ToString(),
                            DateTime.Now.Day.ToString(),
                            DateTime.Now.Hour.ToString(),
                            DateTime.Now.Minute.ToString(),
                            DateTime.Now.Second.ToString(),
                            fileExtension);
            return Path.Combine(path, fileName);
        }

        public static string ToFileSystem(XmlReport report, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                path = CreateFullReportNameWithPath(string.Empty);
            }
            
            report.StatusString = ReportStatusTranslations[report.Status];

            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(path)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                }

                SequentialSave(path, report);
            }

            catch (Exception e)
            {
                Helper.LogException(e);

                if (MessageChannel.QuestionEventListenersExist)
                {
                    throw;
                }

                if ((e is UnauthorizedAccessException) || (e is System.IO.IOException))
                {
                    var cannotWrite = string.Format(Strings.ReportCannotWriteToGivenPath, Function.Properties.Settings.Default.ReportsFolder);
                    var d = new MessageChannel.QuestionEventArgs();
                    d.QuestionParameters.Caption = FunctionCore.StringResources.Strings.Error;
                    d.QuestionParameters.MessageText = cannotWrite;
                    d.QuestionParameters.ButtonRightText = Strings.DontSaveReport;
                    d.QuestionParameters.ButtonRightResult = Strings.Ignore;
                    d.QuestionParameters.ButtonMiddleText = "";
                    d.QuestionParameters.ButtonMiddleResult = "";
                    d.QuestionParameters.ButtonLeftText = Strings.Retry;
                    d.QuestionParameters.ButtonLeftResult = Strings.Retry;
                    d.QuestionParameters.MessageIcon = MessageChannel.EIcon.Error;
                    MessageChannel.SendQuestionEvent(d, true);

                    if (MessageChannel.PressedButtonResult == Strings.Retry)
                    {
                        path = ToFileSystem(report);
                    }
                    else if (MessageChannel.PressedButtonResult == Strings.Yes)
                    {
                        MessageChannel.PathResult = string.Empty;
                        string newPath = AskForANewPath();
                        path = string.IsNullOrEmpty(newPath) ? ToFileSystem(report) : ToFileSystem(report, newPath);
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

        #region Private Methods
        private static void WriteMetaData(TextWriter sw, XmlReport report)
        {
            var status = "<!-- " + MetaDataStatusVariable + report.Status.ToString() + " -->";
            sw.WriteLine(status);
            var analyse = "<!-- " + MetaDataAnalyseVariable + "false -->"; // if analyse
            sw.WriteLine(analyse);
            var clean = "<!-- " + MetaDataCleanVariable + report.IsAutoClean.ToString() + " -->"; ; // if clean
            sw.WriteLine(clean);
            var tasks = "<!-- " + MetaDataTasksVariable;
            if (report.XmlReportTask != null)
            {
                foreach (XmlReportTask xmlReportTask in report.XmlReportTask)
                {
                    tasks += xmlReportTask.Name + ",";
                }
                tasks = tasks.TrimEnd(new[] { ',' });
            }
            tasks += "-->";
            sw.WriteLine(tasks);
        }

        private static void SequentialSave(string path, XmlReport report)
        {
            var directory = Path.GetDirectoryName(path);
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(path);

            var newXmlPath = Path.Combine(directory, fileNameWithoutExtension + ".xml");

            var xml = XmlReport.GetXmlFromObject(report);
            File.WriteAllText(newXmlPath, xml);
        }

        /// <remarks/>
        public static string GetXmlFromObject(XmlReport o)
        {
            StringWriter sw = new StringWriter();
            XmlTextWriter tw = null;
            try
            {
                XmlSerializer xmlObject = new XmlSerializer(o.GetType());
                tw = new XmlTextWriter(sw);
                tw.Formatting = Formatting.Indented;
                xmlObject.Serialize(tw, o);
            }
            catch (Exception e)
            {
                Helper.LogException(e);
                throw;
            }
            finally
            {
                WriteMetaData(sw, o);
                sw.Close();
                tw.Close();
            }
            return sw.ToString();
        }
        #endregion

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

        #region Methods to save data to report
        public void InsertNewReportTask(BaseTask task)
        {
            if (this.XmlReportTask == null)
            {
                this.XmlReportTask = new XmlReportTask[0];
            }
            XmlReportTask[] copyTask = new XmlReportTask[this.XmlReportTask.Length];
            this.XmlReportTask.CopyTo(copyTask, 0);
            this.XmlReportTask = new XmlReportTask[copyTask.Length + 1];
            copyTask.CopyTo(this.XmlReportTask, 0);
            int maxIndex = this.XmlReportTask.Length - 1;
            this.XmlReportTask[maxIndex] = new XmlReportTask
            {
                Name = !String.IsNullOrEmpty(task.ProgramName) ? 
					string.Format("{0} ({1}) ", task.Name, task.ProgramName) : task.Name
            };
        }

        public void InsertNewReportTaskObject(string firstCol, string secondCol, bool isSubTask)
        {
            this.InsertNewReportTaskObject(firstCol, secondCol, isSubTask, -1);
        }

        public void InsertNewReportTaskObject(string firstCol, string secondCol, bool isSubTask, int diskId)
        {
            lock (_lockObject)
            {
                XmlReportDeletedObject newReportDeletedObject = new XmlReportDeletedObject();
                newReportDeletedObject.IsSubTask = isSubTask;
                newReportDeletedObject.ObjectName = firstCol;
                newReportDeletedObject.ObjectSize = secondCol;
                newReportDeletedObject.DiskId = diskId;

                this.WriteNewReportTaskObject(newReportDeletedObject, diskId);
            }
        }

        public void InsertNewReportTaskObject(string objectName, long size, DateTime dt, string result, bool isSubTask, int diskId)
        {
            lock (_lockObject)
            {
                var newReportDeletedObject = new XmlReportDeletedObject();
                if (Function.Properties.Settings.Default.AnonymizeReports)
                {
                    objectName = System.Text.RegularExpressions.Regex.Replace(objectName, @"\\[^\\\.]+", @"\*");
                }
                newReportDeletedObject.ObjectName = objectName;
                newReportDeletedObject.IsSubTask = isSubTask;
                newReportDeletedObject.DiskId = diskId;

                if (size > 0)
                {
                    newReportDeletedObject.ObjectSize = Helper.GetReadableFileSize(size);
                }

                newReportDeletedObject.AdditionalMessage = result;
                if (dt != new DateTime())
                {
                    newReportDeletedObject.ObjectTime = dt.ToString();
                }
                this.WriteNewReportTaskObject(newReportDeletedObject, diskId);
            }
        }

        private void WriteNewReportTaskObject(XmlReportDeletedObject objectToInsert, int diskId)
        {
            var metaDiskDataIndex = this.XmlReportTask.Length - 1;
            if (this.XmlReportTask[metaDiskDataIndex].XmlReportDeletedObject == null)
            {
                this.XmlReportTask[metaDiskDataIndex].XmlReportDeletedObject = new XmlReportDeletedObject[0];
            }
            var copyReportObject = new XmlReportDeletedObject[this.XmlReportTask[metaDiskDataIndex].XmlReportDeletedObject.Length];
            this.XmlReportTask[metaDiskDataIndex].XmlReportDeletedObject.CopyTo(copyReportObject, 0);
            this.XmlReportTask[metaDiskDataIndex].XmlReportDeletedObject = new XmlReportDeletedObject[copyReportObject.Length + 1];

            // add the new disk object closest to the last one of it's disk
            int lastEntryWithCurrentDiskId = -1;
            for (int i = copyReportObject.Length - 1; i >= 0; i--)
            {
                if (copyReportObject[i].DiskId == diskId)
                {
                    lastEntryWithCurrentDiskId = i;
                    break;
                }
            }

            if (copyReportObject.Length != 0 && lastEntryWithCurrentDiskId == -1)
            {
                lastEntryWithCurrentDiskId = copyReportObject.Length - 1;
            }
            
            // Array copy until last entry with the current diskId
            Array.Copy(copyReportObject, 0, this.XmlReportTask[metaDiskDataIndex].XmlReportDeletedObject, 0, lastEntryWithCurrentDiskId + 1);

            // Insert the new entry
            this.XmlReportTask[metaDiskDataIndex].XmlReportDeletedObject[lastEntryWithCurrentDiskId + 1] = objectToInsert;
            
            // Copy the rest
            Array.Copy(copyReportObject, lastEntryWithCurrentDiskId + 1, this.XmlReportTask[metaDiskDataIndex].XmlReportDeletedObject, lastEntryWithCurrentDiskId + 2, copyReportObject.Length - (lastEntryWithCurrentDiskId + 1));
        }

        public void InsertXmlFileSystemObjectIntoReport(XmlFileSystemObject objectToInsert, int diskId)
        {
            if (objectToInsert.ObjectType == XmlFileSystemObjectType.Partition)
            {
                this.InsertNewReportTaskObject(string.Empty, string.Empty, true, diskId);
                this.InsertNewReportTaskObject(string.Format("{0}: {1}", Strings.Drive, objectToInsert.VendorName), string.Empty, true, diskId);
                this.InsertNewReportTaskObject(string.Format("{0}: ({1})", Strings.Region, objectToInsert.ObjectName), Helper.GetReadableFileSize(objectToInsert.Size), true, diskId);
                this.InsertNewReportTaskObject(string.Format("{0}: {1}", Strings.FileSystem, objectToInsert.FileSystem), string.Empty, true, diskId);
            }
            else
            {
                this.InsertNewReportTaskObject(string.Empty, string.Empty, true, diskId);
                this.InsertNewReportTaskObject(string.Format("{0}: {1}", Strings.DeletingDrive, objectToInsert.VendorName), Helper.GetReadableFileSize(objectToInsert.Size), true, diskId);
                this.InsertNewReportTaskObject(string.Format("{0}: {1}", Strings.DriveSerialNumber, objectToInsert.SerialNumber), string.Empty, true, diskId);
                this.InsertNewReportTaskObject(string.Format("{0}: {1}", Strings.DriveRevision, objectToInsert.Revision), string.Empty, true, diskId);
            }
        }

        private readonly object _lockObject = new object();
        #endregion
    }
}
