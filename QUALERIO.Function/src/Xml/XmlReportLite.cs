/*
 * Reads the report files in the reports folder into lightweight entries and can securely erase one
 * report file. GetAllReports scans for *.xml files and fills each entry's FileName, last write
 * time, status, analyse flag, clean flag and task list. Each of the last four is read by finding
 * the first line containing a metadata marker from XmlReport, then taking the text between that
 * marker and the next "-->". SecureDeleteReport installs DelFileCallback as the service callback
 * and runs the erase list on FileName, using the method named in settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using QUALERIO.Function.Properties;




namespace QUALERIO.Function.Xml {
    /// <summary>Contains the functions to read and analyse a deletion report file.</summary>
    public class XmlReportLite
    {

        /// <summary>
        /// Filled from the file's last write time, not its creation time.
        /// </summary>
        public DateTime CreationDate;
        public string FileName;
        public bool IsAnalyse;
        public bool IsClean;
        public XmlReportStatus ReportStatus;

        /// <summary>
        /// Task names from the report's task metadata line, split on commas.
        /// </summary>
        public System.Collections.ObjectModel.Collection<string> XmlReportTasks;

        /// <summary>
        /// Private, so entries are created only by GetAllReports. The defaults are status Success
        /// and an empty task list, and they hold for files without the matching metadata.
        /// </summary>
        private XmlReportLite() {
            ReportStatus = XmlReportStatus.Success;
            XmlReportTasks = new Collection<string>();
        }

        /// <summary>Securely deletes the report file of this instance.</summary>
        /// <returns>true if the deletion was run; exceptions are logged and rethrown.</returns>
        public bool SecureDeleteReport() {
            try {
                // Settings.Default.StandardMethod must hold the name of an enum member; otherwise
                // Enum.Parse throws, and the exception is logged and rethrown.
                MelsaRa.SafeErase.FunctionNative.NativeMethods.ESafeEraseMethode
                    deletionMethode = (MelsaRa.SafeErase.FunctionNative.NativeMethods.ESafeEraseMethode)(
                        System.Enum.Parse(typeof(MelsaRa.SafeErase.FunctionNative.NativeMethods.ESafeEraseMethode),
                                          Settings.Default.StandardMethod)
                        );
                // The callback is a static field on ServiceInterface. It has to be set before
                // RunList, and it replaces any callback set earlier.
                FunctionCore.ServiceInterface._listCallback = new FunctionCore.ServiceInterface.ListCallback(DelFileCallback);
                // The last argument is the negation of the UseSolid setting.
                FunctionCore.ServiceInterface.RunList(FileName, deletionMethode, false, !(Settings.Default.UseSolid));
                return true;
            } catch (Exception ex) {
                FunctionCore.Helper.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns 0 when a stop is requested and 1 otherwise. A plain stop request is cleared here
        /// so it acts once, while an immediate stop keeps the flag set. Calls with
        /// checkForCancelOnly set leave _deletionresult unchanged.
        /// </summary>
        private static int DelFileCallback(FunctionCore.ServiceInterface.ListEventArgs args) {

            if (MessageChannel.StopProcessingRequested) {
                if (!(MessageChannel.ImmediateStopRequested))
                    MessageChannel.StopProcessingRequested = false;
                return 0;
            }
            if (args.checkForCancelOnly)
                return 1;

            _deletionresult = !args.isErrorOccured;
            return 1;
        }

        /// <summary>
        /// Written by DelFileCallback; it is true when the reported step had no error.
        /// </summary>
        private static bool _deletionresult;

        /// <summary>Gets a list with all reports in the reports folder.</summary>
        /// <returns>List with all report files in this folder.</returns>
        public static List<XmlReportLite> GetAllReports() {
            List<XmlReportLite> returnList = new List<XmlReportLite>();
            try {
                // The folder is created when missing, so the first run returns an empty list
                // instead of failing.
                if (!System.IO.Directory.Exists(Settings.Default.ReportsFolder))
                    System.IO.Directory.CreateDirectory(Settings.Default.ReportsFolder);

                // Each file is opened four times, once per metadata value. Any read or parse error
                // stops the whole scan, is logged, and is rethrown, so no partial list is
                // returned.
                foreach (string fileName in System.IO.Directory.GetFiles(Settings.Default.ReportsFolder, "*.xml")) {
                    XmlReportLite rep = new XmlReportLite() {
                        FileName = fileName,
                        CreationDate = System.IO.File.GetLastWriteTime(fileName),
                        ReportStatus = GetStatusOutOfReport(fileName),
                        IsAnalyse = GetIsAnalyseReportOfReportFile(fileName),
                        IsClean = GetIsCleanReportOfReportFile(fileName),
                        XmlReportTasks = new Collection<string>(GetTasksOutOfReport(fileName)),
                    };
                    returnList.Add(rep);
                }
            } catch (Exception ex) {
                FunctionCore.Helper.LogException(ex);
                throw;
            }
            return returnList;
        }

        private static string[] GetTasksOutOfReport(string pathToReport) {
            // For a marker M, the line "<!-- Ma,b -->" gives {"a", "b "}. Everything up to "-->"
            // is kept, including a trailing space in the last item.
            string taskLine = GetLineWithMetaDataParam(XmlReport.MetaDataTasksVariable, pathToReport);
            if (taskLine == string.Empty)
                return new string[0];

            int pos1 = taskLine.IndexOf(XmlReport.MetaDataTasksVariable, 0);
            int pos2 = taskLine.IndexOf("-->");
            // The pos1 > 0 test needs at least one character before the marker, so a marker at the
            // very start of the line counts as absent.
            if (pos1 > 0 && pos2 > 0) {
                string tasks = taskLine.Substring(pos1 + XmlReport.MetaDataTasksVariable.Length, pos2 - pos1 - XmlReport.MetaDataTasksVariable.Length);
                return tasks.Split(',');
            } else {
                return new string[0];
            }
        }

        private static XmlReportStatus GetStatusOutOfReport(string pathToReport) {
            string taskLine = GetLineWithMetaDataParam(XmlReport.MetaDataStatusVariable, pathToReport);
            if (taskLine == string.Empty)
                return XmlReportStatus.Success;

            int pos1 = taskLine.IndexOf(XmlReport.MetaDataStatusVariable, 0);
            int pos2 = taskLine.IndexOf("-->");
            if (pos1 > 0 && pos2 > 0) {
                string status = taskLine.Substring(pos1 + XmlReport.MetaDataStatusVariable.Length, pos2 - pos1 - XmlReport.MetaDataStatusVariable.Length);
                // Enum.Parse is case-sensitive and throws on unknown text, and that exception
                // stops GetAllReports.
                return (XmlReportStatus)Enum.Parse(typeof(XmlReportStatus), status);
            } else {
                return XmlReportStatus.Success;
            }
        }

        /// <summary>
        /// Returns the first line that contains paramToSearch, or string.Empty if no line does.
        /// </summary>
        private static string GetLineWithMetaDataParam(string paramToSearch, string pathToFile) {
            System.IO.StreamReader sr = new System.IO.StreamReader(pathToFile);
            string returnValue = string.Empty;
            // Peek returns -1 at the end of the stream, which ends the loop.
            while (sr.Peek() > 0) {
                string line = sr.ReadLine();
                if (line.Contains(paramToSearch)) {
                    returnValue = line;
                    break;
                }
            }
            sr.Close();
            return returnValue;
        }

        private static bool GetIsAnalyseReportOfReportFile(string pathToReport) {
            string analyseLine = GetLineWithMetaDataParam(XmlReport.MetaDataAnalyseVariable, pathToReport);
            if (analyseLine == string.Empty)
                return false;

            int pos1 = analyseLine.IndexOf(XmlReport.MetaDataAnalyseVariable, 0);
            int pos2 = analyseLine.IndexOf("-->");
            if (pos1 > 0 && pos2 > 0) {
                string analyse = analyseLine.Substring(pos1 + XmlReport.MetaDataAnalyseVariable.Length, pos2 - pos1 - XmlReport.MetaDataAnalyseVariable.Length);
                bool isAnalyse;
                // Text that does not parse as a Boolean gives false instead of throwing, unlike
                // the status parse.
                bool.TryParse(analyse, out isAnalyse);
                return isAnalyse;
            } else {
                return false;
            }

        }

        /// <summary>
        /// Uses the same extraction as GetIsAnalyseReportOfReportFile, but with the clean marker; a
        /// missing line or marker gives false.
        /// </summary>
        private static bool GetIsCleanReportOfReportFile(string pathToReport) {
            string cleanLine = GetLineWithMetaDataParam(XmlReport.MetaDataCleanVariable, pathToReport);
            if (cleanLine == string.Empty)
                return false;

            int pos1 = cleanLine.IndexOf(XmlReport.MetaDataCleanVariable, 0);
            int pos2 = cleanLine.IndexOf("-->");
            if (pos1 > 0 && pos2 > 0) {
                string analyse = cleanLine.Substring(pos1 + XmlReport.MetaDataCleanVariable.Length, pos2 - pos1 - XmlReport.MetaDataCleanVariable.Length);
                bool isAnalyse;
                bool.TryParse(analyse, out isAnalyse);
                return isAnalyse;
            } else {
                return false;
            }

        }
    }
}
