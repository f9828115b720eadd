/*
 * Runs a partition query through the UnErase engine on a thread-pool task and returns the results
 * as an operation result. Each partition's fields are flattened into a string-keyed dictionary,
 * and the list and its length are placed under Partitions and Count. Any exception is turned into
 * a failed result instead of propagating.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using MelsaRa.SafeErase.Agent.Core;
using MelsaRa.UnErase.Engine;

namespace MelsaRa.SafeErase.Agent.Operations
{
    /// <summary>
    /// Agent operation to query partition/volume information for UnErase scanning
    /// </summary>
    public class QueryPartitionsOperation : BaseAgentOperation
    {
        /// <summary>
        /// Passes the request identifier and the fixed operation name QueryPartitions to the base
        /// operation.
        /// </summary>
        public QueryPartitionsOperation(string requestId)
            : base(requestId, "QueryPartitions")
        {
        }

        /// <summary>
        /// Always returns true with a null message, so this operation needs no setup before
        /// ExecuteAsync.
        /// </summary>
        public override bool Validate(out string errorMessage)
        {
            // No parameters needed for partition query
            errorMessage = null;
            return true;
        }

        public override Task<OperationResult> ExecuteAsync(CancellationToken cancellationToken)
        {
            // The token is only given to Task.Run, so it stops the work only if cancelled before
            // the task starts; a query already running is not interrupted.
            return Task.Run(() =>
            {
                try
                {
                    Logger?.LogInformation("Querying partitions for UnErase scanning");

                    // Query all partitions using UnErase methods
                    List<PartitionData> partitions = UnEraseEngine.QueryPartitions();
                    
                    // In the mapping below, TotalClusters, TotalSectors and Offset become strings
                    // while other numbers keep their types, and a missing drive letter becomes an
                    // empty string rather than null.
                    Logger?.LogInformation("Found {Count} partition(s)", partitions.Count);

                    // Convert to dictionary format for JSON serialization
                    var partitionsData = partitions.Select(p => new Dictionary<string, object>
                    {
                        { "TotalClusters", p.TotalClusters.ToString() },
                        { "TotalSectors", p.TotalSectors.ToString() },
                        { "SectorsPerCluster", p.SectorsPerCluster },
                        { "BytesPerSector", p.BytesPerSector },
                        { "DeviceName", p.DeviceName },
                        { "VolumeName", p.VolumeName },
                        { "FileSystemString", p.FileSystemString },
                        { "DriveLetter", p.DriveLetter?.ToString() ?? "" },
                        { "IsRemovable", p.IsRemovable },
                        { "IsDisk", p.IsDisk },
                        { "DiskSignature", p.DiskSignature },
                        { "DiskNumber", p.DiskNumber },
                        { "Offset", p.Offset.ToString() },
                        { "IsBitLockerEncrypted", p.IsBitLockerEncrypted },
                        { "IsBitLockerUnlocked", p.IsBitLockerUnlocked }
                    }).ToList();

                    // Count repeats the list length: three partitions give Count 3 next to a
                    // three-entry Partitions list.
                    var data = new Dictionary<string, object>
                    {
                        { "Partitions", partitionsData },
                        { "Count", partitions.Count }
                    };

                    return OperationResult.Successful(data);
                }
                catch (Exception ex)
                {
                    // The log entry keeps the whole exception, while the failed result carries
                    // only its message text.
                    Logger?.LogError(ex, "Failed to query partitions");
                    return OperationResult.Failed($"Failed to query partitions: {ex.Message}");
                }
            }, cancellationToken);
        }
    }
}
