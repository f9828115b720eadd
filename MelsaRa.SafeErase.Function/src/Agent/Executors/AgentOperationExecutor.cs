/*
 * Forwards erase, drive, partition-scan, erasure-record and reset-for-sale calls to an agent over
 * a named-pipe client, and turns the agent's replies and progress messages back into the caller's
 * types. Each progress-reporting operation stores its callback under a fixed operation-type string
 * before its blocking client call and removes it in a finally block. One ProgressChanged handler,
 * attached lazily at most once, finds the callback by the update's OperationType, converts the
 * update and cancels the agent request when the callback returns false. Because callbacks are
 * keyed by type alone, a second concurrent call of the same type replaces the first's entry. Query
 * replies arrive as JSON payloads and are rebuilt field by field, while record requests throw when
 * the agent refuses them.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelsaRa.SafeErase.Function.Agent.Communication;
using MelsaRa.SafeErase.Function.Agent.Converters;
using MelsaRa.SafeErase.Function.Agent.Models;
using MelsaRa.SafeErase.Function.Core;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.Shared.Lib.Base.Logging;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.UnErase.Engine;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.ResetForSale;

namespace MelsaRa.SafeErase.Function.Agent.Executors;

/// <summary>
/// Maps operation names to typed EAL wrapper methods and converts responses back to callback data types.
/// </summary>
public class AgentOperationExecutor : IOperationExecutor, IDisposable
{
    /// <summary>
    /// Client that every call goes through; Dispose only unsubscribes from its ProgressChanged
    /// event and does not dispose the client itself.
    /// </summary>
    private readonly NamedPipeAgentClient _client;
    /// <summary>
    /// Set by Dispose so a second Dispose returns at once.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Maps an operation-type string to the caller's callback, stored as object and cast back per
    /// case in OnProgressUpdate; the dictionary instance also serves as the lock for the
    /// handler-attached flag.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _activeCallbacks;
    /// <summary>
    /// Read and written only under the lock on _activeCallbacks, so the handler is subscribed at
    /// most once; Dispose resets it to false after unsubscribing.
    /// </summary>
    private bool _progressHandlerAttached;

    /// <summary>
    /// Initializes a new instance of the <see cref="AgentOperationExecutor"/> class.
    /// </summary>
    /// <param name="client">The Named Pipe agent client to use for communication.</param>
    public AgentOperationExecutor(NamedPipeAgentClient client)
    {
        // A null client fails here instead of at the first forwarded call.
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _activeCallbacks = new ConcurrentDictionary<string, object>();
    }

    /// <inheritdoc/>
    public bool IsAvailable => _client.IsConnected;

    /// <summary>
    /// Attaches the progress event handler lazily on first callback registration.
    /// </summary>
    private void EnsureProgressHandlerAttached()
    {
        // The check and the subscription must be one atomic step: two threads that both saw false
        // would subscribe twice, and every update would then reach its callback twice.
        lock (_activeCallbacks)
        {
            if (!_progressHandlerAttached)
            {
                _client.ProgressChanged += OnProgressUpdate;
                _progressHandlerAttached = true;
            }
        }
    }

    /// <summary>
    /// Routes progress updates to active callbacks by OperationType and invokes with converted callback data.
    /// </summary>
    private void OnProgressUpdate(object? sender, ProgressEventArgs e)
    {
        // Runs on whatever thread the client raises ProgressChanged on, concurrently with the
        // blocking call that registered the callback.
        var progress = e.Progress;
        // Updates for a type with no stored entry are dropped: a null callback was passed, the
        // operation already finished, or an earlier false return removed it.
        if (!_activeCallbacks.TryGetValue(progress.OperationType, out var callback))
            return;

        try
        {
            // Starts true so an unknown operation type, or a stored delegate of the wrong type,
            // never leads to a cancel.
            bool continueOperation = true;

            // The strings here must match the keys used by RegisterCallback callers and
            // ScanPartitionForDeletedFiles, or updates are silently ignored.
            switch (progress.OperationType)
            {
                // Trash processing and list erasing share the ListCallback delegate and the same
                // converter.
                case "ProcessTrash":
                case "RunList":
                    if (callback is ListCallback listCallback)
                    {
                        // The converter builds the callback's data type from the generic progress
                        // message; a throw here lands in the catch below and leaves the callback
                        // registered.
                        var listData = ProgressUpdateConverter.ToListEraseCallbackData(progress);
                        continueOperation = listCallback(listData);
                    }
                    break;

                // Moving files reports through MoveCallback with its own data type.
                case "MoveFiles":
                    if (callback is MoveCallback moveCallback)
                    {
                        var moveData = ProgressUpdateConverter.ToListMoveCallbackData(progress);
                        continueOperation = moveCallback(moveData);
                    }
                    break;

                // Free-space wiping gets FreeSpaceCallback data.
                case "EraseFreespace":
                    if (callback is FreeSpaceCallback freespaceCallback)
                    {
                        var freespaceData = ProgressUpdateConverter.ToFreeSpaceWipingCallbackData(progress);
                        continueOperation = freespaceCallback(freespaceData);
                    }
                    break;

                // Whole-disk and single-region erasure both report as DiskCallback data, so one
                // callback type serves both operations.
                case "EraseDisk":
                case "EraseRegion":
                    if (callback is DiskCallback diskCallback)
                    {
                        var diskData = ProgressUpdateConverter.ToDiskEraseCallbackData(progress);
                        continueOperation = diskCallback(diskData);
                    }
                    break;

                // Partition scans register under "ScanPartition" directly rather than through
                // RegisterCallback.
                case "ScanPartition":
                    if (callback is UnEraseScanCallback scanCallback)
                    {
                        var scanData = ProgressUpdateConverter.ToUnEraseScanCallbackData(progress);
                        continueOperation = scanCallback(scanData);
                    }
                    break;
            }

            // If callback returns false, remove it from active callbacks
            if (!continueOperation)
            {
                // Removing the entry stops further progress from reaching this callback; the agent
                // is asked to stop the job, as the engine stops when its callback says so.
                _activeCallbacks.TryRemove(progress.OperationType, out _);
                // Cancels by the update's own RequestId, so the stop goes to the job that produced
                // this update; later updates for it find no entry.
                _client.CancelRequest(progress.RequestId);
            }
        }
        catch (Exception ex)
        {
            // Any exception from a converter or callback is logged and swallowed, so it never
            // propagates back into the client's event raising; the operation keeps running.
            Logging.Internals.Log?.Warning($"Error in callback handler for {progress.OperationType}: {ex.Message}");
        }
    }

    /// <summary>
    /// Registers a callback for progress updates for a specific operation type.
    /// </summary>
    private void RegisterCallback(string operationType, object? callback)
    {
        // A null callback is not stored, yet the handler is still attached; updates for that type
        // then find nothing and are ignored.
        if (callback != null)
        {
            // The indexer overwrites any callback already stored for this type.
            _activeCallbacks[operationType] = callback;
        }
        // Attaching after storing means the first update can already find the callback once the
        // request is sent.
        EnsureProgressHandlerAttached();
    }

    /// <summary>
    /// Unregisters a callback for an operation type.
    /// </summary>
    private void UnregisterCallback(string operationType)
    {
        // No-op when the entry is already gone, e.g. after a callback returned false.
        _activeCallbacks.TryRemove(operationType, out _);
    }

    /// <inheritdoc/>
    public bool Ping() => _client.Ping();

    /// <inheritdoc/>
    public bool IsEalReady() => _client.IsEalReady();

    /// <inheritdoc/>
    public void RefreshDrives() => _client.RefreshDrives();

    /// <inheritdoc/>
    public uint GetDriveCount() => _client.GetDriveCount();

    /// <inheritdoc/>
    public uint GetDriveRegionsCount(uint diskId) => _client.GetDriveRegionsCount(diskId);

    /// <inheritdoc/>
    public DriveProperty GetDriveProperty(uint driveNumber) => _client.GetDriveProperty(driveNumber);

    /// <inheritdoc/>
    public DriveProperty[] GetAllDriveProperties() => _client.GetAllDriveProperties();

    /// <inheritdoc/>
    public RegionProperty GetRegionProperty(uint diskId, uint regionNumber) =>
        _client.GetRegionProperty(diskId, regionNumber);

    /// <inheritdoc/>
    public int EnumerateTrashFiles(string userSid, bool trashFolderPerDrive, out string[] files) =>
        _client.EnumerateTrashFiles(userSid, trashFolderPerDrive, out files);

    /// <inheritdoc/>
    public bool ProcessTrash(string userSid, EraseMethod sem, bool analyzeOnly, ListCallback callback)
    {
        // Registered before the blocking client call so updates arriving during it are routed; the
        // finally removes the entry even when the client throws.
        RegisterCallback("ProcessTrash", callback);
        try
        {
            // Blocks until the agent reports the result; progress reaches the callback through
            // OnProgressUpdate meanwhile.
            return _client.ProcessTrash(userSid, sem, analyzeOnly);
        }
        finally
        {
            UnregisterCallback("ProcessTrash");
        }
    }

    /// <inheritdoc/>
    public bool EraseFreespace(
        uint disk,
        uint region,
        bool analyzeOnly,
        bool clusterTips,
        bool fsRecords,
        bool freeSpace,
        EraseMethod sem,
        FreeSpaceCallback callback,
        EraseTargetIdentity? identity = null,
        bool advancedWiping = false,
        bool deleteShadowCopies = false)
    {
        // Same register, call, unregister shape as ProcessTrash; the callback itself never goes to
        // the agent, only its key.
        RegisterCallback("EraseFreespace", callback);
        try
        {
            // Options and the optional target identity go to the agent unchanged.
            return _client.EraseFreespace(disk, region, analyzeOnly, clusterTips, fsRecords, freeSpace, sem, identity, advancedWiping, deleteShadowCopies);
        }
        finally
        {
            UnregisterCallback("EraseFreespace");
        }
    }

    /// <inheritdoc/>
    public bool RunList(string[] paths, EraseMethod sem, bool analyzeOnly, ListCallback callback, bool followLinks = false)
    {
        // Follows the same register, blocking call, finally-unregister pattern.
        RegisterCallback("RunList", callback);
        try
        {
            return _client.RunList(paths, sem, analyzeOnly, followLinks);
        }
        finally
        {
            UnregisterCallback("RunList");
        }
    }

    /// <inheritdoc/>
    public bool MoveFiles(string[] szList, string szTarget, EraseMethod sem, MoveCallback callback)
    {
        // The move callback is keyed "MoveFiles", matching the switch case that converts move
        // progress.
        RegisterCallback("MoveFiles", callback);
        try
        {
            return _client.MoveFiles(szList, szTarget, sem);
        }
        finally
        {
            UnregisterCallback("MoveFiles");
        }
    }

    /// <inheritdoc/>
    public bool EraseRegion(
        uint dwDriveId,
        uint dwRegionNumber,
        EraseMethod sem,
        bool analyzeOnly,
        DiskCallback callback,
        CancellationToken cancellationToken = default,
        EraseTargetIdentity? identity = null)
    {
        // Region erasure is keyed "EraseRegion" but shares the disk-callback conversion in
        // OnProgressUpdate.
        RegisterCallback("EraseRegion", callback);
        try
        {
            // The token goes to the client; a callback returning false cancels separately through
            // CancelRequest.
            return _client.EraseRegion(dwDriveId, dwRegionNumber, sem, analyzeOnly, cancellationToken, identity);
        }
        finally
        {
            UnregisterCallback("EraseRegion");
        }
    }

    /// <inheritdoc/>
    public bool EraseDisk(
        uint dwDriveId,
        EraseMethod sem,
        bool analyzeOnly,
        DiskCallback callback,
        CancellationToken cancellationToken = default,
        EraseTargetIdentity? identity = null,
        bool formatAfterErase = false)
    {
        // Whole-disk erasure, keyed "EraseDisk".
        RegisterCallback("EraseDisk", callback);
        try
        {
            // formatAfterErase is passed through to the agent with the other options.
            return _client.EraseDisk(dwDriveId, sem, analyzeOnly, cancellationToken, identity, formatAfterErase);
        }
        finally
        {
            UnregisterCallback("EraseDisk");
        }
    }

    /// <inheritdoc/>
    public long GetMillisecondsForGigabyteDeletion(string tempfile) =>
        _client.GetMillisecondsForGigabyteDeletion(tempfile);

    /// <inheritdoc/>
    public bool WriteToLog(string logEntry) => _client.WriteToLog(logEntry);

    /// <inheritdoc/>
    public int DelFromWebcacheV01(string path, string toDelete) =>
        _client.DelFromWebcacheV01(path, toDelete);

    /// <inheritdoc/>
    public List<string> WhoIsLocking(string path) => _client.WhoIsLocking(path);

    /// <inheritdoc/>
    public int GetMaxActionsPossible() => Environment.ProcessorCount;

    /// <inheritdoc/>
    public bool IsAdministratorNoCache(string username)
    {
        // The answer comes from this process's own start state as Helper reports it; no message
        // goes to the agent.
        return Helper.IsStartedAsAdministrator;
    }

    /// <inheritdoc/>
    public List<PartitionData> QueryUnErasePartitions()
    {
        // Errors never escape this method: every failure path returns an empty list.
        Logging.Internals.Log?.Debug("QueryUnErasePartitions");
        try
        {
            Logging.Internals.Log?.Info("Querying UnErase partitions via agent", new Dictionary<string, object>
            {
                ["executor"] = "AgentOperationExecutor"
            });

            var parameters = new Dictionary<string, object>();

            // .Result blocks until the agent answers; a faulted task throws AggregateException,
            // which the catch below handles.
            var response = _client.SendRequestAsync("QueryPartitions", parameters, CancellationToken.None).Result;

            // A refused request or an empty payload yields an empty list, the same result as a
            // system with no partitions.
            if (!response.Success || response.Payload == null)
            {
                Logging.Internals.Log?.Warning("Agent query partitions failed", new Dictionary<string, object>
                {
                    ["success"] = response.Success,
                    ["errorMessage"] = response.ErrorMessage ?? "Unknown error"
                });
                return new List<PartitionData>();
            }

            // The logged key list shows what the agent did send when "Partitions" is absent.
            if (!response.Payload.TryGetValue("Partitions", out var partitionsValue))
            {
                Logging.Internals.Log?.Warning("Agent response missing partitions field", new Dictionary<string, object>
                {
                    ["payloadKeys"] = string.Join(", ", response.Payload.Keys)
                });
                return new List<PartitionData>();
            }

            var partitions = new List<PartitionData>();

            // A Partitions value that is not a JSON array skips the loop, and the method still
            // logs success with a count of 0.
            if (partitionsValue is JArray jArray)
            {
                foreach (JToken token in jArray)
                {
                    if (token is JObject partitionObj)
                    {
                        // Each object becomes a string-keyed dictionary; non-object entries and
                        // entries DeserializePartitionData rejects are skipped without a log.
                        var dict = partitionObj.ToObject<Dictionary<string, object>>();
                        if (dict != null)
                        {
                            var pd = DeserializePartitionData(dict);
                            if (pd != null)
                            {
                                partitions.Add(pd);
                            }
                        }
                    }
                }
            }

            Logging.Internals.Log?.Info("Successfully queried partitions via agent", new Dictionary<string, object>
            {
                ["partitionCount"] = partitions.Count
            });

            return partitions;
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error(ex, "Failed to query UnErase partitions via agent", new Dictionary<string, object>
            {
                ["executor"] = "AgentOperationExecutor"
            });
            return new List<PartitionData>();
        }
    }

    /// <inheritdoc/>
    public (bool success, ulong deletedFileCount, ulong deletedFolderCount, List<UnEraseFileInfo>? files)
        ScanPartitionForDeletedFiles(PartitionData partitionData, bool deletedRecordsOnly, MelsaRa.SafeErase.Function.Platform.Eal.UnEraseScanCallback? callback = null)
    {
        // Returns a tuple instead of throwing: (false, 0, 0, null) on any failure.
        Logging.Internals.Log?.Debug("ScanPartitionForDeletedFiles");
        try
        {
            // Logs by drive letter when there is one, otherwise by device name.
            var partitionIdForLogging = partitionData.DriveLetter?.ToString() ?? partitionData.DeviceName;
            Logging.Internals.Log?.Info("Starting partition scan for deleted files", new Dictionary<string, object>
            {
                ["partition"] = partitionIdForLogging,
                ["deletedRecordsOnly"] = deletedRecordsOnly,
                ["hasCallback"] = callback != null,
                ["executor"] = "AgentOperationExecutor"
            });

            // TotalClusters, TotalSectors and Offset go as decimal strings, the same form
            // DeserializePartitionData reads those three fields in through ToString.
            var paramDict = new Dictionary<string, object>
            {
                ["TotalClusters"] = partitionData.TotalClusters.ToString(),
                ["TotalSectors"] = partitionData.TotalSectors.ToString(),
                ["SectorsPerCluster"] = partitionData.SectorsPerCluster,
                ["BytesPerSector"] = partitionData.BytesPerSector,
                ["DeviceName"] = partitionData.DeviceName,
                ["VolumeName"] = partitionData.VolumeName,
                ["FileSystemString"] = partitionData.FileSystemString,
                ["DriveLetter"] = partitionData.DriveLetter?.ToString() ?? "",
                ["IsRemovable"] = partitionData.IsRemovable,
                ["IsDisk"] = partitionData.IsDisk,
                ["DiskSignature"] = partitionData.DiskSignature,
                ["DiskNumber"] = partitionData.DiskNumber,
                ["Offset"] = partitionData.Offset.ToString(),
                ["IsBitLockerEncrypted"] = partitionData.IsBitLockerEncrypted,
                ["IsBitLockerUnlocked"] = partitionData.IsBitLockerUnlocked,
                ["deletedRecordsOnly"] = deletedRecordsOnly,
                ["includeFileList"] = true
            };

            // Register callback for progress updates before sending request
            if (callback != null)
            {
                // Attach, then store, both before the request is sent, so progress arriving during
                // the scan finds the callback.
                EnsureProgressHandlerAttached();
                // A direct write, bypassing RegisterCallback; it overwrites any callback of a
                // concurrent scan.
                _activeCallbacks["ScanPartition"] = callback;
            }

            // Blocks until the scan finishes; the entry is removed right after on this path, but
            // not when this call throws.
            var response = _client.SendRequestAsync("ScanPartition", paramDict, CancellationToken.None).Result;
            
            // Unregister callback after scan completes
            _activeCallbacks.TryRemove("ScanPartition", out _);

            // Agent refusal and missing payload both map to the failure tuple.
            if (!response.Success || response.Payload == null)
            {
                Logging.Internals.Log?.Warning("Agent partition scan failed", new Dictionary<string, object>
                {
                    ["partition"] = partitionIdForLogging,
                    ["success"] = response.Success,
                    ["errorMessage"] = response.ErrorMessage ?? "Unknown error"
                });
                return (false, 0, 0, null);
            }

            // Extract scan results from response payload
            ulong deletedFileCount = 0;
            // Counts stay 0 when their keys are missing; Convert.ToUInt64 throws on a negative or
            // non-numeric value, which the catch turns into the failure tuple.
            ulong deletedFolderCount = 0;
            // Stays null unless the reply has a "Files" array, so a successful result can still
            // carry null files.
            List<MelsaRa.SafeErase.Function.Agent.Executors.UnEraseFileInfo>? files = null;

            if (response.Payload.TryGetValue("DeletedFileCount", out var fileCountValue))
            {
                deletedFileCount = Convert.ToUInt64(fileCountValue);
            }

            if (response.Payload.TryGetValue("DeletedFolderCount", out var folderCountValue))
            {
                deletedFolderCount = Convert.ToUInt64(folderCountValue);
            }

            // Extract file list if present
            if (response.Payload.TryGetValue("Files", out var filesValue) && filesValue is JArray filesArray)
            {
                // Created only when "Files" is a JSON array; a present but empty array gives an
                // empty list, not null.
                files = new List<MelsaRa.SafeErase.Function.Agent.Executors.UnEraseFileInfo>();
                foreach (JToken token in filesArray)
                {
                    if (token is JObject fileObj)
                    {
                        var fileDict = fileObj.ToObject<Dictionary<string, object>>();
                        if (fileDict != null)
                        {
                            // Entries whose values fail conversion come back null and are skipped
                            // without a log.
                            var fileInfo = DeserializeUnEraseFileInfo(fileDict);
                            if (fileInfo != null)
                            {
                                files.Add(fileInfo);
                            }
                        }
                    }
                }
            }

            Logging.Internals.Log?.Info("Partition scan completed successfully", new Dictionary<string, object>
            {
                ["partition"] = partitionIdForLogging,
                ["deletedFileCount"] = deletedFileCount,
                ["deletedFolderCount"] = deletedFolderCount,
                ["filesRetrieved"] = files?.Count ?? 0
            });

            return (true, deletedFileCount, deletedFolderCount, files);
        }
        catch (Exception ex)
        {
            // Null-conditional access here keeps the error log working even when partitionData
            // itself was null.
            var partitionId = partitionData?.DriveLetter?.ToString() ?? partitionData?.DeviceName ?? "unknown";
            Logging.Internals.Log?.Error(ex, "Failed to scan partition for deleted files", new Dictionary<string, object>
            {
                ["partition"] = partitionId,
                ["deletedRecordsOnly"] = deletedRecordsOnly,
                ["executor"] = "AgentOperationExecutor"
            });
            return (false, 0, 0, null);
        }
    }

    /// <summary>
    /// Deserializes a PartitionData object from a dictionary.
    /// </summary>
    private static PartitionData? DeserializePartitionData(Dictionary<string, object> dict)
    {
        // Any conversion failure discards the whole entry (null) rather than returning a partly
        // filled object.
        try
        {
            var pd = new PartitionData();

            // Missing keys leave the object's defaults; ToString then ToUInt64 accepts both "123"
            // and a numeric 123, and a null value gives 0.
            if (dict.TryGetValue("TotalClusters", out var clustersValue))
                pd.TotalClusters = Convert.ToUInt64(clustersValue?.ToString() ?? "0");
            
            if (dict.TryGetValue("TotalSectors", out var sectorsValue))
                pd.TotalSectors = Convert.ToUInt64(sectorsValue?.ToString() ?? "0");
            
            // Integer JSON values usually arrive as Int64; Convert.ToUInt32 throws
            // OverflowException for negatives or values above uint range, which rejects the entry.
            if (dict.TryGetValue("SectorsPerCluster", out var spcVal))
                pd.SectorsPerCluster = Convert.ToUInt32(spcVal);
            
            if (dict.TryGetValue("BytesPerSector", out var bpsVal))
                pd.BytesPerSector = Convert.ToUInt32(bpsVal);
            
            if (dict.TryGetValue("DeviceName", out var devVal))
                pd.DeviceName = devVal?.ToString() ?? string.Empty;
            
            if (dict.TryGetValue("VolumeName", out var volVal))
                pd.VolumeName = volVal?.ToString() ?? string.Empty;
            
            if (dict.TryGetValue("FileSystemString", out var fsVal))
                pd.FileSystemString = fsVal?.ToString() ?? string.Empty;
            
            // The drive letter travels as a string; an empty string (as the scan request sends for
            // none) leaves DriveLetter unset.
            if (dict.TryGetValue("DriveLetter", out var dlVal))
            {
                var dlStr = dlVal?.ToString();
                // Only the first character is kept, so "C" and "C:" both give 'C'.
                if (!string.IsNullOrEmpty(dlStr) && dlStr!.Length > 0)
                    pd.DriveLetter = dlStr[0];
            }
            
            // Convert.ToBoolean accepts a JSON boolean or the strings "True" and "False"; other
            // text throws and rejects the entry.
            if (dict.TryGetValue("IsRemovable", out var removableVal))
                pd.IsRemovable = Convert.ToBoolean(removableVal);
            
            if (dict.TryGetValue("IsDisk", out var diskVal))
                pd.IsDisk = Convert.ToBoolean(diskVal);
            
            if (dict.TryGetValue("DiskSignature", out var sigVal))
                pd.DiskSignature = Convert.ToUInt32(sigVal);
            
            if (dict.TryGetValue("DiskNumber", out var numVal))
                pd.DiskNumber = Convert.ToUInt32(numVal);
            
            // Read through ToString like the other 64-bit fields, matching the string form the
            // scan request sends.
            if (dict.TryGetValue("Offset", out var offsetVal))
                pd.Offset = Convert.ToUInt64(offsetVal?.ToString() ?? "0");
            
            if (dict.TryGetValue("IsBitLockerEncrypted", out var blEnc))
                pd.IsBitLockerEncrypted = Convert.ToBoolean(blEnc);
            
            if (dict.TryGetValue("IsBitLockerUnlocked", out var blUnlk))
                pd.IsBitLockerUnlocked = Convert.ToBoolean(blUnlk);

            return pd;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Deserializes an UnEraseFileInfo object from a dictionary.
    /// </summary>
    private static UnEraseFileInfo? DeserializeUnEraseFileInfo(Dictionary<string, object> dict)
    {
        try
        {
            // Same pattern as DeserializePartitionData: absent keys keep defaults, and a bad value
            // makes the entry null.
            var fi = new UnEraseFileInfo();

            if (dict.TryGetValue("FullPath", out var pathVal))
                fi.FullPath = pathVal?.ToString() ?? string.Empty;
            
            // Size and WriteTime must be non-negative integers, or the conversion throws and the
            // entry is dropped.
            if (dict.TryGetValue("Size", out var sizeVal))
                fi.Size = Convert.ToUInt64(sizeVal);
            
            if (dict.TryGetValue("WriteTime", out var wtVal))
                fi.WriteTime = Convert.ToUInt64(wtVal);
            
            if (dict.TryGetValue("IsDirectory", out var dirVal))
                fi.IsDirectory = Convert.ToBoolean(dirVal);
            
            if (dict.TryGetValue("IsDeleted", out var delVal))
                fi.IsDeleted = Convert.ToBoolean(delVal);

            return fi;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The shadow copies on a volume as the agent finds them; null means "not known".</summary>
    public ShadowCopySummary? GetShadowCopies(uint diskId, uint regionNumber, EraseTargetIdentity identity) =>
        RecordRequest<ShadowCopySummary>("GetShadowCopies", new() { ["diskId"] = diskId, ["regionNumber"] = regionNumber, ["identity"] = identity }, "shadowCopies");

    /// <summary>The agent protocol has no message to move the agent's log: null, so the caller copies the agent's files.</summary>
    public string SetAgentLogFolder(string folder) => null;

    // Erasure records: the agent keeps them; each call is one message, its answer under one key.
    public Guid? BeginErasureRecord(ErasureRecordStart start) => RecordRequest<Guid?>("BeginErasureRecord", new() { ["start"] = start }, "recordId");
    /// <summary>
    /// The reply value is discarded, but a refusal still throws from RecordRequest.
    /// </summary>
    public void SetErasureRecordTask(string task) => RecordRequest<object>("SetErasureRecordTask", new() { ["task"] = task }, "task");
    /// <summary>
    /// The result is null when the reply has no "result" value, since RecordRequest returns default
    /// for a missing key.
    /// </summary>
    public ErasureRecordResult CompleteErasureRecord(Guid recordId, ErasureRecordEnd end) => RecordRequest<ErasureRecordResult>("CompleteErasureRecord", new() { ["recordId"] = recordId, ["end"] = end }, "result");
    /// <summary>
    /// Messages without parameters send a null payload.
    /// </summary>
    public RecordSigningStatus GetErasureRecordSigning() => RecordRequest<RecordSigningStatus>("GetErasureRecordSigning", null, "signing");
    public ErasureRecordChainReport GetErasureRecordChain() => RecordRequest<ErasureRecordChainReport>("GetErasureRecordChain", null, "chain");
    /// <summary>
    /// Returns the text under "error", so null means the agent sent no error text.
    /// </summary>
    public string DeleteErasureRecord(Guid recordId) => RecordRequest<string>("DeleteErasureRecord", new() { ["recordId"] = recordId }, "error");
    /// <summary>
    /// Like DeleteErasureRecord, the result is the agent's error text or null.
    /// </summary>
    public string SetErasureRecordTimestamping(bool enabled, string url) => RecordRequest<string>("SetErasureRecordTimestamping", new() { ["enabled"] = enabled, ["url"] = url }, "error");
    /// <summary>
    /// A missing "count" gives 0, the default for int.
    /// </summary>
    public int StampPendingErasureRecords() => RecordRequest<int>("StampPendingErasureRecords", null, "count");
    /// <summary>
    /// The agent's error text, or null, comes back through the out parameter.
    /// </summary>
    public void SetErasureRecordSigningCertificate(string thumbprint, out string message) => message = RecordRequest<string>("SetErasureRecordSigningCertificate", new() { ["thumbprint"] = thumbprint }, "error");

    /// <summary>Sends one message (erasure records, shadow copies); a refused one throws with the agent's error.</summary>
    private T RecordRequest<T>(string messageType, Dictionary<string, object>? payload, string replyKey)
    {
        // GetAwaiter().GetResult() rethrows the task's own exception, unlike the .Result calls
        // elsewhere, which wrap it in AggregateException.
        var response = _client.SendRequestAsync(messageType, payload!, CancellationToken.None).GetAwaiter().GetResult();
        // The message falls back to "<messageType> failed" when the agent gives no error text.
        if (!response.Success)
            throw new InvalidOperationException(response.ErrorMessage ?? messageType + " failed");
        // A missing payload, key or value gives default(T): null for reference types and Guid?, 0
        // for int.
        if (response.Payload == null || !response.Payload.TryGetValue(replyKey, out var value) || value == null)
            return default!;
        // Plain values come as JSON strings, which GetObjectFromPayload would parse once more.
        if (typeof(T) == typeof(string))
            return (T)(object)value.ToString()!;
        // Guid? values arrive as text and are parsed here; malformed text throws FormatException
        // to the caller.
        if (typeof(T) == typeof(Guid?))
            return (T)(object)(Guid?)Guid.Parse(value.ToString()!);
        // Every other type, including the object used by SetErasureRecordTask, goes to
        // Helper.GetObjectFromPayload.
        return Helper.GetObjectFromPayload<T>(value);
    }

    // Reset for sale: the agent (running as SYSTEM) checks, keeps the prepared reset and starts it.
    public ResetForSaleCheck CheckResetForSale(ResetForSaleRequest request) => SendResetForSale("CheckResetForSale", request);

    /// <summary>
    /// Same message shape as CheckResetForSale; only the message type differs.
    /// </summary>
    public ResetForSaleCheck PrepareResetForSale(ResetForSaleRequest request) => SendResetForSale("PrepareResetForSale", request);

    /// <summary>
    /// Reports only whether the agent accepted the cancel; a transport failure surfaces as
    /// AggregateException from .Result.
    /// </summary>
    public bool CancelResetForSale() => _client.SendRequestAsync("CancelResetForSale", new Dictionary<string, object>(), CancellationToken.None).Result.Success;

    public string StartResetForSale(string jobId)
    {
        // The job id goes as the only payload field.
        var response = _client.SendRequestAsync("StartResetForSale", new Dictionary<string, object> { ["jobId"] = jobId }, CancellationToken.None).Result;
        // null means the reset started; otherwise the agent's error text, or a fixed message when
        // it sent none.
        return response.Success ? null : response.ErrorMessage ?? "The agent did not start the reset";
    }

    /// <summary>The agent's check, or null when it refused the request or sent none.</summary>
    private ResetForSaleCheck SendResetForSale(string messageType, ResetForSaleRequest request)
    {
        // The request goes as a JSON object; the reply's "check" is rebuilt through
        // JToken.FromObject so it converts whether it arrived as a JObject or as another value.
        var response = _client.SendRequestAsync(messageType, new Dictionary<string, object> { ["request"] = JObject.FromObject(request) }, CancellationToken.None).Result;
        return response.Success && response.Payload != null && response.Payload.TryGetValue("check", out var check) && check != null
            ? JToken.FromObject(check).ToObject<ResetForSaleCheck>()
            : null;
    }

    /// <summary>
    /// Releases the resources used by this <see cref="AgentOperationExecutor"/>.
    /// </summary>
    public void Dispose()
    {
        // Makes repeated Dispose calls no-ops.
        if (_disposed)
            return;

        // Taken under the same lock as EnsureProgressHandlerAttached so unsubscribing cannot
        // interleave with a concurrent attach.
        lock (_activeCallbacks)
        {
            if (_progressHandlerAttached)
            {
                _client.ProgressChanged -= OnProgressUpdate;
                _progressHandlerAttached = false;
            }
        }

        // Clearing drops every stored callback, so later updates are ignored and the in-flight
        // operations' finally-block removals become no-ops.
        _activeCallbacks.Clear();
        _disposed = true;
    }
}
