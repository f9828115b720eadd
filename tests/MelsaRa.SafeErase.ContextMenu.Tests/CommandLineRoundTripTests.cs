using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.FunctionNative.Vanara;
using SafeEraseContextMenu;

namespace MelsaRa.SafeErase.ContextMenu.Tests;

public partial class ContextMenuTests
{
    /// <summary>
    /// What the context menu starts the main program with is read back by the main program's
    /// parser as the same files, and becomes the files-and-folders task.
    /// </summary>
    [Fact]
    public void SecureDeleteArgumentsParseBackIntoTheSameFiles()
    {
        string program = Path.Combine(AppContext.BaseDirectory, "OOSafeErase.EXE");
        string received = program + ".args";
        File.Delete(received);
        File.WriteAllText(program, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.args\"\n");
        File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string folder = Directory.CreateTempSubdirectory("menu files").FullName;
        string[] paths = [Path.Combine(folder, "a b.txt"), Path.Combine(folder, "sub")];
        File.WriteAllText(paths[0], "x");
        Directory.CreateDirectory(paths[1]);

        Assert.Equal(0u, new SecureDeleteCommand().Invoke(new Selection(new Item(paths[0], SFGAO.SFGAO_STREAM), new Item(paths[1], SFGAO.SFGAO_FOLDER)), null!));
        for (int i = 0; i < 100 && !File.Exists(received); i++)
        {
            Thread.Sleep(100);
        }

        var parsed = CommandLineInitializer.ParseArguments(["OOSafeErase.EXE", .. File.ReadAllLines(received)]);
        Assert.True(parsed.Success && parsed.IsSilentMode && parsed.FileShredder);
        Assert.Equal(paths, parsed.FilePaths);
        var task = Assert.Single(CommandLineInitializer.CreateTasksFromArguments(parsed));
        Assert.Equal(paths, task.UserSelectedEraseTargets!.Select(target => target.Path));
        Directory.Delete(folder, true);
    }
}
