using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Resources.Tests;

public sealed class LogTests : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "app.log");

    public LogTests()
    {
        // As the program's start sets the log up (011 App.Application_Startup).
        Internals.Log = new Log();
        Internals.Log?.Initialize(_file, "SafeErase", 20, false, false, true);
    }

    public void Dispose()
    {
        Internals.Log = null;
        Directory.Delete(Path.GetDirectoryName(_file)!, true);
    }

    [Fact]
    public void An_error_is_written_with_its_message_and_exception()
    {
        var exception = new IOException("disk gone");
        Internals.Log?.Error(exception, "Registry trace could not be deleted: {0}", @"Software\Test");

        string text = File.ReadAllText(_file);
        Assert.Contains(@"[ERROR] SafeErase: Registry trace could not be deleted: Software\Test", text);
        Assert.Contains("System.IO.IOException: disk gone", text);
    }

    [Fact]
    public void Lines_below_the_level_and_after_deinitialize_are_dropped()
    {
        Internals.Log?.Debug("debug line");
        Internals.Log?.Info("info line", new Dictionary<string, object> { ["Disk"] = 1 });
        Internals.Log?.DeInitialize();
        Internals.Log?.Warning("after close");

        string text = File.ReadAllText(_file);
        Assert.DoesNotContain("debug line", text);
        Assert.Contains("info line {Disk=1}", text);
        Assert.DoesNotContain("after close", text);
    }
}
