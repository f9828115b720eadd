using System.Diagnostics;
using MelsaRa.UnErase.Engine;

namespace MelsaRa.UnErase.Engine.Tests;

/// <summary>
/// Images are made on the fly with dosfstools/mtools and ntfs-3g, and opened as the partition's
/// device, the way a volume path is on Windows.
/// </summary>
public sealed class UnEraseEngineTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("unerase").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static void Run(string tool, string args)
    {
        var start = new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["MTOOLS_SKIP_CHECK"] = "1";
        using var process = Process.Start(start)!;
        string error = process.StandardError.ReadToEnd();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{tool} {args}: {error}");
    }

    private string Write(string name, int size)
    {
        var bytes = new byte[size];
        new Random(size).NextBytes(bytes);
        string path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private string FatImage(int fatSize = 12)
    {
        string image = Path.Combine(_dir, "fat.img");
        // FAT32 needs at least 65525 clusters: 34000 KiB of one-sector clusters.
        Run("mkfs.fat", $"-C -s 1 -F {fatSize} \"{image}\" {(fatSize == 32 ? 34000 : 2048)}");
        return image;
    }

    private string NtfsImage(uint bytesPerSector = 512)
    {
        string image = Path.Combine(_dir, "ntfs.img");
        using (var stream = File.Create(image))
            stream.SetLength(8 << 20);
        Run("mkntfs", $"-q -F -Q -s {bytesPerSector} -c 4096 \"{image}\"");
        return image;
    }

    private static PartitionData Partition(string image, string fileSystem, uint sectorsPerCluster, uint bytesPerSector = 512) => new()
    {
        DeviceName = image,
        FileSystemString = fileSystem,
        BytesPerSector = bytesPerSector,
        SectorsPerCluster = sectorsPerCluster,
    };

    [Theory]
    [InlineData(12)]
    [InlineData(32)]
    public void FatScanFindsDeletedFilesAndRestoresTheirBytes(int fatSize)
    {
        string image = FatImage(fatSize);
        string source = Write("secret.bin", 3000);
        Run("mcopy", $"-i \"{image}\" \"{source}\" ::/SECRET.TXT");
        Run("mcopy", $"-i \"{image}\" \"{Write("report.bin", 5000)}\" \"::/Quarterly report 2024.txt\"");
        Run("mdel", $"-i \"{image}\" ::/SECRET.TXT \"::/Quarterly report 2024.txt\"");

        using IPartition partition = UnEraseEngine.OpenPartition(Partition(image, "FAT", 0))!;
        Assert.True(partition.Scan(null, true));
        Assert.Equal(2ul, partition.DeletedFileCount);

        // FAT overwrites the first letter of a deleted short name; the scan puts "_" in its place.
        // A long name keeps that letter in its own slots, so it comes back whole.
        FileInfo file = Assert.Single(partition.GetFileList(), f => f.Name == "_ECRET.TXT");
        Assert.Single(partition.GetFileList(), f => f.Name == "Quarterly report 2024.txt" && f.IsDeleted);
        Assert.True(file.IsDeleted);
        Assert.Equal(3000ul, file.Size);
        Assert.Equal("\\_ECRET.TXT", file.GetFullPath(true));

        string target = Path.Combine(_dir, "restored");
        Assert.True(partition.RestoreFile(file, target));
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(target, file.Name)));
    }

    [Theory]
    [InlineData(512u)]
    [InlineData(4096u)]
    public void NtfsScanListsFiles(uint bytesPerSector)
    {
        // The update sequence fixups lie every 512 bytes of a record, whatever the sector size.
        string image = NtfsImage(bytesPerSector);
        string source = Write("data.bin", 20000);
        Run("ntfscp", $"-q \"{image}\" \"{source}\" report.dat");
        // A named stream is not the file's content; a small file lies inside its MFT record.
        Run("ntfscp", $"-q -N Zone.Identifier \"{image}\" \"{Write("zone.bin", 50)}\" report.dat");
        string small = Write("small.bin", 300);
        Run("ntfscp", $"-q \"{image}\" \"{small}\" small.dat");

        using IPartition partition = UnEraseEngine.OpenPartition(Partition(image, "NTFS", 4096 / bytesPerSector, bytesPerSector))!;
        Assert.True(partition.Scan());

        FileInfo file = Assert.Single(partition.GetFileList(), f => f.Name == "report.dat");
        Assert.False(file.IsDeleted);
        Assert.Equal(20000ul, file.Size);
        Assert.Equal("\\report.dat", file.GetFullPath(true));
        var bytes = new byte[file.Size];
        Assert.Equal(20000, partition.ReadFile(file, bytes));
        Assert.Equal(File.ReadAllBytes(source), bytes);

        FileInfo resident = Assert.Single(partition.GetFileList(), f => f.Name == "small.dat");
        bytes = new byte[resident.Size];
        Assert.Equal(300, partition.ReadFile(resident, bytes));
        Assert.Equal(File.ReadAllBytes(small), bytes);
    }

    [Fact]
    public void FatScanFindsDeletedFilesInsideLiveAndDeletedFolders()
    {
        string image = FatImage();
        string inLive = Write("gone.bin", 700), inDeleted = Write("inner.bin", 900);
        Run("mmd", $"-i \"{image}\" ::/SUB ::/DIR");
        Run("mcopy", $"-i \"{image}\" \"{inLive}\" ::/SUB/GONE.TXT");
        Run("mcopy", $"-i \"{image}\" \"{inDeleted}\" ::/DIR/INNER.TXT");
        Run("mdel", $"-i \"{image}\" ::/SUB/GONE.TXT");
        Run("mdeltree", $"-i \"{image}\" ::/DIR");

        // The analysis scans for deleted records only; live folders are still walked.
        using IPartition partition = UnEraseEngine.OpenPartition(Partition(image, "FAT", 0))!;
        Assert.True(partition.Scan(null, true));
        Assert.Single(partition.GetFileList(), f => f.Name == "_ONE.TXT" && f.IsDeleted);

        // A file found in a deleted folder gets its clusters and comes back whole.
        FileInfo inner = Assert.Single(partition.GetFileList(), f => f.Name == "_NNER.TXT");
        string target = Path.Combine(_dir, "restored");
        Assert.True(partition.RestoreFile(inner, target));
        Assert.Equal(File.ReadAllBytes(inDeleted), File.ReadAllBytes(Path.Combine(target, inner.Name)));
    }

    [Fact]
    public void ScanFallsBackToTheBackupBootSectorOnlyWhenItCanBeRead()
    {
        // FAT32 keeps a copy of its boot sector in sector 6; a damaged signature fails sector 0.
        string fat32 = FatImage(32);
        Damage(fat32, 510, 0);
        using (IPartition partition = UnEraseEngine.OpenPartition(Partition(fat32, "FAT", 0))!)
            Assert.True(partition.Scan());

        // A backup sector past the volume's end can't be read, so the damaged sector is not used.
        File.Delete(fat32);
        string fat12 = FatImage();
        Damage(fat12, 510, 0);
        Damage(fat12, 50, 0xFF, 0xFF);
        using (IPartition partition = UnEraseEngine.OpenPartition(Partition(fat12, "FAT", 0))!)
            Assert.False(partition.Scan());
    }

    private static void Damage(string image, long offset, params byte[] bytes)
    {
        using var stream = File.OpenWrite(image);
        stream.Position = offset;
        stream.Write(bytes);
    }

    [Fact]
    public void ScanRefusesBootSectorOfAnotherFileSystem()
    {
        using (IPartition fatAsNtfs = UnEraseEngine.OpenPartition(Partition(FatImage(), "NTFS", 1))!)
            Assert.False(fatAsNtfs.Scan());
        using (IPartition ntfsAsFat = UnEraseEngine.OpenPartition(Partition(NtfsImage(), "FAT", 8))!)
            Assert.False(ntfsAsFat.Scan());
    }
}
