using ClosedXML.Excel;

namespace ClosedXML.Report.Tests;

/// <summary>
/// The main program's report export (011 EldaDor/ReportExport) fills ReportTemplate.xlsx through
/// XLTemplate; these tests make the same calls on the same template.
/// </summary>
public class ReportTemplateTests
{
    // The shapes of 011's Report, DataGroup and DataItem that the template reads.
    private sealed record Item(string DataValue, string? Result);
    private sealed record Group(string Title, int ItemCount, List<Item> DataItems);
    private sealed record ExportReport(string Type, List<Group> DataGroups);

    private static string Template => Path.Combine(AppContext.BaseDirectory, "ReportTemplate.xlsx");

    private static (XLGenerateResult Result, XLWorkbook Workbook) Export(ExportReport report, params (string Name, string Value)[] variables)
    {
        var fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        XLGenerateResult result;
        using (var template = new XLTemplate(Template))
        {
            foreach (var (name, value) in variables)
                template.AddVariable(name, value);
            template.AddVariable(report);
            result = template.Generate();
            template.SaveAs(fileName);
        }

        var workbook = new XLWorkbook(fileName);
        File.Delete(fileName);
        return (result, workbook);
    }

    private static readonly (string, string)[] InfoRows =
    [
        ("Version", "9.1.0"), ("VersionTitle", "Version"), ("User", "alice"), ("UserTitle", "User"),
        ("PCName", "PC-7"), ("PCNameTitle", "Computer"), ("StartTime", "01.02.2026 10:00"), ("StartTimeTitle", "Start"),
        ("EndTime", "01.02.2026 10:05"), ("EndTimeTitle", "End"), ("Method", "DoD 5220.22-M"), ("MethodTitle", "Method"),
        ("Status", "Successful"), ("StatusTitle", "Status"),
    ];

    [Fact]
    public void ExportWritesTheReportValuesIntoTheWorkbook()
    {
        var report = new ExportReport("XmlReportTask",
        [
            new("Files and folders (2)", 2, [new(@"C:\a.txt", "Securely deleted"), new(@"C:\b.txt", "Access denied")]),
            new("Recycle bin", 0, [new("No itemized entries", null)]),
        ]);

        var (result, workbook) = Export(report, InfoRows);
        using (workbook)
        {
            Assert.False(result.HasErrors);
            var sheet = workbook.Worksheet(1);
            Assert.Equal(["Version", "9.1.0"], Row(sheet, 1));
            Assert.Equal(["Status", "Successful"], Row(sheet, 7));
            Assert.Equal(["Files and folders (2)", ""], Row(sheet, 9));
            Assert.Equal([@"C:\a.txt", "Securely deleted"], Row(sheet, 10));
            Assert.Equal([@"C:\b.txt", "Access denied"], Row(sheet, 11));
            Assert.Equal(["Recycle bin", ""], Row(sheet, 12));
            Assert.Equal(["No itemized entries", ""], Row(sheet, 13));
            Assert.Equal(13, sheet.LastRowUsed()!.RowNumber());
            Assert.Empty(workbook.DefinedNames);
        }
    }

    private static string[] Row(IXLWorksheet sheet, int row) => [sheet.Cell(row, 1).GetFormattedString(), sheet.Cell(row, 2).GetFormattedString()];
}
