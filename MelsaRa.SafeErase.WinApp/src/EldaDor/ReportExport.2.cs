/*
 * Lets the user choose where to save an Excel report, then fills ReportTemplate.xlsx from a report
 * view model and writes it to that path. AskFileName shows a Windows Forms dialog in fortress or
 * BlueCon mode and a WPF dialog otherwise, returning null on cancel or an empty name. Export loads
 * the template from the given folder, maps known info rows to template variables with localized
 * titles, adds the object from BuildExportReport, then generates and saves. Cancellation is polled
 * before each row, before generating and before saving, and any failure is logged and reported
 * only as false.
 */
using System.IO;
using ClosedXML.Report;
using Microsoft.Win32;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Services.Migration;

namespace MelsaRa.SafeErase.WinApp.EldaDor;

/// <summary>
/// Shared "Export as Excel" logic based on ReportTemplate.xlsx.
/// </summary>
internal static class ReportExport
{
    /// <summary>The folder holding `ReportTemplate.xlsx`.</summary>
    public static string TemplateFolder =>
        Path.GetDirectoryName(AppContext.BaseDirectory) ?? ".";

    /// <summary>
    /// Show the Excel save dialog. `null` = cancelled (or an unrecoverable dialog error).
    /// </summary>
    public static string? AskFileName(string? pathToReport)
    {
        // The report's file name without folder or extension fills the localized template, so
        // "C:\r\job.xml" yields a name built from "job"; a null path gives an empty insert.
        var defaultName = string.Format(Strings.Export_FileDialog_FilenameTemplate, Path.GetFileNameWithoutExtension(pathToReport));
        if (MelsaRa.SafeErase.Function.Configuration.SharedConfig.IsFortressMode || MelsaRa.SafeErase.Function.Configuration.SharedConfig.IsBlueCon)
        {
            // AutoUpgradeEnabled false keeps the older dialog style in these modes, and the using
            // block disposes the dialog on every exit.
            using var dlg = new System.Windows.Forms.SaveFileDialog
            {
                DefaultExt = Strings.Export_FileDialog_DefaultExt,
                Filter = Strings.Export_FileDialog_Filter,
                AddExtension = true,
                InitialDirectory = MelsaRa.SafeErase.Function.Configuration.SharedConfig.UserSettings.ReportsFolder,
                FileName = defaultName,
                AutoUpgradeEnabled = false,
            };
            // Exceptions thrown while showing this dialog are logged and treated like a cancel.
            try
            {
                return dlg.ShowDialog() == System.Windows.Forms.DialogResult.Cancel || dlg.FileName.Length <= 0 ? null : dlg.FileName;
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
                return null;
            }
        }
        else
        {
            // The WPF ShowDialog returns bool?, so both false and null count as cancelled below.
            var dlg = new SaveFileDialog
            {
                DefaultExt = Strings.Export_FileDialog_DefaultExt,
                Filter = Strings.Export_FileDialog_Filter,
                AddExtension = true,
                InitialDirectory = MelsaRa.SafeErase.Function.Configuration.SharedConfig.UserSettings.ReportsFolder,
                FileName = defaultName,
            };
            return dlg.ShowDialog() != true || dlg.FileName.Length <= 0 ? null : dlg.FileName;
        }
    }

    /// <summary>Write the XLSX. `progress` gets the status text; `isCancelled` aborts at the next step.</summary>
    public static bool Export(ReportViewModel vm, string templateFolder, string fileName, Action<string>? progress = null, Func<bool>? isCancelled = null)
    {
        // With no callback supplied, the export is never cancelled.
        bool Cancelled() => isCancelled?.Invoke() ?? false;
        XLTemplate template;
        try
        {
            // A missing or unreadable template is logged and ends the export before anything is
            // written.
            template = new XLTemplate(Path.Combine(templateFolder, "ReportTemplate.xlsx"));
        }
        catch (Exception ex)
        {
            CommonUtilities.LogException(ex);
            return false;
        }

        // Disposing here frees the workbook on every path, including the early cancel returns.
        using (template)
        {
            progress?.Invoke(Strings.GeneratingFile);
            var rows = vm.InfoRows ?? new List<InfoRow>();
            foreach (var row in rows)
            {
                if (Cancelled())
                {
                    return false;
                }
                // Rows with any other label are skipped; each known label sets a value variable
                // and a localized title variable.
                switch (row.Label)
                {
                    case "ProductVersion":
                        template.AddVariable("Version", row.Data);
                        template.AddVariable("VersionTitle", Strings.Version);
                        break;
                    case "Username":
                        template.AddVariable("User", row.Data);
                        template.AddVariable("UserTitle", Strings.User);
                        break;
                    case "ComputerName":
                        template.AddVariable("PCName", row.Data);
                        template.AddVariable("PCNameTitle", Strings.PCName);
                        break;
                    case "StartTime":
                        template.AddVariable("StartTime", row.Data);
                        template.AddVariable("StartTimeTitle", Strings.StartTime);
                        break;
                    case "EndTime":
                        template.AddVariable("EndTime", row.Data);
                        template.AddVariable("EndTimeTitle", Strings.EndTime);
                        break;
                    case "DeleteMethod":
                        template.AddVariable("Method", row.Data);
                        template.AddVariable("MethodTitle", Strings.Method);
                        break;
                    case "StatusString":
                        template.AddVariable("Status", row.Data);
                        template.AddVariable("StatusTitle", Strings.Status);
                        break;
                }
            }
            if (Cancelled())
            {
                return false;
            }
            // The main report data is added only after all header variables.
            template.AddVariable(vm.BuildExportReport());
            try
            {
                var genResult = template.Generate();
                // Parsing errors are logged but do not fail the export; the file is still saved.
                if (genResult.HasErrors)
                {
                    foreach (var templateError in genResult.ParsingErrors)
                    {
                        LoggingService.WriteToLog("XLSX Report could not be created:" + templateError.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
                return false;
            }
            // This is the last cancellation point; once SaveAs starts it runs to completion.
            if (Cancelled())
            {
                return false;
            }
            progress?.Invoke(Strings.SavingFile);
            try
            {
                // Write failures such as a locked or read-only target are logged and return false.
                template.SaveAs(fileName);
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
                return false;
            }
        }
        // True is reached only after SaveAs completed without throwing.
        return true;
    }
}
