using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.ResetForSale;
using MelsaRa.UnErase.Engine;
using static MelsaRa.SafeErase.Function.Platform.Eal;

#nullable disable annotations
namespace MelsaRa.SafeErase.Function.Agent.Executors;

/// <summary>
/// Runs the engine's operations: in this process (<see cref="LocalOperationExecutor"/>) or through
/// the Agent service (<see cref="AgentOperationExecutor"/>). ServiceInterface forwards to it.
/// </summary>
public interface IOperationExecutor : IDisposable
{
    bool Ping();
    bool IsEalReady();
    bool IsAvailable { get; }
    void RefreshDrives();
    uint GetDriveCount();
    uint GetDriveRegionsCount(uint diskId);
    DriveProperty GetDriveProperty(uint driveNumber);
    DriveProperty[] GetAllDriveProperties();
    RegionProperty GetRegionProperty(uint diskId, uint regionNumber);
    int EnumerateTrashFiles(string userSid, bool getRecycleBinFolderPerDrive, out string[] files);
    bool ProcessTrash(string userSid, EraseMethod sem, bool analyzeOnly, ListCallback callback);
    bool EraseFreespace(uint diskId, uint regionNumber, bool analyzeOnly, bool doClusterTips, bool doFsRecords, bool doFreeSpace,
        EraseMethod sem, FreeSpaceCallback callback = null, EraseTargetIdentity identity = null, bool advancedWiping = false, bool deleteShadowCopies = false);
    ShadowCopySummary GetShadowCopies(uint diskId, uint regionNumber, EraseTargetIdentity identity);
    bool RunList(string[] paths, EraseMethod sem, bool analyzeOnly, ListCallback callback, bool followLinks = false);
    bool MoveFiles(string[] szList, string szTarget, EraseMethod sem, MoveCallback callback = null);
    bool EraseRegion(uint dwDriveId, uint dwRegionNumber, EraseMethod sem, bool analyzeOnly, DiskCallback callback,
        CancellationToken cancellationToken = default, EraseTargetIdentity identity = null);
    bool EraseDisk(uint dwDriveId, EraseMethod sem, bool analyzeOnly, DiskCallback callback,
        CancellationToken cancellationToken = default, EraseTargetIdentity identity = null, bool formatAfterErase = false);
    long GetMillisecondsForGigabyteDeletion(string tempfile);
    bool WriteToLog(string logEntry);
    string SetAgentLogFolder(string folder);
    int DelFromWebcacheV01(string path, string toDelete);
    List<string> WhoIsLocking(string path);
    int GetMaxActionsPossible();
    bool IsAdministratorNoCache(string username);
    List<PartitionData> QueryUnErasePartitions();
    (bool success, ulong deletedFileCount, ulong deletedFolderCount, List<UnEraseFileInfo>? files) ScanPartitionForDeletedFiles(
        PartitionData partitionData, bool deletedRecordsOnly, UnEraseScanCallback? callback = null);

    // Erasure records.
    Guid? BeginErasureRecord(ErasureRecordStart start);
    void SetErasureRecordTask(string task);
    ErasureRecordResult CompleteErasureRecord(Guid recordId, ErasureRecordEnd end);
    RecordSigningStatus GetErasureRecordSigning();
    ErasureRecordChainReport GetErasureRecordChain();
    string DeleteErasureRecord(Guid recordId);
    string SetErasureRecordTimestamping(bool enabled, string url);
    int StampPendingErasureRecords();
    void SetErasureRecordSigningCertificate(string thumbprint, out string message);

    // Reset for sale.
    ResetForSaleCheck CheckResetForSale(ResetForSaleRequest request);
    ResetForSaleCheck PrepareResetForSale(ResetForSaleRequest request);
    bool CancelResetForSale();
    string StartResetForSale(string jobId);
}
