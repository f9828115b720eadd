using System.Globalization;
using System.Xml.Serialization;
using MelsaRa.SafeErase.Function.Agent.Executors;
using MelsaRa.SafeErase.Function.Analysis;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Function.Tests;

/// <summary>
/// The risk analysis: traces in a temp folder counted and rated by the shipped limits, and the report's
/// XML.
/// </summary>
[Collection("Erase run")]
public sealed class RiskAnalysisTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("analysis").FullName;

    public RiskAnalysisTests()
    {
        CultureInfo.CurrentUICulture = new CultureInfo("en");
        ServiceInterface.Initialize(new LocalOperationExecutor());
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Analysis_counts_the_browser_traces_in_a_folder_and_rates_them_by_the_limits()
    {
        string cache = Path.Combine(_root, "Default", "Cache");
        Directory.CreateDirectory(Path.Combine(cache, "sub"));
        for (int i = 0; i < 30; i++)
            File.WriteAllBytes(Path.Combine(cache, i % 2 == 0 ? "sub" : "", $"f_{i}"), new byte[10]);
        var browserTask = new DeleteInternetFilesTask
        {
            Id = Guid.NewGuid(), Name = "Cache", ProgramName = "Google Chrome 120",
            PredefinedEraseTargets = [new FolderTarget(cache, false)]
        };
        var firefoxTask = new DeleteInternetFilesTask
        {
            Id = Guid.NewGuid(), Name = "Cache", ProgramName = "Mozilla Firefox 120",
            PredefinedEraseTargets = [new FolderTarget(cache, false)]
        };
        List<BaseTask> children = DeleteInternetFilesTask.Instance.ChildTasks;
        children.AddRange([browserTask, firefoxTask]);
        try
        {
            var options = new AnalyzerOptions { AnalyzeInternetFiles = true, IncludeFirefox = false, AutoSaveReport = false };
            AnalyzerResult result = await new AnalyzerService().RunAnalysisAsync(options, null!, CancellationToken.None);

            Assert.Equal(30, result.FoundInternetFiles.Count);
            Assert.Equal([browserTask.Id], result.TasksWithFoundFiles);
            // 30 internet files reach level one (25) but not level two (50).
            Assert.Equal(AnalyzerState.WarningLevelOne, result.State);
        }
        finally
        {
            children.Remove(browserTask);
            children.Remove(firefoxTask);
        }
    }

    [Theory]
    [InlineData(0, 0, 0ul, AnalyzerState.WarningLevelZero)]
    [InlineData(24, 0, 0ul, AnalyzerState.WarningLevelZero)]
    [InlineData(0, 50, 0ul, AnalyzerState.WarningLevelTwo)]
    [InlineData(0, 0, 10000ul, AnalyzerState.WarningLevelThree)]
    [InlineData(5000, 0, 0ul, AnalyzerState.WarningLevelThree)]
    public void Warning_level_is_the_highest_level_whose_limit_a_count_reaches(int internet, int windows, ulong deleted, AnalyzerState expected)
    {
        var result = new AnalyzerResult
        {
            FoundInternetFiles = Enumerable.Range(0, internet).Select(i => new AnalyzerFileResult { FileName = $"i{i}" }).ToList(),
            FoundWindowsFiles = Enumerable.Range(0, windows).Select(i => new AnalyzerFileResult { FileName = $"w{i}" }).ToList(),
            FoundNotProperlyDeletedFilesCount = deleted
        };
        Assert.Equal(expected, new WarningLevelCalculator().CalculateWarningLevel(result));
    }

    [Fact]
    public void Report_round_trips_through_its_xml()
    {
        var result = new AnalyzerResult
        {
            StartTime = new DateTime(2026, 12, 13, 22, 0, 0), EndTime = new DateTime(2026, 12, 13, 22, 5, 0), State = AnalyzerState.WarningLevelOne,
            FoundInternetFiles = [new AnalyzerFileResult { FileName = "/p/Cache/a" }, new AnalyzerFileResult { FileName = "/p/Cache/b" }],
            FoundWindowsFiles = [new AnalyzerFileResult { FileName = "/tmp/x.tmp" }]
        };
        var options = new AnalyzerOptions { AnalyzeInternetFiles = true, AnalyzeWindowsAndAppFiles = true };
        var service = new AnalyzerService();

        string path = service.GenerateAndSaveReport(result, options, _root);

        // Read as the report viewer does: as text, whatever encoding the declaration names.
        using var reader = new StreamReader(path, true);
        var read = (XmlAnalyserReport)new XmlSerializer(typeof(XmlAnalyserReport)).Deserialize(reader)!;
        // Saving puts the translated status over the level's description.
        Assert.Equal(XmlAnalyserReport.ReportStatusTranslations[XmlAnalyserReportStatus.Success], read.StatusString);
        Assert.Equal(XmlAnalyserReportStatus.Success, read.Status);
        Assert.Equal("2026-12-13 22:05:00", read.EndTime);
        Assert.Equal([XmlAnalyserReportTaskType.Internet, XmlAnalyserReportTaskType.Windows], read.XmlAnalyserReportTask.Select(t => t.XmlAnalyserReportTaskType));
        Assert.Equal(["/p/Cache/a", "/p/Cache/b"], read.XmlAnalyserReportTask[0].XMLAnalyserReportObject);
        Assert.Equal(path, service.LastReportPath);

        // "Limit reports to 10,000 entries" (on by default) keeps each list of found files to that many.
        var many = new AnalyzerResult { FoundWindowsFiles = [.. Enumerable.Range(0, 10001).Select(i => new AnalyzerFileResult { FileName = "/f" + i })] };
        Assert.Equal(10000, AnalyzerService.GenerateReport(many, options).XmlAnalyserReportTask.Single().XMLAnalyserReportObject.Length);
    }

    [Fact]
    public void A_report_save_retried_after_a_write_error_counts_as_saved()
    {
        // The reports folder cannot be made while a file holds its name; the question's Retry comes
        // after that file is gone.
        string blocker = Path.Combine(_root, "reports");
        File.WriteAllText(blocker, "x");
        string path = Path.Combine(blocker, "analysis.xml");
        Orchestration.QuestionEvent onQuestion = (_, _) => { File.Delete(blocker); Orchestration.MessageChannel.SendAnswer(Resources.Properties.Strings.Retry); };
        Orchestration.MessageChannel.QuestionEvent += onQuestion;
        string reportsFolder = Configuration.SharedConfig.UserSettings.ReportsFolder;
        Configuration.SharedConfig.UserSettings.ReportsFolder = _root;
        try
        {
            Assert.True(XmlAnalyserReport.ToFileSystem(new XmlAnalyserReport { XmlAnalyserReportTask = [] }, path));
        }
        finally
        {
            Orchestration.MessageChannel.QuestionEvent -= onQuestion;
            Configuration.SharedConfig.UserSettings.ReportsFolder = reportsFolder;
        }
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void A_report_that_cannot_be_serialized_is_not_saved()
    {
        // A found name with a lone surrogate, which NTFS allows, cannot be written as XML.
        var report = new XmlAnalyserReport
        {
            XmlAnalyserReportTask = [new XmlAnalyserReportTask { Name = "Cache", XMLAnalyserReportObject = ["/p/Cache/a\uD800b"] }]
        };
        Assert.False(XmlAnalyserReport.ToFileSystem(report, Path.Combine(_root, "analysis.xml")));
    }
}
