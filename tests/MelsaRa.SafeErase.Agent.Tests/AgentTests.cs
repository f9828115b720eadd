using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using MelsaRa.SafeErase.Agent.Communication;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Agent;
using MelsaRa.SafeErase.Function.Agent.Communication;
using MelsaRa.SafeErase.Function.Agent.Executors;
using MelsaRa.SafeErase.Function.Agent.Models;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.UnErase.Engine;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Agent.Tests;

/// <summary>
/// The agent serves a pipe of its own in this process; the engine reaches it in agent mode, as the
/// program does through ExecutionStrategyFactory.
/// </summary>
public sealed class AgentTests : IAsyncLifetime
{
    private readonly string _pipe = "safeerase-agent-test-" + Guid.NewGuid().ToString("N");
    private readonly string _dir = Directory.CreateTempSubdirectory("agent").FullName;
    private AgentPipeServer _agent = null!;

    public async Task InitializeAsync()
    {
        _agent = new AgentPipeServer(_pipe, NullLogger<AgentPipeServer>.Instance, NullLoggerFactory.Instance);
        await _agent.StartAsync(CancellationToken.None);
        SafeEraseAgentClient.DefaultPipeName = _pipe;
    }

    public async Task DisposeAsync()
    {
        ServiceInterface.Shutdown();
        await _agent.StopAsync(CancellationToken.None);
        Directory.Delete(_dir, true);
    }

    private string Write(string name, int size)
    {
        string path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    private static IOperationExecutor AgentMode()
    {
        var executor = ExecutionStrategyFactory.Create(OperationMode.AgentRequired, 5000);
        Assert.IsType<AgentOperationExecutor>(executor);
        ServiceInterface.Initialize(executor);
        return executor;
    }

    [Fact]
    public void The_engine_wipes_a_list_through_the_agent_with_progress()
    {
        AgentMode();
        string[] files = [Write("a.doc", 100000), Write("folder/b.txt", 5000)];
        var progress = new List<ListEraseCallbackData>();
        ServiceInterface._listCallback = data => { lock (progress) progress.Add(data); return true; };

        Assert.True(ServiceInterface.RunList([files[0], Path.GetDirectoryName(files[1])!], EraseMethod.Nsa3, false));

        Assert.DoesNotContain(files, File.Exists);
        Assert.Contains(progress, p => p.PassCurrent == 3);
        Assert.Contains(progress, p => p.IsItemDone && p.ItemName == files[0]);
    }

    [Fact]
    public void A_stop_during_a_list_stops_the_agent_as_well()
    {
        AgentMode();
        // Large enough that the run can't end before the agent hears of the stop.
        string[] files = [Write("stop/a.doc", 48_000_000), Write("stop/b.doc", 48_000_000), Write("stop/c.doc", 48_000_000)];
        // The engine stops a job by answering its progress with false.
        ServiceInterface._listCallback = _ => false;

        Assert.False(ServiceInterface.RunList(files, EraseMethod.Nsa7, false));

        Assert.True(File.Exists(files[2]));
    }

    [Fact]
    public void Links_in_a_folder_are_only_removed_unless_the_setting_follows_them()
    {
        AgentMode();
        string kept = Write("outside/kept.doc", 4000), followed = Write("outside/followed.doc", 4000);
        File.WriteAllText(kept, "keep me");
        Write("plain/a.txt", 100);
        Write("linked/a.txt", 100);
        File.CreateSymbolicLink(Path.Combine(_dir, "plain", "link.doc"), kept);
        File.CreateSymbolicLink(Path.Combine(_dir, "linked", "link.doc"), followed);
        var done = new List<ListEraseCallbackData>();
        ServiceInterface._listCallback = data => { if (data.IsItemDone) lock (done) done.Add(data); return true; };

        Assert.True(ServiceInterface.RunList([Path.Combine(_dir, "plain")], EraseMethod.Zeros, false));
        Assert.True(ServiceInterface.RunList([Path.Combine(_dir, "linked")], EraseMethod.Zeros, false, followLinks: true));

        Assert.Equal("keep me", File.ReadAllText(kept));
        Assert.False(File.Exists(followed));
        Assert.False(Directory.Exists(Path.Combine(_dir, "plain")) || Directory.Exists(Path.Combine(_dir, "linked")));
        Assert.Contains(done, d => d.Outcome == EraseOutcome.LinkRemoved && d.LinkTarget == kept);
        Assert.Contains(done, d => d.Outcome == EraseOutcome.LinkFollowed && d.LinkTarget == followed);
    }

    [Fact]
    public void The_engine_moves_a_file_securely_through_the_agent()
    {
        AgentMode();
        string source = Write("move/me.txt", 3000);
        File.WriteAllText(source, "moved content");
        string target = Path.Combine(_dir, "target");
        var done = new List<string>();
        ServiceInterface._listMoveCallback = data => { if (data.IsItemDone) lock (done) done.Add(data.ItemDoneName); return true; };

        Assert.True(ServiceInterface.MoveFiles([source], target, (int)EraseMethod.Zeros));

        Assert.False(File.Exists(source));
        Assert.Equal("moved content", File.ReadAllText(Path.Combine(target, "me.txt")));
        // The agent's progress names each finished item, as the report lists it.
        Assert.Contains(source, done);
    }

    [Fact]
    public void The_agent_keeps_the_erasure_records_the_engine_sends()
    {
        ErasureRecordStore.Default = new ErasureRecordStore(Path.Combine(_dir, "records"));
        AgentMode();

        Guid id = ServiceInterface.BeginErasureRecord(new ErasureRecordStart { Computer = "PC", Classification = RecordClassification.High })!.Value;
        ServiceInterface.SetErasureRecordTask("Disks");
        var result = ServiceInterface.CompleteErasureRecord(id, new ErasureRecordEnd
        {
            Targets = [new RecordTarget { Kind = RecordTargetKind.FreeSpace, Result = RecordTargetResult.Stopped }]
        });

        Assert.True(File.Exists(result.Path));
        var record = Assert.Single(ServiceInterface.GetErasureRecordChain().Records);
        Assert.Equal((id, RecordCheckState.Valid, "Disks"), (record.RecordId, record.State, record.Tasks.Single()));
        Assert.Equal(record.SignerInfo!.Fingerprint, ServiceInterface.GetErasureRecordSigning().Signer!.Fingerprint);
        Assert.Contains("FreeSpace", File.ReadAllText(result.Path));
        Assert.NotNull(ServiceInterface.SetErasureRecordTimestamping(true, "not an address"));
    }

    [Fact]
    public void The_agent_answers_ping_and_its_version()
    {
        AgentMode();
        Assert.True(ServiceInterface.Ping());
        using var client = new NamedPipeAgentClient();
        client.ConnectAsync(5000).GetAwaiter().GetResult();
        var version = client.GetAgentVersion();
        Assert.NotNull(version);
        Assert.Equal(AgentProtocol.Version, version.ProtocolVersion);
    }

    [Fact]
    public async Task An_agent_of_another_protocol_version_is_refused()
    {
        SafeEraseAgentClient.DefaultPipeName = _pipe + "-old";
        using var server = new NamedPipeServerStream(SafeEraseAgentClient.DefaultPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var answer = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            using var reader = new StreamReader(server, leaveOpen: true);
            var request = JObject.Parse((await reader.ReadLineAsync())!);
            var reply = new JObject { ["RequestId"] = request["RequestId"], ["MessageType"] = "Response", ["Success"] = true,
                                      ["Payload"] = new JObject { ["ProtocolVersion"] = AgentProtocol.Version + 1, ["AgentVersion"] = "0.9" } };
            await server.WriteAsync(Encoding.UTF8.GetBytes(reply.ToString(Newtonsoft.Json.Formatting.None) + "\n"));
            await server.FlushAsync();
        });

        var error = Assert.Throws<AgentVersionMismatchException>(() => ExecutionStrategyFactory.Create(OperationMode.AgentRequired, 5000));
        Assert.Equal(AgentProtocol.Version + 1, error.AgentVersion!.ProtocolVersion);
        await answer;
    }

    private static void Run(string tool, string args)
    {
        var start = new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["MTOOLS_SKIP_CHECK"] = "1";
        using var process = Process.Start(start)!;
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{tool} {args}: {error}");
    }

    [Fact]
    public void The_agent_scans_a_FAT_image_for_deleted_files()
    {
        var executor = AgentMode();
        string image = Path.Combine(_dir, "fat.img");
        Run("mkfs.fat", $"-C -s 1 -F 12 \"{image}\" 2048");
        Run("mcopy", $"-i \"{image}\" \"{Write("secret.bin", 3000)}\" ::/SECRET.TXT");
        Run("mdel", $"-i \"{image}\" ::/SECRET.TXT");

        var (success, files, folders, list) = executor.ScanPartitionForDeletedFiles(
            new PartitionData { DeviceName = image, FileSystemString = "FAT", BytesPerSector = 512 }, true);

        Assert.True(success);
        Assert.Equal((1ul, 0ul), (files, folders));
        var file = Assert.Single(list!);
        Assert.EndsWith("ECRET.TXT", file.FullPath);
        Assert.Equal(3000ul, file.Size);
    }

    [Fact]
    public async Task A_bad_request_gets_an_error_and_the_agent_goes_on_serving()
    {
        using var pipe = new NamedPipeClientStream(".", _pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        using var reader = new StreamReader(pipe, leaveOpen: true);
        async Task<JObject> Ask(string line)
        {
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
            await pipe.FlushAsync();
            return JObject.Parse((await reader.ReadLineAsync())!);
        }

        var noId = await Ask("""{"MessageType":"Ping"}""");
        Assert.False((bool)noId["Success"]!);
        Assert.Equal("RequestId is required", (string?)noId["ErrorMessage"]);

        var unknown = await Ask("""{"RequestId":"r1","MessageType":"FormatEverything"}""");
        // Unknown (as root) or, for a non-administrator, refused like every unlisted type.
        Assert.Equal(("r1", false), ((string?)unknown["RequestId"], (bool)unknown["Success"]!));

        var ping = await Ask("""{"RequestId":"r2","MessageType":"Ping"}""");
        Assert.True((bool)ping["Success"]!);
    }
}
