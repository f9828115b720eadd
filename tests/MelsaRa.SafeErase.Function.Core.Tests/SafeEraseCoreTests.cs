using MelsaRa.SafeErase.Function.Core;

namespace MelsaRa.SafeErase.Function.Core.Tests;

public sealed class SafeEraseCoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("core-tests").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string MakeFile(string relative, int size)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Enumerable.Repeat((byte)0x5A, size).ToArray());
        return path;
    }

    [Fact]
    public void WipeFile_overwrites_with_each_pass_and_removes_the_file()
    {
        var path = MakeFile("secret.txt", 150000);
        var passes = new HashSet<int>();

        var ok = SafeEraseCore.WipeFile(path, EraseMethod.Nsa7, d =>
        {
            if (d.ProcessStep == EraseProgressData.ProcessingStep.Erase) passes.Add(d.PassCurrent);
            return true;
        });

        Assert.True(ok);
        Assert.False(File.Exists(path));
        Assert.Empty(Directory.GetFiles(_root));
        Assert.Equal(Enumerable.Range(1, 7), passes.Order());
    }

    [Fact]
    public void WipeDirectory_removes_the_whole_tree()
    {
        var dir = Path.Combine(_root, "tree");
        MakeFile("tree/a.bin", 10);
        MakeFile("tree/sub/b.bin", 70000);

        Assert.True(SafeEraseCore.WipeDirectory(dir, EraseMethod.Zeros, _ => true));

        Assert.Empty(Directory.GetFileSystemEntries(_root));
    }

    [Fact]
    public void Missing_paths_throw()
    {
        Assert.Throws<FileNotFoundException>(() => SafeEraseCore.WipeFile(Path.Combine(_root, "none"), EraseMethod.Zeros));
        Assert.Throws<DirectoryNotFoundException>(() => SafeEraseCore.WipeDirectory(Path.Combine(_root, "none"), EraseMethod.Zeros, _ => true));
        Assert.Throws<ArgumentException>(() => SafeEraseCore.WipeFile(" ", EraseMethod.Zeros));
    }

    [Fact]
    public void A_read_only_file_is_still_wiped()
    {
        var path = MakeFile("ro.txt", 100);
        File.SetAttributes(path, FileAttributes.ReadOnly);

        Assert.True(SafeEraseCore.WipeFile(path, EraseMethod.Zeros));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Cancelling_from_the_callback_leaves_the_file()
    {
        var path = MakeFile("keep.txt", 100);

        Assert.False(SafeEraseCore.WipeFile(path, EraseMethod.Zeros, d => d.ProcessStep != EraseProgressData.ProcessingStep.Erase));
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void A_locked_file_is_reported_to_the_error_hook_and_the_callback()
    {
        var path = MakeFile("locked.txt", 100);
        string? hooked = null;
        EraseProgressData? error = null;
        SafeEraseCore.ErrorHandler = (_, message) => hooked = message;
        try
        {
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.False(SafeEraseCore.WipeFile(path, EraseMethod.Zeros, d =>
                {
                    if (d.IsError) error = d;
                    return true;
                }));
            }
        }
        finally
        {
            SafeEraseCore.ErrorHandler = null;
        }

        Assert.Contains(path, hooked);
        Assert.NotNull(error);
        Assert.True(File.Exists(path));
    }

    [Theory]
    [InlineData(EraseMethod.Gutmann, 35)]
    [InlineData(EraseMethod.Bsi, 6)]
    public void Each_method_gives_its_pass_count(EraseMethod method, int passes)
    {
        Assert.Equal(passes, EraseMethodFactory.CreateFillMethods(method).Count);
    }
}
