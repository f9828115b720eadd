using System.Diagnostics;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Function.Tests;

public sealed class TasksAndCommandLineTests
{
    /// <summary>
    /// A home the tasks read their folders from: local app data (Explorer's caches) and app data
    /// (Flash), filled before the task tree is built once for the process.
    /// </summary>
    private static readonly string Home = Directory.CreateTempSubdirectory("tasks-home").FullName;
    private static readonly Lazy<bool> Tree = new(() =>
    {
        string explorer = Path.Combine(Home, "data", @"Microsoft\Windows\Explorer");
        string flash = Path.Combine(Home, "config", @"Adobe\Flash Player");
        foreach (var file in new[] { Path.Combine(explorer, "thumbcache_32.db"), Path.Combine(explorer, "iconcache_16.db"),
                                     Path.Combine(explorer, "other.db"), Path.Combine(flash, "sys", "settings.sol") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "x");
        }
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        // The crash-dump child reads its folders from the registry, which this machine lacks; the
        // children built before it stand.
        try { _ = DeleteWindowsAndAppFilesTask.Instance; } catch (Exception ex) when (ex is PlatformNotSupportedException or TypeInitializationException) { }
        return true;
    });

    /// <summary>Splits a command line by the Windows rules, as the started program gets it.</summary>
    private static string[] Split(string commandLine)
    {
        using var printf = Process.Start(new ProcessStartInfo("printf", "\"%s\\n\" " + commandLine) { RedirectStandardOutput = true })!;
        string output = printf.StandardOutput.ReadToEnd();
        printf.WaitForExit();
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void Shredder_command_line_parses_back_into_the_same_files_and_a_context_menu_start()
    {
        string folder = Directory.CreateTempSubdirectory("shred me").FullName;
        string[] paths = [Path.Combine(folder, "a.txt"), Path.Combine(folder, "with space.txt")];
        foreach (var path in paths) File.WriteAllText(path, "x");

        string[] args = ["OOSafeErase.exe", .. Split(CommandLineArgs.BuildFileShredderArguments(paths))];

        var parsed = CommandLineInitializer.ParseArguments(args);
        Assert.True(parsed.Success && parsed.IsSilentMode && parsed.FileShredder);
        Assert.Equal(paths, parsed.FilePaths);
        DeleteFilesFoldersTask.Instance.UserSelectedEraseTargets!.Clear();
        var task = Assert.IsType<DeleteFilesFoldersTask>(Assert.Single(CommandLineInitializer.CreateTasksFromArguments(parsed)));
        Assert.Equal(paths, task.UserSelectedEraseTargets!.Select(target => target.Path));

        CommandLineArgs.SetArgs(args);
        Assert.True(CommandLineArgs.Success && CommandLineArgs.StartedFromFileShredder && CommandLineArgs.StartInSilentMode);
        LaunchOrigin.Determine(args);
        Assert.Equal(Environment.ProcessId, LaunchOrigin.RestartingProcessId);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Confirmed_erase_and_origin_markers_are_recognised_and_dropped()
    {
        string[] args = ["OOSafeErase.exe", "/ORIGIN:42,Explorer", "/CONFIRMED:5,1,0", "/SILENT"];

        CommandLineArgs.SetArgs(args);
        Assert.True(CommandLineArgs.Success);
        var parsed = CommandLineInitializer.ParseArguments(args);
        Assert.True(parsed.Success);
        Assert.Empty(parsed.FilePaths);
        LaunchOrigin.Determine(args);
        Assert.Equal((42, "Explorer"), (LaunchOrigin.RestartingProcessId, LaunchOrigin.Requester));
        Assert.Equal(new ConfirmedErase(Core.EraseMethod.Random, true, false), ConfirmedErase.FromArguments(args));

        // Markers among the paths never reach the shredder's file list; a restart carries one origin.
        string[] forwarded = CommandLineArgs.FileShredderArguments(["/CONFIRMED:5,1,0", @"C:\a", "/ORIGIN:1"], null);
        Assert.Equal(@"C:\a", forwarded[^1]);
        Assert.Single(LaunchOrigin.ForRestart(forwarded), LaunchOrigin.IsOriginArgument);
    }

    [Fact]
    public void A_switch_after_the_context_menu_list_is_still_read()
    {
        CommandLineArgs.ResetArgs();
        CommandLineArgs.SetArgs(["OOSafeErase.exe", "/FILELIST:/tmp/VelmeLio-1.lst", "/SILENT", "/FILELISTSHA256:" + new string('0', 64)]);
        Assert.True(CommandLineArgs.Success && CommandLineArgs.StartedFromFileShredder && CommandLineArgs.StartInSilentMode);
    }

    [Fact]
    public void Tasks_resolve_their_folders_into_the_files_to_erase()
    {
        Assert.True(Tree.Value);
        string explorer = Path.Combine(Home, "data", @"Microsoft\Windows\Explorer");
        Assert.Equal([Path.Combine(explorer, "iconcache_16.db"), Path.Combine(explorer, "thumbcache_32.db")],
                     DeletePicturePreviewCacheTask.Instance.ResolveEraseTargets().Select(target => target.Path).Order());

        // Flash's folders are kept (preserved root), their contents resolved; the missing Macromedia folder is skipped.
        string flash = Path.Combine(Home, "config", @"Adobe\Flash Player");
        Assert.Equal([Path.Combine(flash, "sys", "settings.sol"), Path.Combine(flash, "sys")],
                     DeleteAdobeFlashTask.Instance.ResolveEraseTargets().Select(target => target.Path));

        // A task that keeps whole folders (secure move) does not resolve them.
        var move = new SecureMoveTask { DoNotResolveTargetObjects = true, PredefinedEraseTargets = [new FolderTarget(flash, true)] };
        Assert.Equal([flash], move.ResolveEraseTargets().Select(target => target.Path));
    }

    [Fact]
    public void Tasks_closed_to_BlueCon_are_disabled_there()
    {
        Assert.True(Tree.Value);
        try
        {
            SharedConfig.IsBlueCon = true;
            foreach (BaseTask task in new BaseTask[] { DeleteRecyclerTask.Instance, DeleteTempWindowsFilesTask.Instance, DeleteWindowsAndAppFilesTask.Instance })
            {
                task.UpdateEnabledState();
                Assert.False(task.Enabled, task.GetType().Name);
            }
            SharedConfig.IsBlueCon = false;
            DeleteRecyclerTask.Instance.UpdateEnabledState();
            Assert.True(DeleteRecyclerTask.Instance.Enabled);
        }
        finally
        {
            SharedConfig.IsBlueCon = false;
        }
    }

    [Fact]
    public void User_settings_are_saved_and_loaded_again()
    {
        Assert.True(Tree.Value); // local app data in the test's home
        Assert.True(SharedConfig.Load(false)); // the settings files of that home
        SharedConfig.UserSettings.CbLockVolume = "AlwaysUnlock";
        Assert.True(SharedConfig.UserSettings.Save());

        Assert.True(SharedConfig.Load(false));
        Assert.Equal("AlwaysUnlock", SharedConfig.UserSettings.CbLockVolume);
        Assert.StartsWith(Home, SharedConfig.UserSettings.GetConfigFilename());
    }
}
