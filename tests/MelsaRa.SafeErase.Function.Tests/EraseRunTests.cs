using System.Collections.ObjectModel;
using MelsaRa.SafeErase.Function.Agent.Executors;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Orchestration.Commands;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Resources.Properties;
using static MelsaRa.SafeErase.Function.Orchestration.Controller;

namespace MelsaRa.SafeErase.Function.Tests;

/// <summary>
/// Erase runs through Controller.Start over temp files, with the engine in this process. The
/// controller's state is static, so these run one after the other.
/// </summary>
[Collection("Erase run")]
public sealed class EraseRunTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("erase-run").FullName;

    public EraseRunTests()
    {
        ServiceInterface.Initialize(new LocalOperationExecutor());
        // Erase runs write erasure records; they go to the temp folder, not the machine's data.
        Reporting.Records.ErasureRecordStore.Default = new Reporting.Records.ErasureRecordStore(Path.Combine(_root, "records"));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string MakeFile(string relative, int size)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    private static BaseTask FilesAndFolders(params EraseTarget[] targets)
    {
        // A task of its own: the shared instance is what the command-line tests fill.
        return new DeleteFilesFoldersTask
        {
            Id = DeleteFilesFoldersTask.TaskGuid,
            Name = Strings.DeleteFilesFoldersTaskName,
            UserSelectedEraseTargets = new Collection<EraseTarget>(targets.ToList())
        };
    }

    /// <summary>Runs the tasks and returns the progress messages and the finished message.</summary>
    private static (List<EngineProgressEventArgs.EngineProgress> Progress, EngineProgressEventArgs.EngineProgress Finished) Run(
        bool analyzeOnly, BaseTask task, Action<EngineProgressEventArgs.EngineProgress>? onProgress = null, string? saveReportFolder = null)
    {
        var progress = new List<EngineProgressEventArgs.EngineProgress>();
        EngineProgressEventArgs.EngineProgress? finished = null;
        using var done = new ManualResetEventSlim();
        EngineProgressMessage onMessage = (_, e) => { lock (progress) progress.Add(e.Progress); onProgress?.Invoke(e.Progress); };
        EngineFinished onFinished = (_, e) => { finished = e.Progress; done.Set(); };
        Controller.EngineProgressMessage += onMessage;
        Controller.EngineFinished += onFinished;
        try
        {
            Controller.Start([task], EraseMethod.Nsa3, analyzeOnly, saveReportFolder != null, saveReportFolder!, false);
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
        }
        finally
        {
            Controller.EngineProgressMessage -= onMessage;
            Controller.EngineFinished -= onFinished;
        }
        return (progress, finished!);
    }

    private string SavedReport()
    {
        string path = Controller.SaveReport(Path.Combine(_root, "report.xml"));
        Assert.False(string.IsNullOrEmpty(path));
        return File.ReadAllText(path);
    }

    [Fact]
    public void Files_and_folders_are_erased_with_progress_and_a_report_of_each_object()
    {
        string file = MakeFile("secret.doc", 70000);
        string folderFile = MakeFile("folder/inner.txt", 3000);

        var (progress, finished) = Run(false, FilesAndFolders(new FileTarget(file, 70000), new FolderTarget(Path.Combine(_root, "folder"), false)));

        Assert.False(File.Exists(file));
        Assert.False(Directory.Exists(Path.Combine(_root, "folder")));
        Assert.Contains(progress, p => p.ProgressInPercent > 0);
        Assert.True(finished.TaskExecutionFinished && finished.Result);
        Assert.StartsWith(Strings.AllTasksCompleted, finished.CurrentStatus);
        string report = SavedReport();
        Assert.Contains(file, report);
        Assert.Contains(folderFile, report);
        Assert.Contains(Strings.SecurelyDeleted, report);
        // The report list shows the run's method and duration from the saved report.
        string reportsFolder = Configuration.SharedConfig.UserSettings.ReportsFolder;
        Configuration.SharedConfig.UserSettings.ReportsFolder = _root;
        var listed = Reporting.Xml.XmlReportLite.GetAllReports();
        Configuration.SharedConfig.UserSettings.ReportsFolder = reportsFolder;
        var summary = Reporting.ReportSummary.FromReport(Assert.Single(listed));
        Assert.Equal(Utilities.Constants.MethodTranslations[EraseMethod.Nsa3], summary.Method);
        Assert.NotNull(summary.Duration);
        // Deleting it from the list wipes the file with the chosen method.
        Assert.True(Tasks.DeleteReportsTask.DeleteReportList(listed[0], EraseMethod.Nsa3));
        Assert.False(File.Exists(listed[0].FileName));
    }

    [Fact]
    public void Analysis_leaves_the_files_and_reports_what_an_erase_would_take()
    {
        string file = MakeFile("keep.doc", 1234);

        string logs = Path.Combine(_root, "logs");
        var (_, finished) = Run(true, FilesAndFolders(new FileTarget(file, 1234)), saveReportFolder: logs);

        Assert.True(File.Exists(file));
        Assert.True(finished.TaskExecutionFinished);
        // A run given a folder saves its report into it.
        Assert.Equal(logs, Path.GetDirectoryName(finished.SavedReportPath));
        string report = File.ReadAllText(finished.SavedReportPath);
        Assert.Contains(file, report);
        Assert.Contains(Strings.CanSecurelyDeleted, report);
        Assert.DoesNotContain(Strings.SecurelyDeleted + "<", report);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void A_secure_move_over_a_file_in_the_target_asks_first(bool yes)
    {
        string source = MakeFile("move/same.txt", 10);
        File.WriteAllText(source, "new");
        string target = Path.Combine(_root, "target");
        File.WriteAllText(MakeFile("target/same.txt", 10), "old");
        var asked = new List<string>();
        // Another command's prompt handler may be in place from an earlier run.
        ServiceInterface._userPrompt = null;
        QuestionEvent onQuestion = (_, e) => { asked.Add(e.QuestionParameters.MessageText); MessageChannel.SendAnswer(yes ? Strings.Yes : Strings.No); };
        MessageChannel.QuestionEvent += onQuestion;
        try
        {
            Run(false, new SecureMoveTask { Name = Strings.SecureMoveFiles, TargetForFileMove = target, UserSelectedEraseTargets = new Collection<EraseTarget>([new FileTarget(source, 3)]) });
        }
        finally
        {
            MessageChannel.QuestionEvent -= onQuestion;
        }

        Assert.Contains(Path.Combine(target, "same.txt"), Assert.Single(asked));
        Assert.Equal(yes ? "new" : "old", File.ReadAllText(Path.Combine(target, "same.txt")));
        Assert.Equal(!yes, File.Exists(source));
    }

    [Fact]
    public void A_folder_that_cannot_be_copied_whole_is_not_wiped_by_a_secure_move()
    {
        string source = MakeFile("folder/keep.txt", 10);
        // A folder stands where the file's copy would go.
        Directory.CreateDirectory(Path.Combine(_root, "target", "folder", "keep.txt"));

        Run(false, new SecureMoveTask { Name = Strings.SecureMoveFiles, DoNotResolveTargetObjects = true, TargetForFileMove = Path.Combine(_root, "target"),
            UserSelectedEraseTargets = new Collection<EraseTarget>([new FolderTarget(Path.Combine(_root, "folder"), false)]) });

        Assert.True(File.Exists(source));
    }

    [Fact]
    public void A_task_whose_engine_call_fails_ends_with_errors_and_leaves_no_handlers_behind()
    {
        string first = MakeFile("first.doc", 100), second = MakeFile("second.doc", 100);
        var engine = System.Reflection.DispatchProxy.Create<IOperationExecutor, ErasureRecordTests.DiskOneFailsExecutor>();
        ((ErasureRecordTests.DiskOneFailsExecutor)(object)engine).Inner = new LocalOperationExecutor();
        ((ErasureRecordTests.DiskOneFailsExecutor)(object)engine).ListsThrow = true;
        ServiceInterface.Initialize(engine);

        var (progress, _) = Run(false, FilesAndFolders(new FileTarget(first, 100)));
        Assert.Contains(progress, p => p.TaskExecutionFinished && !p.Result);
        Assert.Contains(progress, p => p.CountsAsFailedItem);

        ServiceInterface.Initialize(new LocalOperationExecutor());
        (progress, _) = Run(false, FilesAndFolders(new FileTarget(second, 100)));
        Assert.Single(progress, p => p.DataGridLogMessage == string.Format(Strings.DeletedObject, second));
    }

    [Fact]
    public void Cancelling_stops_the_run_and_reports_it_as_cancelled()
    {
        string[] files = Enumerable.Range(0, 20).Select(i => MakeFile($"many/{i}.bin", 200000)).ToArray();
        File.WriteAllBytes(files[^1], Enumerable.Repeat((byte)0x5A, 200000).ToArray());

        var (_, finished) = Run(false, FilesAndFolders(files.Select(f => (EraseTarget)new FileTarget(f, 200000)).ToArray()),
            p => { if (p.CurrentObject?.Length > 0) Controller.CancelOperation(false); });

        Assert.Equal(Strings.CancelledByUser, finished.CurrentStatus);
        Assert.Contains(files, File.Exists);
        // The items after the stop are left untouched.
        Assert.All(File.ReadAllBytes(files[^1]), b => Assert.Equal(0x5A, b));
        Assert.Contains("Aborted", SavedReport());
    }

    private sealed class FakeRestartManager : IRestartManager, IRestartManagerSession
    {
        public List<string> Calls = [];
        public IRestartManagerSession StartSession() => this;
        public void RegisterFiles(IReadOnlyCollection<string> paths) { }
        public IReadOnlyCollection<string> GetLockingProcesses() => ["explorer"];
        public void Shutdown() => Calls.Add("Shutdown");
        public void Restart() => Calls.Add("Restart");
        public void Dispose() { }
    }

    private sealed class FakeShell : IExplorerShell
    {
        public bool IsElevated => false;
        public void Start() { }
        public bool WaitForTaskbar(TimeSpan timeout) => true;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void A_cache_file_locked_by_File_Explorer_asks_the_user_and_follows_the_answer(bool yes)
    {
        string cacheFile = MakeFile("Microsoft/Windows/Explorer/thumbcache_256.db", 10);
        var restartManager = new FakeRestartManager();
        var asked = new List<string>();
        QuestionEvent onQuestion = (_, e) =>
        {
            asked.Add(e.QuestionParameters.MessageText);
            MessageChannel.SendAnswer(yes ? Strings.Yes : Strings.No);
        };
        MessageChannel.QuestionEvent += onQuestion;
        bool erased = false;
        try
        {
            var result = new ExplorerRestartForImageCache(restartManager, new FakeShell(), FileFoldersWiping.AskToRestartExplorer, (_, _) => { })
                .Erase([cacheFile], true, () => erased = true);

            Assert.Equal(yes ? ExplorerRestartResult.Restarted : ExplorerRestartResult.Declined, result);
        }
        finally
        {
            MessageChannel.QuestionEvent -= onQuestion;
        }

        Assert.Equal([Strings.RestartFileExplorerQuestion], asked);
        Assert.True(erased);
        Assert.Equal(yes ? ["Shutdown", "Restart"] : [], restartManager.Calls);
    }
}
