/*
 * Lists saved reports from the reports folder and reads a few metadata values from each one
 * without parsing the XML. GetAllReports builds one XmlReportLite per *.xml file and fills it
 * through four helpers; each helper reopens the file, finds the first line containing a metadata
 * name from XmlReport, and takes the text between that name and the next "-->". SecureDeleteReport
 * passes a report's file to ServiceInterface.RunList with the user's method settings, and
 * DelFileCallback lets a pending stop request end that run.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MelsaRa.SafeErase.FunctionNano.Configuration;


namespace MelsaRa.SafeErase.FunctionNano
{
  public class XmlReportLite
  {
    public string FileName = string.Empty;
    public DateTime CreationDate;
    public bool IsAnalyse;
    public bool IsClean;

    public XmlReportStatus ReportStatus;

    public Collection<String> XmlReportTasks;

    #region .Ctor
    /// <summary>
    /// Private, so instances come only from GetAllReports, whose object initializer then overwrites
    /// these defaults.
    /// </summary>
    private XmlReportLite()
    {
      ReportStatus = XmlReportStatus.Success;

      XmlReportTasks = new Collection<string>();
    }
    #endregion

    #region Public Functions

    public bool SecureDeleteReport()
    {
      try
      {
        // Assigns the static callback shared through ServiceInterface, so the last assignment
        // replaces any callback registered before.
        ServiceInterface._listCallback = new ServiceInterface.ListCallback(DelFileCallback);

        // Returns true only when RunList finishes without throwing; exceptions are logged and
        // rethrown, so a caller never receives false.
        ServiceInterface.RunList(FileName, global::MelsaRa.SafeErase.FunctionNano.Configuration.SharedConfig.UserSettings.StdMethod, false, !global::MelsaRa.SafeErase.FunctionNano.Configuration.SharedConfig.UserSettings.UseSolid);

        return true;
      }
      catch (Exception e)
      {
        Helper.LogException(e);
        throw;
      }
    }

    /// <summary>
    /// Returns 0 when a stop was requested and 1 otherwise. A normal stop request is consumed here,
    /// so later calls return 1 again; an immediate stop leaves the flag set, so every later call
    /// returns 0.
    /// </summary>
    private static int DelFileCallback(ServiceInterface.ListEventArgs args)
    {
      if (MessageChannel.StopProcessingRequested == true)
      {
        if (!MessageChannel.ImmediateStopRequested)
        {
          MessageChannel.StopProcessingRequested = false;
        }
        return 0;
      }
      return 1;
    }

    public static List<XmlReportLite> GetAllReports()
    {
      List<XmlReportLite> lReports = new List<XmlReportLite>();
      try
      {
        // Creates the folder when it is missing, so an absent folder gives an empty list rather
        // than an exception.
        if (!Directory.Exists(SharedConfig.UserSettings.ReportsFolder))
          Directory.CreateDirectory(SharedConfig.UserSettings.ReportsFolder);

        // Searches only the top folder; CreationDate is filled from the last write time, not the
        // file's creation time.
        string[] xmlFiles = System.IO.Directory.GetFiles(SharedConfig.UserSettings.ReportsFolder, "*.xml");

        foreach (var filename in xmlFiles)
        {
          // Each helper reopens the file, so one report is read up to four times. Any exception,
          // such as an unknown status, is logged and rethrown, so one bad file aborts the whole
          // list.
          XmlReportLite newReport =
            new XmlReportLite
              {
                FileName = filename,
                CreationDate = File.GetLastWriteTime(filename),
                ReportStatus = GetStatusOutOfReport(filename),
                IsAnalyse = GetIsAnalyseReportOfReportFile(filename),
                IsClean = GetIsCleanReportOfReportFile(filename),
                XmlReportTasks =
                  new Collection<String>(XmlReportLite.GetTasksOutOfReport(filename))
              };
          lReports.Add(newReport);
        }
      }
      catch (Exception e)
      {
        Helper.LogException(e);
        throw;
      }
      return lReports;
    }
    #endregion

    #region Private Functions
    private static String[] GetTasksOutOfReport(string pathToReport)
    {
      string lineWithTasks = XmlReportLite.GetLineWithMetaDataParam(XmlReport.MetaDataTasksVariable, pathToReport);
      if (lineWithTasks == string.Empty)
        return new String[] { };

      int posBeginn = lineWithTasks.IndexOf(XmlReport.MetaDataTasksVariable, 0);
      int posEnd = lineWithTasks.IndexOf("-->");
      // Requiring posBeginn > 0 means a name at the very start of a line counts as not found; a
      // missing "-->" also yields an empty array.
      if (posBeginn > 0 && posEnd > 0)
      {
        // Example: if the tasks name were "K=" and the line "<!--K=1,2-->", then posBeginn is 4,
        // length is 6 and posEnd is 9, so Substring(6, 3) is "1,2" and the result is {"1", "2"}.
        int length = posBeginn + XmlReport.MetaDataTasksVariable.Length;
        string taskToEvaluate = lineWithTasks.Substring(length, posEnd - length);

        return taskToEvaluate.Split(',');
      }
      return new String[] { };
    }

    private static XmlReportStatus GetStatusOutOfReport(string pathToReport)
    {
      XmlReportStatus status = XmlReportStatus.Success;

      string lineWithStatus = XmlReportLite.GetLineWithMetaDataParam(XmlReport.MetaDataStatusVariable, pathToReport);
      if (lineWithStatus == string.Empty)
        return status;

      int posBeginn = lineWithStatus.IndexOf(XmlReport.MetaDataStatusVariable, 0);
      int posEnd = lineWithStatus.IndexOf("-->");
      if (posBeginn > 0 && posEnd > 0)
      {
        int length = posBeginn + XmlReport.MetaDataStatusVariable.Length;
        string taskToEvaluate = lineWithStatus.Substring(length, posEnd - length);

        // Enum.Parse without an ignoreCase flag is case-sensitive and throws for text that names
        // no member; a missing line or marker leaves Success.
        status = (XmlReportStatus)XmlReportStatus.Parse(typeof(XmlReportStatus), taskToEvaluate);
      }
      return status;
    }

    private static string GetLineWithMetaDataParam(string paramToSearch, string pathToFile)
    {
      // Returns the first line containing paramToSearch anywhere, or string.Empty if there is
      // none; Peek() > 0 stops at end of file (-1) and also before a line starting with a NUL
      // character.
      StreamReader sr = new StreamReader(pathToFile);
      string foundLine = string.Empty;
      while (sr.Peek() > 0)
      {
        string line = sr.ReadLine();
        if (line.Contains(paramToSearch))
        {
          foundLine = line;
          break;
        }
      }
      sr.Close();
      return foundLine;
    }

    private static bool GetIsAnalyseReportOfReportFile(string pathToReport)
    {
      string lineWithAnalyse = XmlReportLite.GetLineWithMetaDataParam(XmlReport.MetaDataAnalyseVariable, pathToReport);
      if (lineWithAnalyse == string.Empty)
        return false;

      int posBeginn = lineWithAnalyse.IndexOf(XmlReport.MetaDataAnalyseVariable, 0);
      int posEnd = lineWithAnalyse.IndexOf("-->");
      if (posBeginn > 0 && posEnd > 0)
      {
        int length = posBeginn + XmlReport.MetaDataAnalyseVariable.Length;
        string taskToEvaluate = lineWithAnalyse.Substring(length, posEnd - length);

        bool isAnalyse = false;
        // Blank text keeps false; bool.TryParse accepts "true" or "false" in any letter case and
        // leaves false for anything else.
        if (!String.IsNullOrWhiteSpace(taskToEvaluate))
          bool.TryParse(taskToEvaluate, out isAnalyse);
        return isAnalyse;

      }
      return false;
    }

    private static bool GetIsCleanReportOfReportFile(string pathToReport)
    {
      string lineWithClean = XmlReportLite.GetLineWithMetaDataParam(XmlReport.MetaDataCleanVariable, pathToReport);
      if (lineWithClean == string.Empty)
        return false;

      int posBeginn = lineWithClean.IndexOf(XmlReport.MetaDataCleanVariable, 0);
      int posEnd = lineWithClean.IndexOf("-->");
      if (posBeginn > 0 && posEnd > 0)
      {
        int length = posBeginn + XmlReport.MetaDataCleanVariable.Length;
        string taskToEvaluate = lineWithClean.Substring(length, posEnd - length);

        bool isClean = false;
        // Follows the same rule as the analyse flag: only text that parses as true gives true.
        if (!String.IsNullOrWhiteSpace(taskToEvaluate))
          bool.TryParse(taskToEvaluate, out isClean);
        return isClean;
      }
      return false;
    }
    #endregion
  }
}
