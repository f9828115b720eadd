using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MelsaRa.SafeErase.Function.Agent.Executors;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Resources.Properties;
using TimestampAuthority;
using static MelsaRa.SafeErase.Function.Orchestration.Controller;

namespace MelsaRa.SafeErase.Function.Tests;

/// <summary>
/// Erasure records kept by the engine in this process, in a record store of a temp folder.
/// </summary>
[Collection("Erase run")]
public sealed class ErasureRecordTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("records").FullName;

    public ErasureRecordTests()
    {
        ErasureRecordStore.Default = new ErasureRecordStore(Path.Combine(_root, "records"));
        ServiceInterface.Initialize(new LocalOperationExecutor());
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static Guid Record(string task)
    {
        Guid id = ServiceInterface.BeginErasureRecord(new ErasureRecordStart { Computer = "PC", StartedUtc = DateTime.UtcNow })!.Value;
        ServiceInterface.SetErasureRecordTask(task);
        Assert.Null(ServiceInterface.CompleteErasureRecord(id, new ErasureRecordEnd { Status = "Success" }).Error);
        return id;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static EngineProgressEventArgs.EngineProgress Run(BaseTask task, bool analyzeOnly)
    {
        EngineProgressEventArgs.EngineProgress? finished = null;
        using var done = new ManualResetEventSlim();
        EngineFinished onFinished = (_, e) => { finished = e.Progress; done.Set(); };
        Controller.EngineFinished += onFinished;
        try
        {
            Controller.Start([task], EraseMethod.Zeros, analyzeOnly, false, null!, false);
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
        }
        finally
        {
            Controller.EngineFinished -= onFinished;
        }
        return finished!;
    }

    [Fact]
    public void A_free_space_run_leaves_a_signed_record_that_the_chain_lists_and_verifies()
    {
        // A file-only run records no disk or free-space target, so it writes no record.
        string file = Path.Combine(_root, "secret.doc");
        File.WriteAllBytes(file, new byte[5000]);
        Assert.Null(Run(new DeleteFilesFoldersTask { UserSelectedEraseTargets = new Collection<EraseTarget>([new FileTarget(file, 5000)]) }, false).SavedErasureRecordPath);
        Assert.False(File.Exists(file));
        Assert.Empty(ServiceInterface.GetErasureRecordChain().Records);

        var task = new FreeSpaceWipingTask
        {
            Name = Strings.FreeSpaceWipingTaskName,
            UserSelectedEraseTargets = new Collection<EraseTarget>([new PartitionTarget { DeviceName = _root, FileSystem = "FAT32" }])
        };
        // Here the wipe itself stops at the administrator check (Windows only); the run still records its region.
        FreeSpaceWipingTask.Parameter.EraseFreeSpace = true;
        var finished = Run(task, false);
        FreeSpaceWipingTask.Parameter.EraseFreeSpace = false;

        Assert.True(File.Exists(finished.SavedErasureRecordPath));
        var chain = ServiceInterface.GetErasureRecordChain();
        var record = Assert.Single(chain.Records);
        Assert.True(chain.IsValid);
        Assert.Equal(RecordCheckState.Valid, record.State);
        Assert.Equal([Strings.FreeSpaceWipingTaskName], record.Tasks);
        Assert.Equal(RecordTimestampState.NotRequested, record.Timestamp!.State);

        // The signing status names the key the record was signed with.
        var signing = ServiceInterface.GetErasureRecordSigning();
        Assert.Equal(RecordSigningKeyStorage.MachineKeyStore, signing.Signer!.Storage);
        Assert.Equal(signing.Signer.Fingerprint, record.SignerInfo!.Fingerprint);

        // An analysis erases nothing and records nothing.
        Run(task, true);
        Assert.Single(ServiceInterface.GetErasureRecordChain().Records);
    }

    [Fact]
    public void A_changed_record_no_longer_verifies_and_a_deleted_one_leaves_a_gap()
    {
        Record("first");
        Guid second = Record("second");
        Guid third = Record("third");
        Assert.True(ServiceInterface.GetErasureRecordChain().IsValid);

        string secondPath = ServiceInterface.GetErasureRecordChain().Records.Single(r => r.RecordId == second).Path!;
        File.WriteAllText(secondPath, File.ReadAllText(secondPath).Replace("second", "other"));
        Assert.Null(ServiceInterface.DeleteErasureRecord(third));
        Assert.NotNull(ServiceInterface.DeleteErasureRecord(third));

        var chain = ServiceInterface.GetErasureRecordChain();
        Assert.False(chain.IsValid);
        Assert.Equal([RecordCheckState.Valid, RecordCheckState.Changed], chain.Records.Select(r => r.State));
        Assert.Equal([3L], chain.Gaps);

        // The next record follows the last one kept in the chain; the gap stays.
        Record("fourth");
        chain = ServiceInterface.GetErasureRecordChain();
        Assert.Equal(4, chain.Records.Single(r => r.Tasks.Contains("fourth")).Sequence);
        Assert.Equal([3L], chain.Gaps);
    }

    [Fact]
    public void Pending_records_are_stamped_once_timestamping_reaches_an_authority()
    {
        Assert.NotNull(ServiceInterface.SetErasureRecordTimestamping(true, "not an address"));
        Assert.Null(ServiceInterface.SetErasureRecordTimestamping(true, $"http://127.0.0.1:{FreePort()}/"));

        Guid id = ServiceInterface.BeginErasureRecord(new ErasureRecordStart())!.Value;
        var result = ServiceInterface.CompleteErasureRecord(id, new ErasureRecordEnd());
        Assert.Contains("pending", result.Note);
        Assert.Equal(0, ServiceInterface.StampPendingErasureRecords());
        Assert.Equal(RecordTimestampState.Pending, ServiceInterface.GetErasureRecordChain().Records[0].Timestamp!.State);

        using var authority = TimestampServer.Start(FreePort());
        Assert.Null(ServiceInterface.SetErasureRecordTimestamping(true, authority.Url));
        Assert.Equal(1, ServiceInterface.StampPendingErasureRecords());
        Assert.Equal(0, ServiceInterface.StampPendingErasureRecords());

        var record = Assert.Single(ServiceInterface.GetErasureRecordChain().Records);
        Assert.Equal(RecordCheckState.Valid, record.State);
        Assert.Equal(RecordTimestampState.Verified, record.Timestamp!.State);
        Assert.True(record.Timestamp.AddedLater);

        // A record completed while the authority answers is stamped at once.
        Record("stamped");
        var stamped = ServiceInterface.GetErasureRecordChain().Records.Single(r => r.Tasks.Contains("stamped")).Timestamp!;
        Assert.Equal(RecordTimestampState.Verified, stamped.State);
        Assert.False(stamped.AddedLater);
    }

    [Fact]
    public void An_enterprise_certificate_set_by_thumbprint_signs_the_records()
    {
        Assert.NotNull(ServiceInterface.SetErasureRecordSigningCertificate("00112233445566778899AABBCCDDEEFF00112233"));

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var certificate = new CertificateRequest("CN=Records Test", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        using var persisted = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        store.Add(persisted);
        try
        {
            Assert.Null(ServiceInterface.SetErasureRecordSigningCertificate(certificate.Thumbprint));
            var signer = ServiceInterface.GetErasureRecordSigning().Signer!;
            Assert.Equal(RecordSigningKeyStorage.EnterpriseCertificate, signer.Storage);
            Assert.Equal(certificate.Thumbprint, signer.Fingerprint);

            Record("enterprise");
            var record = Assert.Single(ServiceInterface.GetErasureRecordChain().Records);
            Assert.Equal(RecordCheckState.Valid, record.State);
            Assert.Equal(certificate.Thumbprint, record.SignerInfo!.Fingerprint);
        }
        finally
        {
            store.Remove(persisted);
        }
        Assert.Null(ServiceInterface.SetErasureRecordSigningCertificate(""));
        Assert.Equal(RecordSigningKeyStorage.MachineKeyStore, ServiceInterface.GetErasureRecordSigning().Signer!.Storage);
    }

    /// <summary>The engine in this process, except that wiping free space or a disk fails on disk 1 (the disk
    /// erasure without a failed step); it keeps the completed record's end.</summary>
    public class DiskOneFailsExecutor : System.Reflection.DispatchProxy
    {
        public IOperationExecutor Inner = null!;
        public ErasureRecordEnd? End;
        public bool ListsThrow;
        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args)
        {
            if (ListsThrow && method!.Name == nameof(IOperationExecutor.RunList))
                throw new IOException("The agent refused the request");
            if (method!.Name is nameof(IOperationExecutor.EraseDisk) && (uint)args![0]! == 1)
                ((Platform.Eal.DiskCallback)args[3]!)(new Platform.Eal.DiskEraseCallbackData { DiskId = 1, PassCurrent = 1, SectorCurrent = 1000, SectorTotal = 2000 });
            if (method.Name is nameof(IOperationExecutor.EraseFreespace) or nameof(IOperationExecutor.EraseDisk))
                return (uint)args![0]! != 1;
            if (method.Name == nameof(IOperationExecutor.CompleteErasureRecord))
                End = (ErasureRecordEnd)args![1]!;
            return method.Invoke(Inner, args);
        }
    }

    [Fact]
    public void A_region_that_fails_fails_only_its_own_disk_in_the_record()
    {
        var engine = System.Reflection.DispatchProxy.Create<IOperationExecutor, DiskOneFailsExecutor>();
        var proxy = (DiskOneFailsExecutor)(object)engine;
        proxy.Inner = new LocalOperationExecutor();
        ServiceInterface.Initialize(engine);
        var task = new FreeSpaceWipingTask
        {
            Name = Strings.FreeSpaceWipingTaskName,
            UserSelectedEraseTargets = new Collection<EraseTarget>([
                new PartitionTarget { DeviceName = _root, FileSystem = "FAT32", DiskId = 0 },
                new PartitionTarget { DeviceName = _root, FileSystem = "FAT32", DiskId = 1 }])
        };
        // The shared tasks set their options from the settings when first made (here their policy,
        // read from the Windows registry, throws once; each task is made all the same).
        try { _ = FreeSpaceWipingTask.Instance; } catch (PlatformNotSupportedException) { }
        try { _ = DiskEraseTask.Instance; } catch (PlatformNotSupportedException) { }
        FreeSpaceWipingTask.Parameter.EraseFreeSpace = true;
        Run(task, false);
        FreeSpaceWipingTask.Parameter.EraseFreeSpace = false;

        Assert.Equal([RecordTargetResult.Success, RecordTargetResult.Failed], proxy.End!.Targets.Select(target => target.Result));
        Assert.Contains(Strings.FreeSpaceNotErased, proxy.End.Targets[1].Errors.Single().Message);

        // With no free-space option on, the regions are passed over and recorded as skipped.
        Run(task, false);
        Assert.All(proxy.End.Targets, target => Assert.Equal(RecordTargetResult.Skipped, target.Result));

        // A disk the engine could not erase, though it reported no failed step, is not taken as erased.
        Run(new DiskEraseTask { Name = Strings.WipePartitionTaskName, UserSelectedEraseTargets = new Collection<EraseTarget>([new DiskTarget { DiskId = 0 }, new DiskTarget { DiskId = 1 }]) }, false);
        Assert.Equal([RecordTargetResult.Success, RecordTargetResult.Failed], proxy.End.Targets.Select(target => target.Result));
        // The failed disk's record tells how far the erasure got: 1000 sectors of 512 bytes.
        Assert.Equal(512_000, proxy.End.Targets[1].BytesWritten);
        Assert.Contains(Strings.EraseRequestFailed, File.ReadAllText(Controller.SaveReport(Path.Combine(_root, "report.xml"))));
    }
}
