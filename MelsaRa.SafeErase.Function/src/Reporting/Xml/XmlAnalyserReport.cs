/*
 * Serializes an analysis report to an XML file named after the current time, then adds comment
 * lines after the XML that carry the status, the task names and the mode flags. ToFileSystem picks
 * the path, fills StatusString from the translated status, creates the folder and calls
 * SequentialSave, which gets the text from GetXmlFromObject and writes it. On an access or I/O
 * failure, when question listeners exist, the user is asked whether to retry. Asking for a
 * different path raises MessageChannel's path event and blocks on its wait handle until an answer
 * arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Reporting.Xml
{
    public partial class XmlAnalyserReport
    {
        #region static variables

        /// <summary>
        /// Prefixes of the trailing metadata comments, with the value appended directly, so a
        /// Success status gives "&lt;!-- $StatusSuccess --&gt;".
        /// </summary>
        internal static string MetaDataStatusVariable = "$Status";
        internal static string MetaDataTasksVariable = "$Tasks";
        internal static string MetaDataAnalyseVariable = "$IsAnalyse";
        internal static string MetaDataCleanVariable = "$IsClean";
        /// <summary>
        /// A new dictionary is built from the resource strings on each access. A status outside
        /// these four keys makes the indexer in ToFileSystem throw KeyNotFoundException.
        /// </summary>
        public static Dictionary<XmlAnalyserReportStatus, string> ReportStatusTranslations
        {
            get
            {
                Dictionary<XmlAnalyserReportStatus, string> reportStatusTranslations = new()
                {
                    { XmlAnalyserReportStatus.Aborted, Strings.CancelledByUser },
                    { XmlAnalyserReportStatus.Error, Strings.Error },
                    { XmlAnalyserReportStatus.Success, Strings.Successful },
                    { XmlAnalyserReportStatus.Warning, Strings.Warning }
                };
                return reportStatusTranslations;
            }
        }

        #endregion

        #region public members

        /// <summary>
        /// Left out of the XML. After ToFileSystem(report) it holds the file name without its
        /// folder, or an empty string when saving failed.
        /// </summary>
        [XmlIgnore] public string FileNameOfReport { get; set; }

        #endregion

        #region export

        /// <summary>
        /// Saves under the reports folder from user settings. Returns the full path, or an empty
        /// string when the report is null or the save failed.
        /// </summary>
        public static string ToFileSystem(XmlAnalyserReport report)
        {
            var fileName = CreateFullReportNameWithPath(SharedConfig.UserSettings.ReportsFolder);

            if (!ToFileSystem(report, fileName))
                fileName = string.Empty;

            if (report != null)
            {
                report.FileNameOfReport = Path.GetFileName(fileName);
            }

            return fileName;
        }

        public static string CreateFullReportNameWithPath(string path)
        {
            return CreateFullReportNameWithPath(path, DateTime.Now);
        }

        /// <summary>
        /// A null or empty path falls back to the reports folder. Parts are not zero-padded, so a
        /// month of 3 is written as "3". Two reports made within the same second get the same name,
        /// and the second write overwrites the first.
        /// </summary>
        public static string CreateFullReportNameWithPath(string path, DateTime dateTime)
        {
            if (String.IsNullOrEmpty(path))
                path = SharedConfig.UserSettings.ReportsFolder;

            var extension = "xml";
            var fileName = $"{dateTime.Year}-{dateTime.Month}-{dateTime.Day}-{dateTime.Hour}-{dateTime.Minute}-{dateTime.Second}.{extension}";

            return Path.Combine(path, fileName);
        }

        /// <summary>
        /// Writes four comment lines, and here $IsAnalyse is always true and $IsClean always false.
        /// Task names are joined by commas, so tasks "A" and "B" give "&lt;!-- $TasksA,B--&gt;",
        /// and a null task array gives "&lt;!-- $Tasks--&gt;".
        /// </summary>
        private static void WriteMetaData(TextWriter sw, XmlAnalyserReport report)
        {
            var status = "<!-- " + MetaDataStatusVariable + report.Status + " -->";
            sw.WriteLine(status);

            var analyse = "<!-- " + MetaDataAnalyseVariable + "true -->";
            sw.WriteLine(analyse);

            var clean = "<!-- " + MetaDataCleanVariable + "false -->";
            sw.WriteLine(clean);

            var tasks = "<!-- " + MetaDataTasksVariable;
            if(report.XmlAnalyserReportTask != null)
            {
                foreach (var xmlAnalyserReportTask in report.XmlAnalyserReportTask) 
                    tasks += xmlAnalyserReportTask.Name + ",";
                tasks = tasks.TrimEnd(',');
            }
            tasks += "-->";
            sw.WriteLine(tasks);
        }

        public static bool ToFileSystem(XmlAnalyserReport report, string path)
        {
            if (report == null) return false;

            // This lookup sits outside the try block, so a missing translation goes straight to
            // the caller and no retry dialog appears.
            report.StatusString = ReportStatusTranslations[report.Status];
            
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(path)))
                    Directory.CreateDirectory(Path.GetDirectoryName(path));

                SequentialSave(path, report);
            }
            catch (Exception ex)
            {
                Helper.LogException(ex);

                // Only access and I/O errors reach the dialog, and other exceptions are logged and
                // give false. Without question listeners, these two kinds are rethrown.
                if (ex is UnauthorizedAccessException || ex is IOException)
                {
                    if (MessageChannel.QuestionEventListenersExist)
                    {

                        var msg = string.Format(Strings.ReportCannotWriteToGivenPath, SharedConfig.UserSettings.ReportsFolder);

                        var args = new MessageChannel.QuestionEventArgs
                        {
                            QuestionParameters =
                            {
                                Caption = Strings.Error,
                                MessageText = msg,
                                ButtonRightText = Strings.DontSaveReport,
                                ButtonRightResult = Strings.Ignore,
                                ButtonMiddleText = String.Empty,
                                ButtonMiddleResult = String.Empty,
                                ButtonLeftText = Strings.Retry,
                                ButtonLeftResult = Strings.Retry,
                                MessageIcon = MessageChannel.EIcon.Error
                            }
                        };

                        MessageChannel.SendQuestionEvent(args, true);

                        if (MessageChannel.PressedButtonResult == Strings.Retry)
                        {
                            // Retrying recurses with the same path, so the dialog comes back after
                            // each failure until the user stops choosing Retry.
                            return ToFileSystem(report, path);
                        }
                        else if (MessageChannel.PressedButtonResult == Strings.Yes)
                        {
                            // When the pressed result equals Strings.Yes, a new path is requested,
                            // and an empty answer saves under a generated name in the reports
                            // folder. The nested save's result is dropped and this call still
                            // returns false.
                            MessageChannel.PathResult = string.Empty;
                            var newPath = AskForANewPath();

                            if (string.IsNullOrEmpty(newPath))
                                ToFileSystem(report);
                            else
                                ToFileSystem(report, newPath);
                        }
                        return false;
                    }
                    else
                        throw;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// The extension is replaced with .xml, so "reports\a.txt" becomes "reports\a.xml". An
        /// existing file with that name is overwritten.
        /// </summary>
        private static void SequentialSave(string path, XmlAnalyserReport report)
        {
            string dir = Path.GetDirectoryName(path);
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(path);

            string combinedPath = Path.Combine(dir, fileNameWithoutExtension + ".xml");

            string xmlContent = GetXmlFromObject(report);

            File.WriteAllText(combinedPath, xmlContent);
        }

        /// <summary>
        /// The serializer writes through the XmlTextWriter into the StringWriter, and the finally
        /// block adds the metadata to the same StringWriter after the root element. The metadata is
        /// written even when serialization throws, and that exception is logged and rethrown.
        /// </summary>
        public static string GetXmlFromObject(XmlAnalyserReport o)
        {
            StringWriter sw = new StringWriter();
            XmlTextWriter tw = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(o.GetType());
                tw = new XmlTextWriter(sw) { Formatting = Formatting.Indented };
                serializer.Serialize(tw, o);
            }
            catch (Exception ex)
            {
                Helper.LogException(ex);
                throw;
            }
            finally
            {
                // Write the meta data to the end of the XML.
                WriteMetaData(sw, o);
                // A StringWriter keeps its buffer after Close, so ToString below still returns the
                // whole text.
                sw.Close();
                tw?.Close();
            }
            return sw.ToString();
        }

        /// <summary>
        /// With no handler attached, this returns PathResult unchanged, which ToFileSystem has just
        /// emptied. Otherwise the handle is reset before the event is raised, so an earlier signal
        /// cannot release WaitOne. The thread then blocks until the handle is signalled and reads
        /// PathResult.
        /// </summary>
        private static string AskForANewPath()
        {
            if (MessageChannel.PathNessaryEvent == null)   
                return MessageChannel.PathResult;

            MessageChannel.WaitHandle.Reset();
            MessageChannel.PathNessaryEvent(null, new MessageChannel.PathNessaryEventArgs());
            MessageChannel.WaitHandle.WaitOne();

            return MessageChannel.PathResult;
        }

        #endregion
    }
}
