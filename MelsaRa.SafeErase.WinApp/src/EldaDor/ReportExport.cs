/*
 * Asks the user where to save a report and writes it as an XLSX workbook from a ClosedXML
 * template. AskFileName shows a WinForms dialog when SharedConfig.IsFortressMode or IsBlueCon is
 * set, and the WPF Microsoft.Win32 dialog otherwise. Both dialogs open in the user's reports
 * folder with a suggested name taken from the report path. Export loads ReportTemplate.xlsx from
 * the given folder, fills template variables from the view model, generates the workbook and saves
 * it. It checks for cancellation between stages and turns every failure into a logged false.
 */
namespace MelsaRa.SafeErase.WinApp.EldaDor;

using System.IO;
using ClosedXML.Report;
using Microsoft.Win32;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Services.Migration;

/// <summary>
/// Diálogo de guardado y exportación del informe a XLSX. Reutiliza <see cref="ReportViewModel.BuildExportReport"/>.
/// </summary>
internal static class ReportExport
{
    /// <summary>Carpeta de las plantillas, junto al ejecutable.</summary>
    public static string TemplateFolder => Path.Combine(Path.GetDirectoryName(AppContext.BaseDirectory) ?? ".");

    /// <summary>Selección de ruta del informe. Null si se cancela.</summary>
    public static string? AskFileName(string pathToReport)
    {
        // The report's file name without its extension goes into the localized template, so
        // "C:\r\Erase1.xml" contributes "Erase1".
        string initialFilename = string.Format(Strings.Export_FileDialog_FilenameTemplate,
            Path.GetFileNameWithoutExtension(pathToReport));

        string? fileName;
        // In these two modes the WinForms dialog is used, and AutoUpgradeEnabled = false makes it
        // show the older dialog style.
        if (SharedConfig.IsFortressMode || SharedConfig.IsBlueCon)
        {
            using (System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog
            {
                DefaultExt = Strings.Export_FileDialog_DefaultExt,
                Filter = Strings.Export_FileDialog_Filter,
                AddExtension = true,
                InitialDirectory = SharedConfig.UserSettings.ReportsFolder,
                FileName = initialFilename,
                AutoUpgradeEnabled = false
            })
            {
                try
                {
                    // Any result other than Cancel counts as a confirmation as long as a name was
                    // entered; an exception from the dialog is logged and handled like a cancel.
                    return saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.Cancel
                           && saveFileDialog.FileName.Length > 0
                        ? saveFileDialog.FileName
                        : null;
                }
                catch (Exception ex)
                {
                    CommonUtilities.LogException(ex);
                    return null;
                }
            }
        }

        SaveFileDialog sfd = new SaveFileDialog
        {
            DefaultExt = Strings.Export_FileDialog_DefaultExt,
            Filter = Strings.Export_FileDialog_Filter,
            AddExtension = true,
            InitialDirectory = SharedConfig.UserSettings.ReportsFolder,
            FileName = initialFilename
        };

        // The WPF ShowDialog returns bool?, so only an explicit true with a non-empty name is
        // accepted; false or null returns null.
        if (sfd.ShowDialog() == true && sfd.FileName.Length > 0)
        {
            fileName = sfd.FileName;
        }
        else
        {
            return null;
        }

        return fileName;
    }

    /// <summary>
    /// Genera el XLSX con ClosedXML y lo escribe en <paramref name="fileName"/>.
    /// Devuelve false si falla la plantilla, la generación o el guardado, o si se cancela.
    /// </summary>
    public static bool Export(
        ReportViewModel vm,
        string templateFolder,
        string fileName,
        Action<string>? progress = null,
        Func<bool>? isCancelled = null)
    {
        // A null callback means the export can never be cancelled.
        bool Cancelled() => isCancelled?.Invoke() == true;

        XLTemplate template;
        try
        {
            // If the template is missing or unreadable, the error is logged and false is returned
            // before anything is written.
            template = new XLTemplate(Path.Combine(templateFolder, "ReportTemplate.xlsx"));
        }
        catch (Exception ex)
        {
            CommonUtilities.LogException(ex);
            return false;
        }

        // The using block disposes the template on every early return, including the cancellation
        // checks inside.
        using (template)
        {
            progress?.Invoke(Strings.GeneratingFile);

            // Null InfoRows is treated as an empty list. Labels not listed below are skipped,
            // which leaves their variables unset. Each matching label sets a value variable and a
            // localized title variable.
            foreach (InfoRow row in vm.InfoRows ?? new List<InfoRow>())
            {
                if (Cancelled())
                {
                    return false;
                }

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

            // The export data from the view model is added after the info-row variables and before
            // generation.
            template.AddVariable(vm.BuildExportReport());
            try
            {
                XLGenerateResult x = template.Generate();
                // Parsing errors are only logged; the method still goes on to save, so a workbook
                // with template errors still returns true.
                if (x.HasErrors)
                {
                    foreach (TemplateError error in x.ParsingErrors)
                    {
                        LoggingService.WriteToLog("XLSX Report could not be created:" + error.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
                return false;
            }

            if (Cancelled())
            {
                return false;
            }

            progress?.Invoke(Strings.SavingFile);
            try
            {
                // A failed write, such as a path that cannot be opened, is logged and returns
                // false.
                template.SaveAs(fileName);
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
                return false;
            }
        }

        // True is reached only after SaveAs has succeeded with no cancellation.
        return true;
    }
}
