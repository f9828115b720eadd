using System.Reflection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using MelsaRa.SafeErase.Agent.Core;
using MelsaRa.SafeErase.Function.Agent.Executors;
using MelsaRa.SafeErase.Function.Agent.Models;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.ResetForSale;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.UnErase.Engine;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Agent.Operations
{
    /// <summary>
    /// An operation that does its work through the engine, as the engine's in-process executor
    /// (<see cref="LocalOperationExecutor"/>) does it, with the arguments of the request's payload.
    /// </summary>
    public abstract class EngineOperation : BaseAgentOperation
    {
        private readonly string[] _requiredKeys;

        protected EngineOperation(string requestId, string operationType, LocalOperationExecutor engine,
                                  Dictionary<string, object>? payload, params string[] requiredKeys)
            : base(requestId, operationType)
        {
            Engine = engine;
            Payload = payload ?? new Dictionary<string, object>();
            _requiredKeys = requiredKeys;
        }

        protected LocalOperationExecutor Engine { get; }

        protected Dictionary<string, object> Payload { get; }

        public override bool Validate(out string errorMessage)
        {
            string? missing = _requiredKeys.FirstOrDefault(key => !Payload.ContainsKey(key) || Payload[key] == null);
            errorMessage = missing == null ? string.Empty : $"{missing} is required";
            return missing == null;
        }

        public override Task<OperationResult> ExecuteAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                try
                {
                    return Execute(cancellationToken);
                }
                catch (Exception ex)
                {
                    Logger?.LogError(ex, "{Operation} failed", OperationType);
                    return OperationResult.Failed($"{OperationType} failed: {ex.Message}");
                }
            }, cancellationToken);
        }

        protected abstract OperationResult Execute(CancellationToken cancellationToken);

        protected T Get<T>(string key) => JToken.FromObject(Payload[key]).ToObject<T>()!;

        protected T Get<T>(string key, T fallback) => Payload.TryGetValue(key, out var value) && value != null ? Get<T>(key) : fallback;

        protected static OperationResult Result(string key, object value) => OperationResult.Successful(new Dictionary<string, object> { { key, value } });

        /// <summary>The engine's yes/no answer: success, or the operation's failure.</summary>
        protected OperationResult Done(bool success) => success ? OperationResult.Successful() : OperationResult.Failed($"{OperationType} failed");

        protected ListCallback ListProgress(CancellationToken token) => data =>
        {
            ReportProgress(new ProgressUpdate
            {
                PercentComplete = data.Progress, PassCurrent = data.PassCurrent, PassTotal = data.PassTotal,
                BytesProcessed = data.IsItemDone ? data.ItemDoneSize : data.TotalBytesErase, CurrentFile = data.ItemName,
                CurrentItem = data.ItemCurrent, TotalItems = data.ItemTotal, IsError = data.IsErrorOccurred,
                Win32Error = (int)data.Win32Error, IsItemDone = data.IsItemDone, Outcome = data.Outcome, LinkTarget = data.LinkTarget,
                ProcessStep = (int)data.ProcessStep, IsStepChange = data.IsStepChange
            });
            return !token.IsCancellationRequested;
        };

        protected MoveCallback MoveProgress(CancellationToken token) => data =>
        {
            ReportProgress(new ProgressUpdate
            {
                PercentComplete = data.Progress, PassCurrent = data.PassCurrent, PassTotal = data.PassTotal,
                BytesProcessed = data.TotalBytesErase, CurrentFile = data.ItemDoneName, CurrentItem = data.ItemCurrent,
                TotalItems = data.ItemTotal, IsError = data.IsErrorOccurred, Win32Error = (int)data.Win32Error, IsItemDone = data.IsItemDone,
                ProcessStep = (int)data.ProcessStep, IsStepChange = data.IsStepChange
            });
            return !token.IsCancellationRequested;
        };

        protected FreeSpaceCallback FreeSpaceProgress(CancellationToken token) => data =>
        {
            ReportProgress(new ProgressUpdate
            {
                PercentComplete = data.Progress, PassCurrent = data.PassCurrent, PassTotal = data.PassTotal,
                BytesProcessed = data.TotalBytesErase, CurrentFile = data.ClusterTipFileName, DiskId = data.DiskId,
                RegionId = data.RegionId, ProcessStep = (int)data.ProcessStep, IsError = data.IsErrorOccurred, Win32Error = (int)data.Win32Error,
                FreeClusterTotalBytesErase = data.FreeClusterTotalBytesErase, FreeFSTotalBytesErase = data.FreeFSTotalBytesErase,
                ShadowCopiesFound = data.ShadowCopiesFound, ShadowCopiesDeleted = data.ShadowCopiesDeleted, IsStepChange = data.IsStepChange
            });
            return !token.IsCancellationRequested;
        };

        protected DiskCallback DiskProgress(CancellationToken token) => data =>
        {
            ReportProgress(new ProgressUpdate
            {
                PercentComplete = data.Progress, PassCurrent = data.PassCurrent, PassTotal = data.PassTotal,
                BytesProcessed = data.TotalBytesErase, DiskId = data.DiskId, RegionId = data.RegionId, IsError = data.IsErrorOccurred, Win32Error = (int)data.Win32Error,
                SectorCurrent = data.SectorCurrent, SectorTotal = data.SectorTotal, Done = data.Done
            });
            return !token.IsCancellationRequested;
        };
    }

    public sealed class PingOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "Ping", engine, payload)
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => OperationResult.Successful();
    }

    public sealed class GetVersionOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "GetVersion", engine, payload)
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => OperationResult.Successful(new Dictionary<string, object>
        {
            { "ProtocolVersion", AgentProtocol.Version },
            { "AgentVersion", Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty }
        });
    }

    public sealed class IsEalReadyOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "IsEalReady", engine, payload)
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => Result("ready", Engine.IsEalReady());
    }

    public sealed class RefreshDrivesOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "RefreshDrives", engine, payload)
    {
        protected override OperationResult Execute(CancellationToken cancellationToken)
        {
            Engine.RefreshDrives();
            return OperationResult.Successful();
        }
    }

    public sealed class GetDriveCountOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "GetDriveCount", engine, payload)
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => Result("count", Engine.GetDriveCount());
    }

    public sealed class GetDriveRegionsCountOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "GetDriveRegionsCount", engine, payload, "diskId")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => Result("count", Engine.GetDriveRegionsCount(Get<uint>("diskId")));
    }

    public sealed class GetDrivePropertyOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "GetDriveProperty", engine, payload, "driveNumber")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => Result("property", Engine.GetDriveProperty(Get<uint>("driveNumber")));
    }

    public sealed class GetRegionPropertyOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "GetRegionProperty", engine, payload, "diskId", "regionNumber")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken)
        {
            RegionProperty region = Engine.GetRegionProperty(Get<uint>("diskId"), Get<uint>("regionNumber"));
            return region == null ? OperationResult.Failed("Region not found") : Result("property", region);
        }
    }

    public sealed class GetAllDrivePropertiesOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "GetAllDriveProperties", engine, payload)
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => Result("properties", Engine.GetAllDriveProperties());
    }

    public sealed class EnumerateTrashFilesOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "EnumerateTrashFiles", engine, payload, "getRecycleBinFolderPerDrive")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken)
        {
            int count = Engine.EnumerateTrashFiles(Get<string>("userSid", string.Empty), Get<bool>("getRecycleBinFolderPerDrive"), out string[] files);
            return OperationResult.Successful(new Dictionary<string, object> { { "count", count }, { "files", files ?? [] } });
        }
    }

    public sealed class ProcessTrashOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "ProcessTrash", engine, payload, "method", "analyzeOnly")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken)
            => Done(Engine.ProcessTrash(Get<string>("userSid", string.Empty), (EraseMethod)Get<int>("method"), Get<bool>("analyzeOnly"), ListProgress(cancellationToken)));
    }

    public sealed class EraseFreespaceOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "EraseFreespace", engine, payload, "diskId", "regionNumber", "method")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken)
            => Done(Engine.EraseFreespace(Get<uint>("diskId"), Get<uint>("regionNumber"), Get("analyzeOnly", false), Get("doClusterTips", false),
                                          Get("doFsRecords", false), Get("doFreeSpace", true), (EraseMethod)Get<int>("method"), FreeSpaceProgress(cancellationToken),
                                          Get<EraseTargetIdentity?>("identity", null), Get("advancedWiping", false), Get("deleteShadowCopies", false)));
    }

    public sealed class GetShadowCopiesOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "GetShadowCopies", engine, payload, "diskId", "regionNumber")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken)
            => Result("shadowCopies", Engine.GetShadowCopies(Get<uint>("diskId"), Get<uint>("regionNumber"), Get<EraseTargetIdentity?>("identity", null)!));
    }

    public sealed class RunListOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "RunList", engine, payload, "files", "method")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken)
            => Done(Engine.RunList(Get<string[]>("files"), (EraseMethod)Get<int>("method"), Get("analyzeOnly", false), ListProgress(cancellationToken), Get("followLinks", false)));
    }

    public sealed class MoveFilesOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "MoveFiles", engine, payload, "list", "target", "method")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken)
            => Done(Engine.MoveFiles(Get<string[]>("list"), Get<string>("target"), (EraseMethod)Get<int>("method"), MoveProgress(cancellationToken)));
    }

    public sealed class EraseRegionOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "EraseRegion", engine, payload, "driveId", "regionNumber", "method")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken)
            => Done(Engine.EraseRegion(Get<uint>("driveId"), Get<uint>("regionNumber"), (EraseMethod)Get<int>("method"), Get("analyzeOnly", false),
                                       DiskProgress(cancellationToken), cancellationToken, Get<EraseTargetIdentity?>("identity", null)));
    }

    public sealed class EraseDiskOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "EraseDisk", engine, payload, "driveId", "method")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken)
            => Done(Engine.EraseDisk(Get<uint>("driveId"), (EraseMethod)Get<int>("method"), Get("analyzeOnly", false), DiskProgress(cancellationToken), cancellationToken,
                                     Get<EraseTargetIdentity?>("identity", null), Get("formatAfterErase", false)));
    }

    public sealed class GetMillisecondsForGigabyteDeletionOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "GetMillisecondsForGigabyteDeletion", engine, payload, "tempfile")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => Result("milliseconds", Engine.GetMillisecondsForGigabyteDeletion(Get<string>("tempfile")));
    }

    public sealed class GetMaxActionsPossibleOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "GetMaxActionsPossible", engine, payload)
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => Result("maxActions", Engine.GetMaxActionsPossible());
    }

    public sealed class WriteToLogOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "WriteToLog", engine, payload, "logEntry")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken)
        {
            Logger?.LogInformation("Client: {Entry}", Get<string>("logEntry"));
            return Done(Engine.WriteToLog(Get<string>("logEntry")));
        }
    }

    public sealed class DelFromWebcacheV01Operation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "DelFromWebcacheV01", engine, payload, "path", "toDelete")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => Result("result", Engine.DelFromWebcacheV01(Get<string>("path"), Get<string>("toDelete")));
    }

    public sealed class WhoIsLockingOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "WhoIsLocking", engine, payload, "path")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => Result("processes", Engine.WhoIsLocking(Get<string>("path")));
    }

    public sealed class BeginErasureRecordOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "BeginErasureRecord", engine, payload, "start")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => Result("recordId", Engine.BeginErasureRecord(Get<ErasureRecordStart>("start"))!);
    }

    public sealed class SetErasureRecordTaskOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "SetErasureRecordTask", engine, payload, "task")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken)
        {
            Engine.SetErasureRecordTask(Get<string>("task"));
            return OperationResult.Successful();
        }
    }

    public sealed class CompleteErasureRecordOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "CompleteErasureRecord", engine, payload, "recordId", "end")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) =>
            Result("result", Engine.CompleteErasureRecord(Get<Guid>("recordId"), Get<ErasureRecordEnd>("end")));
    }

    public sealed class GetErasureRecordSigningOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "GetErasureRecordSigning", engine, payload)
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => Result("signing", Engine.GetErasureRecordSigning());
    }

    public sealed class GetErasureRecordChainOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "GetErasureRecordChain", engine, payload)
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => Result("chain", Engine.GetErasureRecordChain());
    }

    public sealed class DeleteErasureRecordOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "DeleteErasureRecord", engine, payload, "recordId")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => Result("error", Engine.DeleteErasureRecord(Get<Guid>("recordId")));
    }

    public sealed class SetErasureRecordTimestampingOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "SetErasureRecordTimestamping", engine, payload, "enabled")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) =>
            Result("error", Engine.SetErasureRecordTimestamping(Get<bool>("enabled"), Get("url", string.Empty)));
    }

    public sealed class StampPendingErasureRecordsOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "StampPendingErasureRecords", engine, payload)
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => Result("count", Engine.StampPendingErasureRecords());
    }

    public sealed class SetErasureRecordSigningCertificateOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "SetErasureRecordSigningCertificate", engine, payload)
    {
        protected override OperationResult Execute(CancellationToken cancellationToken)
        {
            Engine.SetErasureRecordSigningCertificate(Get("thumbprint", string.Empty), out string message);
            return Result("error", message);
        }
    }

    public sealed class ScanPartitionOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "ScanPartition", engine, payload, "DeviceName")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken)
        {
            var partition = new PartitionData
            {
                TotalClusters = ulong.Parse(Get("TotalClusters", "0")),
                TotalSectors = ulong.Parse(Get("TotalSectors", "0")),
                SectorsPerCluster = Get<uint>("SectorsPerCluster", 0),
                BytesPerSector = Get<uint>("BytesPerSector", 0),
                DeviceName = Get<string>("DeviceName"),
                VolumeName = Get("VolumeName", string.Empty),
                FileSystemString = Get("FileSystemString", string.Empty),
                DriveLetter = Get("DriveLetter", string.Empty) is { Length: > 0 } letter ? letter[0] : null,
                IsRemovable = Get("IsRemovable", false),
                IsDisk = Get("IsDisk", false),
                DiskSignature = Get<uint>("DiskSignature", 0),
                DiskNumber = Get<uint>("DiskNumber", 0),
                Offset = ulong.Parse(Get("Offset", "0")),
                IsBitLockerEncrypted = Get("IsBitLockerEncrypted", false),
                IsBitLockerUnlocked = Get("IsBitLockerUnlocked", false)
            };

            var (success, deletedFileCount, deletedFolderCount, files) = Engine.ScanPartitionForDeletedFiles(partition, Get("deletedRecordsOnly", true), data =>
            {
                ReportProgress(new ProgressUpdate { PercentComplete = data.Progress, CurrentFile = data.PartitionName });
                return !cancellationToken.IsCancellationRequested;
            });
            if (!success)
            {
                return OperationResult.Failed("The partition could not be scanned");
            }

            var data = new Dictionary<string, object> { { "DeletedFileCount", deletedFileCount }, { "DeletedFolderCount", deletedFolderCount } };
            if (Get("includeFileList", false))
            {
                data["Files"] = (files ?? []).Select(f => new Dictionary<string, object>
                {
                    { "FullPath", f.FullPath }, { "Size", f.Size }, { "WriteTime", f.WriteTime }, { "IsDirectory", f.IsDirectory }, { "IsDeleted", f.IsDeleted }
                }).ToList();
            }
            return OperationResult.Successful(data);
        }
    }

    public sealed class CheckResetForSaleOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "CheckResetForSale", engine, payload, "request")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => Result("check", Engine.CheckResetForSale(Get<ResetForSaleRequest>("request")));
    }

    /// <summary>The check comes back either way: with a job id when the reset was prepared, with the unmet preconditions when not.</summary>
    public sealed class PrepareResetForSaleOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "PrepareResetForSale", engine, payload, "request")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => Result("check", Engine.PrepareResetForSale(Get<ResetForSaleRequest>("request")));
    }

    public sealed class StartResetForSaleOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "StartResetForSale", engine, payload, "jobId")
    {
        protected override OperationResult Execute(CancellationToken cancellationToken)
            => Engine.StartResetForSale(Get<string>("jobId")) is { } failure ? OperationResult.Failed(failure) : OperationResult.Successful();
    }

    public sealed class CancelResetForSaleOperation(string requestId, LocalOperationExecutor engine, Dictionary<string, object>? payload)
        : EngineOperation(requestId, "CancelResetForSale", engine, payload)
    {
        protected override OperationResult Execute(CancellationToken cancellationToken) => Done(Engine.CancelResetForSale());
    }
}
