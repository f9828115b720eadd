using System.Runtime.InteropServices.ComTypes;
using MelsaRa.SafeErase.FunctionNative.Vanara;
using MelsaRa.SafeErase.Resources.Properties;
using SafeEraseContextMenu;

namespace MelsaRa.SafeErase.ContextMenu.Tests;

/// <summary>
/// Explorer's side of the calls: a selection as the shell hands it over, without Windows.
/// </summary>
public partial class ContextMenuTests
{
    private sealed class Item(string path, SFGAO attributes) : IShellItem
    {
        public uint BindToHandler(IBindCtx pbc, in Guid bhid, in Guid riid, out IntPtr ppv) => throw new NotImplementedException();
        public uint GetParent(out IShellItem ppsi) => throw new NotImplementedException();
        public string GetDisplayName(SIGDN sigdnName) => sigdnName == SIGDN.SIGDN_FILESYSPATH ? path : throw new ArgumentException();
        public SFGAO GetAttributes(SFGAO sfgaoMask) => attributes & sfgaoMask;
    }

    private sealed class Selection(params IShellItem[] items) : IShellItemArray
    {
        public uint BindToHandler(IBindCtx pbc, in Guid bhid, in Guid riid, out IntPtr ppvOut) => throw new NotImplementedException();
        public uint GetPropertyStore(int flags, in Guid riid, out IntPtr ppv) => throw new NotImplementedException();
        public uint GetPropertyDescriptionList(IntPtr keyType, in Guid riid, out IntPtr ppv) => throw new NotImplementedException();
        public uint GetAttributes(int AttribFlags, SFGAO sfgaoMask, out SFGAO psfgaoAttribs) => throw new NotImplementedException();
        public uint GetCount() => (uint)items.Length;
        public IShellItem GetItemAt(uint dwIndex) => items[dwIndex];
    }

    [Fact]
    public void FilesShowTheRootCommandWithSecureDelete()
    {
        var files = new Selection(new Item(@"C:\a.txt", SFGAO.SFGAO_STREAM), new Item(@"C:\b.txt", SFGAO.SFGAO_STREAM));
        var root = new SafeEraseExplorerCommand();

        root.GetState(files, false, out var state);
        root.GetFlags(out var flags);
        root.EnumSubCommands(out var subCommands);
        var fetched = new IExplorerCommand[1];

        Assert.Equal(EXPCMDSTATE.ECS_ENABLED, state);
        Assert.Equal(EXPCMDFLAGS.ECF_HASSUBCOMMANDS, flags);
        Assert.Equal(0u, subCommands.Next(1, fetched, out var count));
        Assert.Equal(1u, count);
        var secureDelete = Assert.IsType<SecureDeleteCommand>(fetched[0]);
        secureDelete.GetTitle(files, out var title);
        Assert.Equal(Strings.SafeEraseContextMenuTitle, title);
        secureDelete.GetState(files, false, out var subState);
        Assert.Equal(EXPCMDSTATE.ECS_ENABLED, subState);
        Assert.Equal(1u, subCommands.Next(1, fetched, out count));
        Assert.Equal(0u, count);
    }

    [Fact]
    public void UnknownSelectionHidesTheMenu()
    {
        // An item that is neither drive, folder nor file, an empty selection and none at all
        // (the desktop background).
        var root = new SafeEraseExplorerCommand();
        foreach (var selection in new[] { new Selection(new Item("::{645FF040}", 0)), new Selection(), null })
        {
            root.GetState(selection!, true, out var state);
            Assert.Equal(EXPCMDSTATE.ECS_HIDDEN, state);
        }
    }

    /// <summary>
    /// Invoke starts the main program beside the assembly. Here that is a script which writes the
    /// arguments it got; .NET splits the argument string by the same rules as Windows.
    /// </summary>
    [Fact]
    public void SecureDeleteStartsTheMainProgramWithTheQuotedFiles()
    {
        string program = Path.Combine(AppContext.BaseDirectory, "OOSafeErase.EXE");
        string received = program + ".args";
        File.Delete(received);
        File.WriteAllText(program, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.args\"\n");
        File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // A drive root ends in '\', which must not escape its closing quote and break the next path.
        var selection = new Selection(new Item(@"D:\", SFGAO.SFGAO_STORAGE), new Item(@"C:\My Files\a b.txt", SFGAO.SFGAO_STREAM));
        Assert.Equal(0u, new SecureDeleteCommand().Invoke(selection, null!));

        for (int i = 0; i < 100 && !File.Exists(received); i++)
        {
            Thread.Sleep(100);
        }
        Assert.Equal(["/SILENT", "/FILE", @"D:\|C:\My Files\a b.txt"], File.ReadAllLines(received));
    }
}
