namespace MelsaRa.SafeErase.FunctionNano
{
	using MelsaRa.SafeErase.FunctionNano.Configuration;
	using System.Xml.Serialization;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Threading;
	using MelsaRa.SafeErase.Resources.Properties;
	using MelsaRa.SafeErase.FunctionNano.FileAccess;
	
	
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.vendor.example/")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace = "http://schemas.vendor.example/", IsNullable = false)]
	public class XmlAnalyserReport
	{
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
		[System.Xml.Serialization.XmlElementAttribute("XmlAnalyserReportTask")]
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
				return this.statusStringField;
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
		private object _lockobject = new object();
		public XmlAnalyserReport() { }

		public static Dictionary<XmlAnalyserReportStatus, string> ReportStatusTranslations
		{
			get
			{
				return new Dictionary<XmlAnalyserReportStatus, string>()
				{
					{ XmlAnalyserReportStatus.Aborted, Strings.CancelledByUser },
					{ XmlAnalyserReportStatus.Error, Strings.Error },
					{ XmlAnalyserReportStatus.Success, Strings.Successful },
					{ XmlAnalyserReportStatus.Warning, Strings.Warning }
				};
			}
		}

		public string FileNameOfReport { get; set; }

		internal static string MetaDataStatusVariable = "$Status";

		internal static string MetaDataTasksVariable = "$Tasks";

		internal static string MetaDataAnalyseVariable = "$IsAnalyse";

		internal static string MetaDataCleanVariable = "$IsClean";

		/// <summary>
		/// Saves report in the configured reports folder
		/// </summary>
		/// <param name="report">report to save</param>
		/// <returns>path of report file</returns>
		public static string ToFileSystem(XmlAnalyserReport report)
		{
			string pathResult = CreateFullReportNameWithPath(SharedConfig.UserSettings.ReportsFolder);

			if (!ToFileSystem(report, pathResult))
			{
				pathResult = string.Empty;
			}
			if (report != null)
			{
				report.FileNameOfReport = Path.GetFileName(pathResult);
			}
		
			return pathResult;
		}

		public static string CreateFullReportNameWithPath(string path)
		{
			return CreateFullReportNameWithPath(path, DateTime.Now);
		}

		public static string CreateFullReportNameWithPath(string path, DateTime dateTime)
		{
			if (string.IsNullOrEmpty(path))
			{
				path = SharedConfig.UserSettings.ReportsFolder;
			}
			string extension = "xml";
			string newFilename = string.Format("{0}-{1}-{2}-{3}-{4}-{5}.{6}", dateTime.Year, dateTime.Month,
				dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, extension);
			return Path.Combine(path, newFilename);
		}

		private static void WriteMetaData(System.IO.TextWriter sw, XmlAnalyserReport report)
		{
			string line1 = "<!-- " + MetaDataStatusVariable + report.Status.ToString() + " -->";
			sw.WriteLine(line1);

			string line2 = "<!-- " + MetaDataAnalyseVariable + "true -->";
			sw.WriteLine(line2);

			string line3 = "<!-- " + MetaDataCleanVariable + "false -->";
			sw.WriteLine(line3);

			string line4 = "<!-- " + MetaDataTasksVariable;
			if (report.XmlAnalyserReportTask != null)
			{
				foreach (var task in report.XmlAnalyserReportTask)
				{
					line4 += task.Name + ",";
				}
				line4 = line4.TrimEnd(',');
			}
			line4 += "-->";
			sw.WriteLine(line4);
		}

		/// <summary>
		/// Saves report in given path
		/// </summary>
		/// <param name="report">report to save</param>
		/// <param name="path">path destination where to save report as xml</param>
		/// <returns>true on success</returns>
		public static bool ToFileSystem(XmlAnalyserReport report, string path)
		{
			if (report == null)
			{
				return false;
			}

			report.StatusString = ReportStatusTranslations[report.Status];

			#region prepare path for saving report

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
				if (e is UnauthorizedAccessException || e is IOException)
				{
					if (MessageChannel.QuestionEventListenersExist)
					{
						string addInfo = string.Format(MelsaRa.SafeErase.Resources.Properties.Strings.ReportCannotWriteToGivenPath, MelsaRa.SafeErase.FunctionNano.Configuration.SharedConfig.UserSettings.ReportsFolder);

						MessageChannel.QuestionEventArgs qea = new MessageChannel.QuestionEventArgs();
						qea.QuestionParameters.Caption = MelsaRa.SafeErase.Resources.Properties.Strings.Error;
						qea.QuestionParameters.MessageText = addInfo;

						qea.QuestionParameters.ButtonRightText = MelsaRa.SafeErase.Resources.Properties.Strings.DontSaveReport;
						qea.QuestionParameters.ButtonRightResult = MelsaRa.SafeErase.Resources.Properties.Strings.Ignore;
						qea.QuestionParameters.ButtonMiddleText = "";
						qea.QuestionParameters.ButtonMiddleResult = "";
						qea.QuestionParameters.ButtonLeftText = MelsaRa.SafeErase.Resources.Properties.Strings.Retry;
						qea.QuestionParameters.ButtonLeftResult = MelsaRa.SafeErase.Resources.Properties.Strings.Retry;

						qea.QuestionParameters.MessageIcon = MessageChannel.EIcon.Error;

						MessageChannel.SendQuestionEvent(qea, true);

						if (MessageChannel.PressedButtonResult == MelsaRa.SafeErase.Resources.Properties.Strings.Retry)
						{
							// call save again
							return ToFileSystem(report, path);
						}
						else if (MessageChannel.PressedButtonResult == MelsaRa.SafeErase.Resources.Properties.Strings.Yes)
						{
							// ask for a new path
							MessageChannel.PathResult = string.Empty;
							string pathName = AskForANewPath();
							if (string.IsNullOrEmpty(pathName))
							{
								ToFileSystem(report);
							}
							else
							{
								ToFileSystem(report, pathName);
							}
						}

						return false;
					}
					throw;
				}
				return false;
			}
			#endregion

			return true;
		}

		private static void SequentialSave(string path, XmlAnalyserReport report)
		{
			string dir = System.IO.Path.GetDirectoryName(path);
			string fileName = System.IO.Path.GetFileNameWithoutExtension(path);
			string expandedPath = System.IO.Path.Combine(dir, fileName + ".xml");

			string xml = GetXmlFromObject(report);
			System.IO.File.WriteAllText(expandedPath, xml);
		}

		public static string GetXmlFromObject(XmlAnalyserReport o)
		{
			System.IO.StringWriter sw = new System.IO.StringWriter();
			System.Xml.XmlTextWriter xmlWriter = null;
			try
			{
				XmlSerializer ser = new XmlSerializer(o.GetType());
				xmlWriter = new System.Xml.XmlTextWriter(sw);
				xmlWriter.Formatting = System.Xml.Formatting.Indented;
				ser.Serialize(xmlWriter, o);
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
				if (xmlWriter != null)
				{
					xmlWriter.Close();
				}
			}
			return sw.ToString();
		}

		private static string AskForANewPath()
		{
			if (MessageChannel.PathNessaryEvent == null)
			{
				return MessageChannel.PathResult;
			}

			MessageChannel.WaitHandle.Reset();

			// ask for path and wait for result
			MessageChannel.PathNessaryEvent(null, new MessageChannel.PathNessaryEventArgs());
			MessageChannel.WaitHandle.WaitOne();

			return MessageChannel.PathResult;
		}

		/// <summary>
		/// creates and inserts a new XmlAnalyserReportTask and appends it to the end of the taskarray
		/// </summary>
		/// <param name="taskName">task name</param>
		/// <param name="taskType">task type</param>
		/// <param name="programName">program name or NullOrEmpty if not exists</param>
		public void InsertNewReportTask(string taskName, string programName, XmlAnalyserReportTaskType taskType)
		{
			lock (_lockobject)
			{
				if (this.XmlAnalyserReportTask == null)
				{
					this.XmlAnalyserReportTask = new XmlAnalyserReportTask[0];
				}
				XmlAnalyserReportTask[] tmpArr = new XmlAnalyserReportTask[this.XmlAnalyserReportTask.Length];
				this.XmlAnalyserReportTask.CopyTo(tmpArr, 0);
				this.XmlAnalyserReportTask = new XmlAnalyserReportTask[tmpArr.Length + 1];
				tmpArr.CopyTo(this.XmlAnalyserReportTask, 0);

				// task array has no objects at first, code after that is for insertion of the object into the array
				this.XmlAnalyserReportTask[XmlAnalyserReportTask.Length - 1] = new XmlAnalyserReportTask()
				{
					Name = string.IsNullOrEmpty(programName) ? taskName : taskName + " (" + programName + ") ",
					XmlAnalyserReportTaskType = taskType
				};
			}
		}

		public void InsertNewReportTaskObject(string firstCol)
		{
			lock (_lockobject)
			{
				int reportEntryCount = this.XmlAnalyserReportTask.Length - 1;
				if (this.XmlAnalyserReportTask[reportEntryCount].XMLAnalyserReportObject == null)
				{
					this.XmlAnalyserReportTask[reportEntryCount].XMLAnalyserReportObject = new String[] { };
				}
				string[] tmpArr = new String[this.XmlAnalyserReportTask[reportEntryCount].XMLAnalyserReportObject.Length];
				this.XmlAnalyserReportTask[reportEntryCount].XMLAnalyserReportObject.CopyTo(
				tmpArr, 0);
				this.XmlAnalyserReportTask[reportEntryCount].XMLAnalyserReportObject = new String[tmpArr.Length + 1];
				tmpArr.CopyTo(this.XmlAnalyserReportTask[reportEntryCount].XMLAnalyserReportObject, 0);

				this.XmlAnalyserReportTask[this.XmlAnalyserReportTask.Length - 1].XMLAnalyserReportObject[tmpArr.Length] = firstCol;
			}
		}

		public void InsertNewReportTaskObject(List<string> firstColList)
		{
			lock (_lockobject)
			{
				int addToCount = firstColList.Count;
				int overFlow = 0;
				if (SharedConfig.UserSettings.Max10000Files)
				{
					// hide all results over 10000, because xml report is to big and to overloaded with objects 
					overFlow = firstColList.Count - 10000;
					if (overFlow < 0)
					{
						overFlow = 0;
					}
					else if (overFlow > 0)
					{
						addToCount = 10000;
					}
				}
				List<string> tmpList = new List<string>(addToCount);
				for (int addCount = 0; addCount < addToCount; addCount++)
				{
					tmpList.Add((firstColList[addCount]));
				}
				if (overFlow > 0)
				{
					tmpList.Add(System.String.Format(MelsaRa.SafeErase.Resources.Properties.Strings.FoundXMoreFiles, overFlow));
				}

				int reportEntryCount = this.XmlAnalyserReportTask.Length - 1;
				if (this.XmlAnalyserReportTask[reportEntryCount].XMLAnalyserReportObject == null)
				{
					this.XmlAnalyserReportTask[reportEntryCount].XMLAnalyserReportObject = new String[0];
				}
				tmpList.InsertRange(0, this.XmlAnalyserReportTask[reportEntryCount].XMLAnalyserReportObject);
				this.XmlAnalyserReportTask[reportEntryCount].XMLAnalyserReportObject = tmpList.ToArray();
			}
		}
	}
	
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.vendor.example/")]
	public class XmlAnalyserReportTask
	{
		
		private string nameField;
		
		private XmlAnalyserReportTaskType xmlAnalyserReportTaskTypeField;
		
		private string[] XMLAnalyserReportObjectField;
		
		/// <remarks/>
		public string Name {
			get {
				return this.nameField;
			}
			set {
				this.nameField = value;
			}
		}
		
		/// <remarks/>
		public XmlAnalyserReportTaskType XmlAnalyserReportTaskType {
			get {
				return this.xmlAnalyserReportTaskTypeField;
			}
			set {
				this.xmlAnalyserReportTaskTypeField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("XMLAnalyserReportObject")]
		public string[] XMLAnalyserReportObject {
			get {
				return this.XMLAnalyserReportObjectField;
			}
			set {
				this.XMLAnalyserReportObjectField = value;
			}
		}
	}
}
