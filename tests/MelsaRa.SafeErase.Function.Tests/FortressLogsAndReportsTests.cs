using System.Security;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Utilities;
using static MelsaRa.SafeErase.Function.Platform.Eal;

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

    /// <summary>An engine that lists the given disks and answers every other call with a default.</summary>
    public class DiskListExecutor : System.Reflection.DispatchProxy
    {
        public DriveProperty[] Drives = [];
        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args) =>
            method!.Name == nameof(Agent.Executors.IOperationExecutor.GetAllDriveProperties) ? Drives
            : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }

    [Fact]
    public void Total_erase_always_takes_internal_disks_and_usb_disks_only_when_chosen()
    {
        var engine = System.Reflection.DispatchProxy.Create<Agent.Executors.IOperationExecutor, DiskListExecutor>();
        ((DiskListExecutor)(object)engine).Drives =
        [
            new() { FileName = @"\\.\PhysicalDrive0", DiskNumber = 0, StorageBusType = 11, BusType = BusType.Legacy, Regions = [new() { Type = RegionType.Allocated, FileSystem = "NTFS", DriveLetter = 'C' }] },
            new() { FileName = @"\\.\PhysicalDrive1", DiskNumber = 1, StorageBusType = 7, BusType = BusType.USB, Regions = [new() { Type = RegionType.Allocated, FileSystem = "NTFS", DriveLetter = 'E' }] },
        ];
        ServiceInterface.Initialize(engine);
        try
        {
            var targets = ManagedMethods.GetDrivesAndRegions(false, false);
            var disks = targets.OfType<Browser.Configuration.EraseTargets.DiskTarget>().ToDictionary(disk => disk.DiskId, disk => disk.Connection);
            Assert.Equal(DiskConnection.Internal, disks[0]);
            Assert.Equal(DiskConnection.Usb, disks[1]);
            // The USB disk's volume can take the logs; only the internal disk is erased by default and can't be left out.
            Assert.Equal(DiskConnection.Usb, targets.OfType<Browser.Configuration.EraseTargets.PartitionTarget>().Single(p => p.DiskId == 1).Connection);
            Assert.True(DiskClassification.InitialTotalEraseSelection(DiskConnection.Internal) && DiskClassification.TotalEraseSelection(DiskConnection.Internal, hotplug: false, requested: false));
            Assert.False(DiskClassification.InitialTotalEraseSelection(DiskConnection.Usb) || DiskClassification.TotalEraseSelection(DiskConnection.Usb, hotplug: false, requested: false));
            Assert.False(DiskClassification.TotalEraseSelection(DiskConnection.Internal, hotplug: true, requested: false));
        }
        finally
        {
            ServiceInterface.Initialize(new Agent.Executors.LocalOperationExecutor());
        }
    }
}
