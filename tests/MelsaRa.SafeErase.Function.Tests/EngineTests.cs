using System.IO.Compression;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Platform;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Tests;

public sealed class EngineTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("engine-tests").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string MakeFile(string relative, int size, byte value = 0x5A)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Enumerable.Repeat(value, size).ToArray());
        return path;
    }

    [Fact]
    public void ContextMenuPackage_gives_the_family_name_of_the_package_manifest()
    {
        var package = Path.Combine(_root, ContextMenuPackage.FileName);
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("AppxManifest.xml").Open()))
            writer.Write("""
                <Package xmlns="http://schemas.microsoft.com/appx/manifest/foundation/windows10">
                  <Identity Name="SafeErase" Publisher="CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US" Version="1.0.0.0" />
                </Package>
                """);

        Assert.Equal("SafeErase_8wekyb3d8bbwe", ContextMenuPackage.GetFamilyName(package));
        Assert.Null(ContextMenuPackage.GetFamilyName(Path.Combine(_root, "none.msix")));
    }

    [Fact]
    public void Deletion_time_estimate_wipes_the_sample_file_and_gives_a_rate()
    {
        var path = MakeFile("temp.dat", 1024 * 1024);
        using var executor = new Agent.Executors.LocalOperationExecutor();

        Assert.True(executor.GetMillisecondsForGigabyteDeletion(path) >= 0);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void WipeList_erases_files_and_folders_and_fails_on_a_missing_path()
    {
        var file = MakeFile("list/a.txt", 100);
        MakeFile("list/folder/b.txt", 100);
        var steps = new List<ListEraseProcessingStep>();

        var ok = SafeEraseEngine.WipeList([file, Path.Combine(_root, "list/folder"), Path.Combine(_root, "gone.txt")],
            EraseMethod.Zeros, callback: d => { steps.Add(d.ProcessStep); return true; });

        Assert.False(ok);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_root, "list")));
        Assert.Equal(ListEraseProcessingStep.RunStart, steps[0]);
        Assert.Contains(ListEraseProcessingStep.Erase, steps);
        Assert.Equal(ListEraseProcessingStep.RunComplete, steps[^1]);
    }

    [Fact]
    public void WipeList_analyze_only_counts_the_list_and_leaves_it()
    {
        var file = MakeFile("a.txt", 300);
        MakeFile("folder/b.txt", 200);
        MakeFile("folder/c.txt", 100);
        var reports = new List<ListEraseCallbackData>();

        Assert.True(SafeEraseEngine.WipeList([file, Path.Combine(_root, "folder")], EraseMethod.Gutmann, analyzeOnly: true,
            callback: d => { reports.Add(d); return true; }));

        // Each found object is reported, then the summary.
        Assert.Equal(3, reports.Count(r => r.IsItemFound));
        var report = reports[^1];
        Assert.Equal(ListEraseProcessingStep.EnumComplete, report.ProcessStep);
        Assert.Equal((600, 3), (report.TotalBytesAnalyze, report.ItemTotal));
        Assert.True(File.Exists(file));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(_root, "folder")).Length);
    }

    [Fact]
    public void WipeList_reports_a_locked_file_through_the_callback_and_keeps_it()
    {
        var file = MakeFile("locked.txt", 100);
        var errors = new List<ListEraseCallbackData>();

        using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.False(SafeEraseEngine.WipeList([file], EraseMethod.Zeros,
                callback: d => { if (d.IsErrorOccurred) errors.Add(d); return true; }));
        }

        var error = Assert.Single(errors);
        Assert.Equal(file, error.ItemName);
        Assert.NotEqual(0u, error.Win32Error);
        Assert.Equal(100, new FileInfo(file).Length);
    }

    [Fact]
    public void MoveFilesSecurely_puts_the_bytes_at_the_target_and_wipes_the_sources()
    {
        var file = MakeFile("src/report.pdf", 4000, 0x11);
        MakeFile("src/photos/p.jpg", 3000, 0x22);
        var target = Path.Combine(_root, "target");

        Assert.True(SafeEraseEngine.MoveFilesSecurely([file, Path.Combine(_root, "src/photos")], target, EraseMethod.Nsa7));

        Assert.Equal(Enumerable.Repeat((byte)0x11, 4000), File.ReadAllBytes(Path.Combine(target, "report.pdf")));
        Assert.Equal(Enumerable.Repeat((byte)0x22, 3000), File.ReadAllBytes(Path.Combine(target, "photos/p.jpg")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_root, "src")));
    }

    [Fact]
    public void FreeSpaceWiper_fills_a_regions_free_space_above_the_reserve_and_removes_its_files()
    {
        const long reserve = 100 * 1024 * 1024;
        var region = new RegionProperty { DeviceName = _root, FileSystem = "FAT32", Size = 1024 * 1024, Freespace = reserve + 3 * 1024 * 1024 };
        var erased = new List<EraseProgressData>();

        Assert.True(new FreeSpaceWiper().WipeFreeSpace(region, EraseMethod.Nsa3, null, d =>
        {
            if (d.ProcessStep == EraseProgressData.ProcessingStep.FreeSpaceErasing) erased.Add(d);
            return true;
        }));

        Assert.Equal([1, 2, 3], erased.Select(d => d.PassCurrent).Distinct());
        Assert.Equal(3 * 1024 * 1024, erased.Max(d => d.TotalBytesErase));
        Assert.Empty(Directory.GetFileSystemEntries(_root));
    }

    [Fact]
    public void Cluster_tips_of_an_NTFS_region_are_overwritten_without_changing_the_files()
    {
        var file = MakeFile("docs/letter.txt", 5000, 0x33);
        var written = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(file, written);
        var region = new RegionProperty { DeviceName = _root, FileSystem = "NTFS" };
        var tips = new List<string>();

        Assert.True(new FreeSpaceWiper().WipeFreeSpace(region, EraseMethod.Zeros,
            new FreeSpaceWipeOptions { WipeFreeSpace = false, WipeClusterTips = true },
            d => { if (d.ProcessStep == EraseProgressData.ProcessingStep.FreeSpaceErasing) tips.Add(d.ItemName); return true; }));

        Assert.Equal([file], tips);
        Assert.Equal(Enumerable.Repeat((byte)0x33, 5000), File.ReadAllBytes(file));
        Assert.Equal(written, File.GetLastWriteTimeUtc(file));
    }
}
