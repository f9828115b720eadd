using System.Security;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Reporting.Records;

namespace MelsaRa.SafeErase.Function.Tests;

/// <summary>The network share the Fortress-mode logs go to, and the report list's record check.</summary>
public sealed class FortressLogsAndReportsTests
{
    private sealed class FakeConnector(int error) : NetworkShareConnector
    {
        public List<string> Connected { get; } = [];
        public override int Connect(string remoteName, string? user, string? password)
        {
            Connected.Add($"{remoteName}|{user}|{password}");
            return error;
        }
    }

    [Fact]
    public void Share_path_and_connection_failures_give_their_reasons()
    {
        var connector = new FakeConnector(1326);
        using var password = new SecureString();
        Assert.Equal(NetworkSharePathError.NotUnc, NetworkLogSession.Connect(@"C:\logs", "", password, connector).PathError);
        Assert.Equal(NetworkSharePathError.NotUnc, NetworkLogSession.Connect(@"\\server", "", password, connector).PathError);
        Assert.Empty(connector.Connected);

        password.AppendChar('p');
        var result = NetworkLogSession.Connect(@" \\server\logs\fm\ ", " DOM\\user ", password, connector);
        Assert.Null(result.Session);
        Assert.Equal(NetworkShareFailure.LogonFailed, result.Failure);
        Assert.Equal(@"\\server\logs|DOM\user|p", Assert.Single(connector.Connected));
    }

    [Fact]
    public void Report_takes_the_state_of_the_record_completed_with_its_tasks()
    {
        string report = Path.GetTempFileName();
        try
        {
            File.WriteAllText(report, "<XmlReport/>\n<!-- $TasksDisk 1-->\n");
            DateTime written = File.GetLastWriteTimeUtc(report);
            var chain = new ErasureRecordChainReport
            {
                Records =
                [
                    new ErasureRecordCheck { Tasks = ["Disk 1"], CompletedUtc = written.AddHours(-1), State = RecordCheckState.Valid },
                    new ErasureRecordCheck { Tasks = ["Disk 1"], CompletedUtc = written.AddSeconds(-2), State = RecordCheckState.Changed },
                ],
            };
            Assert.Equal(ReportSignatureState.Tampered, ReportVerification.Evaluate(report, chain).State);
            chain.Records[1].Tasks = ["Disk 2"];
            Assert.Equal(ReportSignatureState.NoSignature, ReportVerification.Evaluate(report, chain).State);
        }
        finally
        {
            File.Delete(report);
        }
    }
}
