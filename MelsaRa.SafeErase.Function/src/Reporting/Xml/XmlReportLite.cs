/*
 * Builds lightweight summaries of the XML report files in the configured reports folder without
 * parsing them as XML. GetAllReports lists the *.xml files and scans each one's lines for metadata
 * markers defined on XmlReport. It cuts the value between a marker and the next "-->" to read the
 * status, the analyse and clean flags, and a comma-separated task list. Each summary can then wipe
 * its file through SecureDeleteReport.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.Function.Reporting.Xml
{
    public class XmlReportLite
    {
        /// <summary>
        /// Filled from the file's last write time, not its creation time.
        /// </summary>
        public DateTime CreationDate;

        public string FileName = string.Empty;

        public bool IsAnalyse = false;

        public bool IsClean = false;

        /// <summary>
        /// Defaults to Success, which is also what a report without a status marker yields.
        /// </summary>
        public XmlReportStatus ReportStatus = XmlReportStatus.Success;

        public Collection<string> XmlReportTasks;

        /// <summary>Set by the report list from <see cref="ReportVerification.Evaluate"/>.</summary>
        public ReportSignatureState SignatureState;


        /// <summary>
        /// The constructor is private, so instances are made only inside this class, as
        /// GetAllReports does; the empty collection set here is replaced there by one filled from
        /// the file.
        /// </summary>
        private XmlReportLite()
        {
            XmlReportTasks = new Collection<string>();
        }

        /// <summary>
        /// Overwrites the report with <paramref name="method"/> and deletes it. Returns true when the
        /// file is gone, including when it did not exist, false when the wipe failed; any IO
        /// failure is logged and rethrown.
        /// </summary>
        public bool SecureDeleteReport(Core.EraseMethod method)
        {
            try
            {
                if (File.Exists(FileName))
                {
                    return Core.SafeEraseCore.WipeFile(FileName, method);
                }
                return true;
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
                throw;
            }
        }

        public static List<XmlReportLite> GetAllReports()
        {
            var dirListReportFiles = new List<XmlReportLite>();
            try
            {
                // Creating a missing folder means a first run returns an empty list rather than
                // failing in GetFiles.
                if(!Directory.Exists(SharedConfig.UserSettings.ReportsFolder))
                    Directory.CreateDirectory(SharedConfig.UserSettings.ReportsFolder);

                // Only the top level of the folder is searched; each file is then reopened once
                // per metadata field below, four reads per report.
                var reportFile = Directory.GetFiles(SharedConfig.UserSettings.ReportsFolder,"*.xml");
                foreach (var file in reportFile)
                {
                    var temp = new XmlReportLite
                    {
                        FileName = file,
                        CreationDate = File.GetLastWriteTime(file),
                        ReportStatus = GetStatusOutOfReport(file),
                        IsAnalyse = GetIsAnalyseReportOfReportFile(file),
                        IsClean = GetIsCleanReportOfReportFile(file),
                        XmlReportTasks = new Collection<string>(GetTasksOutOfReport(file))
                    };

                    dirListReportFiles.Add(temp);
                }
                return dirListReportFiles;
            }
            catch (Exception ex)
            {
                // Any failure, including an unparseable status in one file, aborts the whole
                // listing after logging.
                CommonUtilities.LogException(ex);
                throw;
            }
        }

        /// <summary>The task names a report file's metadata lists.</summary>
        public static string[] GetTasks(string pathToReport) => GetTasksOutOfReport(pathToReport);

        private static string[] GetTasksOutOfReport(string pathToReport)
        {
            var line = GetLineWithMetaDataParam(XmlReport.MetaDataTasksVariable, pathToReport);
            if (line == string.Empty) return new string[0];
            // The value lies between the end of the marker and the first "-->" on the line: with a
            // 6-character marker at index 4 and "-->" at index 13, Substring(10, 3) yields e.g.
            // "A,B". A marker at index 0 counts as absent.
            var startTask = line.IndexOf(XmlReport.MetaDataTasksVariable, 0);
            var endTask = line.IndexOf("-->");
            if (startTask>0 && endTask > 0)
            {
                var temp = XmlReport.MetaDataTasksVariable.Length;
                var tasksString = line.Substring(startTask+temp, endTask - startTask - temp);
                // Split keeps empty entries and spaces, so "A,,B" gives three items, one of them
                // empty.
                return tasksString.Split(',');
            }
            return new string[0];
        }

        private static XmlReportStatus GetStatusOutOfReport(string pathToReport)
        {
            var line = GetLineWithMetaDataParam(XmlReport.MetaDataStatusVariable, pathToReport);
            if (line == string.Empty) return XmlReportStatus.Success;
            var statusOfReportStart = line.IndexOf(XmlReport.MetaDataStatusVariable, 0);
            var statusOfReportEnd = line.IndexOf("-->");
            if (statusOfReportStart > 0 && statusOfReportEnd > 0)
            {
                var statusOfReportTemp = XmlReport.MetaDataStatusVariable.Length;
                var statusOfReport = line.Substring(statusOfReportStart + statusOfReportTemp, statusOfReportEnd - statusOfReportStart - statusOfReportTemp);
                // Enum.Parse is case-sensitive and throws for text that names no member, such as
                // text with surrounding spaces; the exception reaches GetAllReports.
                return (XmlReportStatus)Enum.Parse(typeof(XmlReportStatus), statusOfReport);
            }
            return XmlReportStatus.Success;
        }

        /// <summary>
        /// Returns the first line that contains paramToSearch, or string.Empty when none does;
        /// matching is a plain substring search, so any line mentioning the marker counts.
        /// </summary>
        private static string GetLineWithMetaDataParam(string paramToSearch, string pathToFile)
        {
            var sr = new StreamReader(pathToFile);
            var line = string.Empty;
            // Peek returns -1 at the end of the stream, which ends the loop.
            while (sr.Peek() > 0)
            {
                var buffer = sr.ReadLine();
                if (buffer.Contains(paramToSearch))
                {
                    line = buffer;
                    break;
                }
            }
            sr.Close();
            return line;
        }

        private static bool GetIsAnalyseReportOfReportFile(string pathToReport)
        {
            var line = GetLineWithMetaDataParam(XmlReport.MetaDataAnalyseVariable, pathToReport);
            if (line == string.Empty) return false;
            var analyseOfReportStart = line.IndexOf(XmlReport.MetaDataAnalyseVariable, 0);
            var analyseOfReportEnd = line.IndexOf("-->");
            if (analyseOfReportStart > 0 && analyseOfReportEnd > 0)
            {
                var analyseOfReportTemp = XmlReport.MetaDataAnalyseVariable.Length;
                var analyseOfReport = line.Substring(analyseOfReportStart + analyseOfReportTemp, analyseOfReportEnd - analyseOfReportStart - analyseOfReportTemp);
                // Blank values are false; otherwise bool.TryParse accepts "true" or "false" in any
                // case and leaves result false on anything else.
                if (string.IsNullOrWhiteSpace(analyseOfReport)) return false;
                bool result;
                bool.TryParse(analyseOfReport, out result);
                return result;
            }
            return false;
        }
        private static bool GetIsCleanReportOfReportFile(string pathToReport)
        {
            // Same parsing as GetIsAnalyseReportOfReportFile, applied to the clean marker.
            var line = GetLineWithMetaDataParam(XmlReport.MetaDataCleanVariable, pathToReport);
            if (line == string.Empty) return false;
            var analyseOfReportStart = line.IndexOf(XmlReport.MetaDataCleanVariable, 0);
            var analyseOfReportEnd = line.IndexOf("-->");
            if (analyseOfReportStart > 0 && analyseOfReportEnd > 0)
            {
                var analyseOfReportTemp = XmlReport.MetaDataCleanVariable.Length;
                var analyseOfReport = line.Substring(analyseOfReportStart + analyseOfReportTemp, analyseOfReportEnd - analyseOfReportStart - analyseOfReportTemp);
                if (string.IsNullOrWhiteSpace(analyseOfReport)) return false;
                bool result;
                bool.TryParse(analyseOfReport, out result);
                return result;
            }
            return false;
        }
    }
}
