using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting;

namespace MelsaRa.SafeErase.Function.Tests;

/// <summary>What the main program's start and drive page rest on in the engine.</summary>
public sealed class WinAppStartTests
{
    [Theory]
    [InlineData(new[] { "OOSafeErase.exe", "/SILENT", "/FILE", @"C:\a.txt|C:\b" }, false, ContextMenuFunction.Files)]
    [InlineData(new[] { "OOSafeErase.exe", "/EMPTYREC" }, false, ContextMenuFunction.RecycleBin)]
    [InlineData(new[] { "OOSafeErase.exe", "/FILE", @"C:\a.txt" }, false, ContextMenuFunction.None)]
    [InlineData(new[] { "OOSafeErase.exe", "/SILENT", "/FILE", @"C:\a.txt" }, true, ContextMenuFunction.None)]
    [InlineData(new[] { "OOSafeErase.exe" }, false, ContextMenuFunction.None)]
    public void Context_menu_start_is_read_from_the_command_line(string[] args, bool lockedMode, ContextMenuFunction expected)
        => Assert.Equal(expected, ContextMenuStart.Determine(args, lockedMode));

    [Fact]
    public void Context_menu_start_hands_over_its_files_but_no_drive_root()
    {
        string a = Path.Combine(Path.GetTempPath(), "a.txt"), b = Path.Combine(Path.GetTempPath(), "b");
        string root = Path.GetPathRoot(Path.GetTempPath())!;
        Assert.Equal([a, b], ContextMenuStart.FilePaths(["OOSafeErase.exe", "/SILENT", "/FILE", $"{a}|{b}|{root}"]));
    }

    [Fact]
    public void A_ticked_disk_takes_its_partitions_and_a_ticked_partition_of_an_unticked_disk_goes_alone()
    {
        var disk1 = new DiskTarget { DiskId = 1 };
        var part1 = new PartitionTarget { DiskId = 1 };
        var disk2 = new DiskTarget { DiskId = 2 };
        var part2 = new PartitionTarget { DiskId = 2 };

        var targets = DiskEraseSelection.GetTargets([
            new(disk1, true, true, false), new(part1, false, true, true),
            new(disk2, true, false, false), new(part2, false, true, false)]);

        Assert.Equal(new EraseTarget[] { disk1, part2 }, targets);
        Assert.Null(DiskEraseSelection.GetDiskState(false, [true, false]));
        Assert.True(DiskEraseSelection.GetDiskState(true, []));
        Assert.False(DiskEraseSelection.GetDiskState(false, [false]));
    }

    [Fact]
    public void Free_space_leftovers_are_removed_and_nothing_else()
    {
        string root = Directory.CreateTempSubdirectory("leftovers").FullName;
        File.WriteAllText(Path.Combine(root, ".qualerio_1_2.tmp"), "x");
        Directory.CreateDirectory(Path.Combine(root, ".qualerio_fsrecords_3"));
        File.WriteAllText(Path.Combine(root, ".qualerio_fsrecords_3", ".qualerio_mft_3_0.tmp"), "x");
        File.WriteAllText(Path.Combine(root, "keep.tmp"), "x");

        FreeSpaceLeftovers.RemoveFrom(root);

        Assert.Equal(["keep.tmp"], Directory.EnumerateFileSystemEntries(root).Select(Path.GetFileName));
    }

    [Fact]
    public void Logs_are_copied_into_a_run_folder_and_a_missing_source_is_listed_as_failed()
    {
        string source = Directory.CreateTempSubdirectory("logs").FullName;
        File.WriteAllText(Path.Combine(source, "app.log"), "x");
        Directory.CreateDirectory(Path.Combine(source, "run", "sub"));
        File.WriteAllText(Path.Combine(source, "run", "sub", "erase.log"), "y");
        string folder = LogFolder.Create(Directory.CreateTempSubdirectory("target").FullName, "PC", new DateTime(2026, 1, 2, 3, 4, 5));

        LogCopyResult result = LogFolder.Copy([Path.Combine(source, "app.log"), Path.Combine(source, "run"), Path.Combine(source, "gone.log")], folder);

        Assert.Equal("PC_2026-01-02_03-04-05", Path.GetFileName(folder));
        Assert.Equal((2, false), (result.Copied, result.Success));
        Assert.Equal([Path.Combine(source, "gone.log")], result.Failed);
        Assert.True(File.Exists(Path.Combine(folder, "run", "sub", "erase.log")));
        // Nothing to copy is no success: the program then says there was nothing to save.
        Assert.False(LogFolder.Copy([], folder).Success);
    }
}
