using System.IO.Pipes;
using System.Text;
using MelsaRa.SafeErase.Function.Agent.Communication;
using MelsaRa.SafeErase.Function.Agent.Executors;
using MelsaRa.SafeErase.Function.ResetForSale;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.Lib.Base;
using Newtonsoft.Json.Linq;
using static MelsaRa.SafeErase.Function.ResetForSale.ResetPreconditionId;

namespace MelsaRa.SafeErase.Function.Tests;

/// <summary>
/// Reset for sale through ServiceInterface as the dialog calls it. Here (no Windows) only the
/// target can be reached; every Windows fact reads as not met.
/// </summary>
public sealed class ResetForSaleTests : IDisposable
{
    private readonly string _target = Directory.CreateTempSubdirectory("reset-target").FullName;

    public ResetForSaleTests() => ServiceInterface.Initialize(new LocalOperationExecutor());

    public void Dispose() => Directory.Delete(_target, recursive: true);

    /// <summary>The remedy RequirementRow shows for an unmet precondition.</summary>
    private static string? FixText(ResetPreconditionId id) => Strings.ResourceManager.GetString($"ResetForSale_Pre_{id}_Fix");

    [Fact]
    public void The_check_returns_each_precondition_with_its_state_and_fix_text()
    {
        var check = ServiceInterface.CheckResetForSale(new ResetForSaleRequest { VolumePath = _target });

        Assert.Equal([FeatureEnabled, PolicyAllows, InstalledWindows, ModuleInstalled, RecoveryEnvironmentEnabled, RemoteWipeAvailable, OnAcPower, EnoughFreeSpace, TargetReachable],
                     check.Preconditions.Select(p => p.Id));
        Assert.True(check.Preconditions.Single(p => p.Id == TargetReachable).Met);
        Assert.Equal(check.Preconditions.Where(p => p.Id != TargetReachable).Select(p => p.Id), check.Unmet);
        Assert.All(check.Unmet, id => Assert.False(string.IsNullOrEmpty(FixText(id))));
        Assert.Null(check.IsSsd);
        Assert.Equal(0, check.WindowsVolumeSizeBytes);

        // A share that isn't there, with no password: both are listed as unmet.
        var share = ServiceInterface.CheckResetForSale(new ResetForSaleRequest { SharePath = Path.Combine(_target, "missing"), ShareUser = "user" });
        Assert.Contains(TargetReachable, share.Unmet);
        Assert.Contains(SharePasswordProvided, share.Unmet);
    }

    [Fact]
    public void Without_the_preconditions_no_reset_is_prepared_started_or_taken_back()
    {
        var prepared = ServiceInterface.PrepareResetForSale(new ResetForSaleRequest { VolumePath = _target });

        Assert.Null(prepared.JobId);
        Assert.Contains(FeatureEnabled, prepared.Unmet);
        Assert.DoesNotContain(TargetReachable, prepared.Unmet);
        Assert.Contains("no-such-job", ServiceInterface.StartResetForSale("no-such-job"));
        Assert.False(ServiceInterface.CancelResetForSale());
    }

    [Fact]
    public async Task Through_the_agent_prepare_returns_its_job_id_and_start_carries_it()
    {
        string pipeName = "reset-for-sale-test-" + Guid.NewGuid().ToString("N");
        var requests = new List<JObject>();
        using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The agent's side: the prepared job "job-1"; a start of any other id is refused.
        var agent = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            using var reader = new StreamReader(server, leaveOpen: true);
            while (await reader.ReadLineAsync() is { } line)
            {
                var request = JObject.Parse(line);
                requests.Add(request);
                var reply = new JObject { ["RequestId"] = request["RequestId"], ["MessageType"] = "Response", ["Success"] = true };
                switch ((string?)request["MessageType"])
                {
                    case "PrepareResetForSale":
                        reply["Payload"] = new JObject { ["check"] = JObject.FromObject(new ResetForSaleCheck { JobId = "job-1" }) };
                        break;
                    case "StartResetForSale" when (string?)request["Payload"]!["jobId"] != "job-1":
                        reply["Success"] = false;
                        reply["ErrorMessage"] = "No reset was prepared under " + request["Payload"]!["jobId"];
                        break;
                }
                await server.WriteAsync(Encoding.UTF8.GetBytes(reply.ToString(Newtonsoft.Json.Formatting.None) + "\n"));
                await server.FlushAsync();
            }
        });

        string previous = SafeEraseAgentClient.DefaultPipeName;
        SafeEraseAgentClient.DefaultPipeName = pipeName;
        try
        {
            using var client = new NamedPipeAgentClient();
            await client.ConnectAsync(5000);
            ServiceInterface.Initialize(new AgentOperationExecutor(client));

            Assert.Equal("job-1", ServiceInterface.PrepareResetForSale(new ResetForSaleRequest { VolumePath = _target }).JobId);
            Assert.Equal(_target, (string?)requests[0]["Payload"]!["request"]!["VolumePath"]);
            Assert.Null(ServiceInterface.StartResetForSale("job-1"));
            Assert.Equal("No reset was prepared under job-2", ServiceInterface.StartResetForSale("job-2"));
            Assert.True(ServiceInterface.CancelResetForSale());
        }
        finally
        {
            SafeEraseAgentClient.DefaultPipeName = previous;
            ServiceInterface.Shutdown();
        }
        await agent;
    }
}
