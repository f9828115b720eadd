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
    public class XmlAnalyserReport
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

        private XmlAnalyserReportStatus statusField;

        private string productNameField;

        private XmlAnalyserReportTask[] xmlAnalyserReportTaskField;

        private string statusStringField;

        private bool showLocationAndSignatureField;

        private string computerNameField;

        private string additionalErrorMessageField;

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
        public XmlAnalyserReportStatus Status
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
        [XmlElementAttribute("XmlAnalyserReportTask")]
        public XmlAnalyserReportTask[] XmlAnalyserReportTask
        {
            get
            {
                return this.xmlAnalyserReportTaskField;
            }
            set
            {
                this.xmlAnalyserReportTaskField = value;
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
        public string AdditionalErrorMessage
        {
            get
            {
                return this.additionalErrorMessageField;
            }
            set
            {
                this.additionalErrorMessageField = value;
            }
        }

        /// <remarks/>
        public static Dictionary<XmlAnalyserReportStatus, string> ReportStatusTranslations
        {
            get
            {
                return new Dictionary<XmlAnalyserReportStatus, string>
                {
                    { XmlAnalyserReportStatus.Aborted, Strings.CancelledByUser },
                    { XmlAnalyserReportStatus.Error, FunctionCore.StringResources.Strings.Error },
                    { XmlAnalyserReportStatus.Success, Strings.Successful },
                    { XmlAnalyserReportStatus.Warning, FunctionCore.StringResources.Strings.Warning }
                };
            }
        }

        /// <remarks/>
        public string FileNameOfReport
        {
            get; set;
        }
        #endregion

        /// <remarks/>
        public static string ToFileSystem(XmlAnalyserReport report)
        {
            string path = CreateFullReportNameWithPath(Function.Properties.Settings.Default.ReportsFolder);

            if (!ToFileSystem(report, path))
            {
                path = string.Empty;
            }

            report.FileNameOfReport = Path.GetFileName(path);

            return path;
        }

        /// <remarks/>
        public static string CreateFullReportNameWithPath(string path)
        {
            return CreateFullReportNameWithPath(path, DateTime.Now);
        }

        /// <remarks/>
        public static string CreateFullReportNameWithPath(string path, DateTime dateTime)
        {
            if (string.IsNullOrEmpty(path))
            {
                path = Function.Properties.Settings.Default.ReportsFolder;
            }

            var fileExtension = "xml";
            var fileName = string.Format("{0}-{1}-{2}-{3}-{4}-{5}.{6}",
                dateTime.Year.ToString(),
                dateTime.Month.ToString(),
                dateTime.Day.ToString(),
                dateTime.Hour.ToString(),
                dateTime.Minute.ToString(),
                dateTime.Second.ToString(),
                fileExtension);
            return Path.Combine(path, fileName);
        }

        #region Private Methods
        private static void WriteMetaData(TextWriter sw, XmlAnalyserReport report)
        {
            var status = "<!-- " + MetaDataStatusVariable + report.Status.ToString() + " -->";
            sw.WriteLine(status);
            var analyse = "<!-- " + MetaDataAnalyseVariable + "true -->"; // if analyse
            sw.WriteLine(analyse);
            var clean = "<!-- " + MetaDataCleanVariable + "false -->";
            sw.WriteLine(clean);
            var tasks = "<!-- " + MetaDataTasksVariable;
            if (report.XmlAnalyserReportTask != null)
            {
                foreach (XmlAnalyserReportTask xmlReportTask in report.XmlAnalyserReportTask)
                {
                    tasks += xmlReportTask.Name + ",";
                }
                tasks = tasks.TrimEnd(new[] { ',' });
            }
            tasks += "-->";
            sw.WriteLine(tasks);
        }


        public static bool ToFileSystem(XmlAnalyserReport report, string path)
        {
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
                if ((e is UnauthorizedAccessException) || (e is System.IO.IOException))
                {
                    if (MessageChannel.QuestionEventListenersExist)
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
                            return ToFileSystem(report, path);
                        }
                        else if (MessageChannel.PressedButtonResult == Strings.Yes)
                        {
                            MessageChannel.PathResult = string.Empty;
                            string newPath = AskForANewPath();
                            if (string.IsNullOrEmpty(newPath))
                            {
                                ToFileSystem(report);
                            }
                            else
                            {
                                ToFileSystem(report, newPath);
                            }
                        }
                        return false;
                    }
                    else
                    {
                        throw;
                    }
                }
                return false;
            }
            return true;
        }

        private static void SequentialSave(string path, XmlAnalyserReport report)
        {
            var directory = Path.GetDirectoryName(path);
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(path);

            var newXmlPath = Path.Combine(directory, fileNameWithoutExtension + ".xml");

            var xml = XmlAnalyserReport.GetXmlFromObject(report);
            File.WriteAllText(newXmlPath, xml);
        }

        /// <remarks/>
        public static string GetXmlFromObject(XmlAnalyserReport o)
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
        public void InsertNewReportTask(string taskName, string programName, XmlAnalyserReportTaskType taskType)
        {
            lock (this._lockobject)
            {

                if (this.XmlAnalyserReportTask == null)
                {
                    this.XmlAnalyserReportTask = new XmlAnalyserReportTask[0];
                }
                XmlAnalyserReportTask[] copyTask = new XmlAnalyserReportTask[this.XmlAnalyserReportTask.Length];
                this.XmlAnalyserReportTask.CopyTo(copyTask, 0);
                this.XmlAnalyserReportTask = new XmlAnalyserReportTask[copyTask.Length + 1];
                copyTask.CopyTo(this.XmlAnalyserReportTask, 0);
                int maxIndex = this.XmlAnalyserReportTask.Length - 1;
                this.XmlAnalyserReportTask[maxIndex] = new XmlAnalyserReportTask
                                                       {
                                                           Name = !String.IsNullOrEmpty(programName) ?
													string.Format("{0} ({1}) ", taskName, programName) : taskName,
                                                           XmlAnalyserReportTaskType = taskType
                                                       };
            }
        }

        public void InsertNewReportTaskObject(string firstCol, bool isSubTask)
        {
            lock (this._lockobject)
            {

                int maxIndex = this.XmlAnalyserReportTask.Length - 1;
                if (this.XmlAnalyserReportTask[maxIndex].XMLAnalyserReportObject == null)
                {
                    this.XmlAnalyserReportTask[maxIndex].XMLAnalyserReportObject = new string[0];
                }
                string[] copyReportObject = new string[this.XmlAnalyserReportTask[maxIndex].XMLAnalyserReportObject.Length];
                this.XmlAnalyserReportTask[maxIndex].XMLAnalyserReportObject.CopyTo(copyReportObject, 0);
                this.XmlAnalyserReportTask[maxIndex].XMLAnalyserReportObject = new string[copyReportObject.Length + 1];
                copyReportObject.CopyTo(this.XmlAnalyserReportTask[maxIndex].XMLAnalyserReportObject, 0);
                this.XmlAnalyserReportTask[this.XmlAnalyserReportTask.Length - 1].XMLAnalyserReportObject[copyReportObject.Length] = firstCol;
            }
        }

        /// <summary>
        /// Inserts a new task object into the report
        /// </summary>
        /// <param name="firstColList">New files to insert... a maximum of 10.000 will be taken into account</param>
        /// <param name="isSubTask">Flag for subtask insertion</param>
        public void InsertNewReportTaskObject(List<string> firstColList, bool isSubTask)
        {
            lock (this._lockobject)
            {
                var count = firstColList.Count;
                var remainingCount = 0;

                // Max 10.000 objects can be inserted to save time and data
                if (Function.Properties.Settings.Default.Max10000Files)
                {
                    remainingCount = firstColList.Count - 10000;
                    if (remainingCount < 0)
                    {
                        remainingCount = 0;
                    }
                    else if (remainingCount > 0)
                    {
                        count = 10000;
                    }
                }
                var firstColListNew = new List<string>(count);
                for (var i = 0; i < count; i++)
                {
                    firstColListNew.Add(firstColList[i]);
                }

                if (remainingCount > 0)
                {
                    firstColListNew.Add(string.Format(Strings.FoundXMoreFiles, remainingCount));
                }

                var maxIndex = this.XmlAnalyserReportTask.Length - 1;
                if (this.XmlAnalyserReportTask[maxIndex].XMLAnalyserReportObject == null)
                {
                    this.XmlAnalyserReportTask[maxIndex].XMLAnalyserReportObject = new string[0];
                }
                var existingObjects = this.XmlAnalyserReportTask[maxIndex].XMLAnalyserReportObject;
                var combinedObjects = new string[existingObjects.Length + firstColListNew.Count];
                existingObjects.CopyTo(combinedObjects, 0);
                firstColListNew.CopyTo(combinedObjects, existingObjects.Length);
                this.XmlAnalyserReportTask[maxIndex].XMLAnalyserReportObject = combinedObjects;
            }
        }


        private object _lockobject = new object();
        #endregion
    }
}
