/*
 * Exposes file, folder, list, trash, disk, partition and free-space erasure, secure moves and
 * deleted-file scanning through one class, mostly by forwarding to the core and platform layers.
 * Instance methods send progress through the ProgressChanged event via OnProgressChanged, while
 * static methods pass caller callbacks straight through. The deleted-file scan opens a partition,
 * scans it, and filters both the file list and the counts before disposing the partition. The
 * free-space wipe resolves a drive letter to a region by walking every drive's regions.
 */
using System;
using System.Linq;
using MelsaRa.SafeErase.Function.Agent;
using MelsaRa.SafeErase.Function.Agent.Executors;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.UnErase.Engine;

namespace MelsaRa.SafeErase.Function;

/// <summary>
/// SafeErase 引擎 - 高级 API 接口
/// 提供安全删除文件、文件夹和磁盘的功能
/// </summary>
public class SafeEraseEngine : IDisposable
{
    /// <summary>
    /// Set once by Dispose(bool) so that repeated Dispose calls do nothing after the first.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// 进度变化事件
    /// </summary>
    public event EraseProgressCallback? ProgressChanged;

    /// <summary>
    /// 构造函数
    /// </summary>
    public SafeEraseEngine()
    {
    }

    /// <summary>
    /// 检查 SafeEraseAgent 服务是否可用
    /// </summary>
    public static bool IsAgentAvailable => ExecutionStrategyFactory.IsAgentServiceRunning();

    #region 基本操作（高级 API）

    /// <summary>
    /// 安全删除文件
    /// </summary>
    public bool WipeFile(string filePath, MelsaRa.SafeErase.Function.Core.EraseMethod method = MelsaRa.SafeErase.Function.Core.EraseMethod.Zeros)
    {
        // OnProgressChanged is passed as the callback, so progress reaches ProgressChanged
        // subscribers and their boolean result goes back to SafeEraseCore.
        return SafeEraseCore.WipeFile(filePath, method, OnProgressChanged);
    }

    /// <summary>
    /// 安全删除文件夹
    /// </summary>
    public bool WipeDirectory(string directoryPath, MelsaRa.SafeErase.Function.Core.EraseMethod method = MelsaRa.SafeErase.Function.Core.EraseMethod.Zeros)
    {
        // Uses the same progress path as WipeFile.
        return SafeEraseCore.WipeDirectory(directoryPath, method, OnProgressChanged);
    }

    /// <summary>
    /// 进度内部处理
    /// </summary>
    protected virtual bool OnProgressChanged(EraseProgressData data)
    {
        // With no subscriber this returns true. Otherwise it returns the result of invoking the
        // event, which for a multicast delegate is the last handler's return value.
        return ProgressChanged?.Invoke(data) ?? true;
    }

    #endregion

    #region EAL 功能（安全擦除）

    /// <summary>
    /// 安全擦除回收站
    /// </summary>
    public static bool WipeTrash(string? userSid = null, MelsaRa.SafeErase.Function.Core.EraseMethod method = MelsaRa.SafeErase.Function.Core.EraseMethod.Zeros, bool analyzeOnly = false, MelsaRa.SafeErase.Function.Platform.Eal.ListCallback? callback = null)
    {
        return MelsaRa.SafeErase.Function.Platform.Eal.ProcessTrash(userSid, method, analyzeOnly, callback);
    }

    /// <summary>
    /// 擦除整个磁盘
    /// </summary>
    /// <param name="driveId">磁盘 ID</param>
    /// <param name="method">擦除方法</param>
    /// <param name="analyzeOnly">是否仅分析</param>
    /// <param name="callback">进度回调</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否成功</returns>
    public static bool WipeDisk(uint driveId, MelsaRa.SafeErase.Function.Core.EraseMethod method = MelsaRa.SafeErase.Function.Core.EraseMethod.Zeros, bool analyzeOnly = false, MelsaRa.SafeErase.Function.Platform.Eal.DiskCallback? callback = null, System.Threading.CancellationToken cancellationToken = default)
    {
        return MelsaRa.SafeErase.Function.Platform.Eal.EraseDisk(driveId, method, analyzeOnly, callback, cancellationToken);
    }

    /// <summary>
    /// 擦除磁盘的某个区域
    /// </summary>
    public static bool WipePartition(uint driveId, uint regionNumber, MelsaRa.SafeErase.Function.Core.EraseMethod method = MelsaRa.SafeErase.Function.Core.EraseMethod.Zeros, bool analyzeOnly = false, MelsaRa.SafeErase.Function.Platform.Eal.DiskCallback? callback = null, System.Threading.CancellationToken cancellationToken = default)
    {
        return MelsaRa.SafeErase.Function.Platform.Eal.EraseRegion(driveId, regionNumber, method, analyzeOnly, callback, cancellationToken);
    }

    /// <summary>
    /// 列出回收站中的文件
    /// </summary>
    public static string[] ListTrashFiles(string? userSid = null, bool drivesOnly = false)
    {
        return MelsaRa.SafeErase.Function.Platform.Eal.ListTrashFiles(userSid, drivesOnly);
    }

    /// <summary>
    /// 擦除指定的文件/文件夹列表
    /// </summary>
    public static bool WipeList(string[] paths, MelsaRa.SafeErase.Function.Core.EraseMethod method = MelsaRa.SafeErase.Function.Core.EraseMethod.Zeros, bool analyzeOnly = false, MelsaRa.SafeErase.Function.Platform.Eal.ListCallback? callback = null)
    {
        // A null or empty array returns false without calling the platform layer.
        if (paths == null || paths.Length == 0)
            return false;
        return MelsaRa.SafeErase.Function.Platform.Eal.RunList(paths, method, analyzeOnly, callback);
    }

    /// <summary>
    /// 自由空间高级擦除
    /// </summary>
    public static bool WipeFreeSpaceAdvanced(MelsaRa.SafeErase.Function.Platform.Eal.EraseFreeSpaceParam param)
    {
        return MelsaRa.SafeErase.Function.Platform.Eal.EraseFreeSpace(param);
    }

    /// <summary>
    /// 移动文件/文件夹并安全擦除原始位置
    /// </summary>
    public static bool MoveFilesSecurely(string[] paths, string targetDirectory, MelsaRa.SafeErase.Function.Core.EraseMethod method = MelsaRa.SafeErase.Function.Core.EraseMethod.Zeros, MelsaRa.SafeErase.Function.Platform.Eal.MoveCallback? callback = null)
    {
        // Rejects a null or empty path array and a null or empty target before anything is moved.
        if (paths == null || paths.Length == 0)
            return false;
        if (string.IsNullOrEmpty(targetDirectory))
            return false;
        return MelsaRa.SafeErase.Function.Platform.Eal.MoveFiles(paths, targetDirectory, method, callback);
    }

    #endregion

    #region UnErase 功能（数据恢复）

    /// <summary>
    /// 查询所有已支持的磁盘分区
    /// </summary>
    /// <returns>分区数据列表</returns>
    public static System.Collections.Generic.List<PartitionData> QueryUnErasePartitions()
    {
        // Any exception from the query becomes an empty list, so callers cannot tell a failure
        // from a machine with no supported partitions.
        try
        {
            return UnEraseEngine.QueryPartitions();
        }
        catch (Exception)
        {
            return new System.Collections.Generic.List<PartitionData>();
        }
    }

    /// <summary>
    /// 扫描指定分区中已删除的文件
    /// </summary>
    /// <param name="partitionData">分区数据</param>
    /// <param name="deletedRecordsOnly">是否仅扫描已删除记录</param>
    /// <param name="callback">进度回调</param>
    /// <returns>(是否成功, 已删除文件总数, 已删除文件夹总数, 已删除文件列表)</returns>
    public static (bool Success, ulong DeletedFileCount, ulong DeletedFolderCount, System.Collections.Generic.List<UnEraseFileInfo>? Files) ScanPartitionForDeletedFiles(
        PartitionData partitionData,
        bool deletedRecordsOnly = true,
        Eal.UnEraseScanCallback? callback = null)
    {
        // A null partition, a failed open or a failed scan all give the same (false, 0, 0, null)
        // result.
        if (partitionData == null)
            return (false, 0, 0, null);

        // Declared outside the try so the finally block can dispose whatever was opened.
        IPartition? partition = null;
        try
        {
            partition = UnEraseEngine.OpenPartition(partitionData);
            if (partition == null)
                return (false, 0, 0, null);

            // The byte progress is wrapped in UnEraseScanCallbackData with only Progress set. With
            // no callback, null is passed instead of an adapter.
            var success = partition.Scan(
                callback != null ? new ProgressCallback((byte p) => callback(new Eal.UnEraseScanCallbackData { Progress = p })) : null,
                deletedRecordsOnly,
                null);
            if (!success)
                return (false, 0, 0, null);

            ulong deletedFileCount = partition.DeletedFileCount;
            ulong deletedFolderCount = partition.DeletedFolderCount;

            // Only entries flagged IsDeleted are kept, each projected to an UnEraseFileInfo with
            // its full path taken from GetFullPath(true).
            var files = partition.GetFileList(false);
            var fileInfoList = files
                .Where(f => f.IsDeleted)
                .Select(f => new UnEraseFileInfo
                {
                    FullPath = f.GetFullPath(true),
                    Size = f.Size,
                    WriteTime = f.WriteTime,
                    IsDirectory = f.IsDirectory,
                    IsDeleted = f.IsDeleted
                })
                .ToList();

            // The returned list leaves out every entry that IsQualerioInternalFile matches on its
            // full path.
            var filteredFileInfoList = fileInfoList
                .Where(f => !UnEraseFileInfo.IsQualerioInternalFile(f.FullPath))
                .ToList();

            // The same matches are counted by kind so they can be subtracted from the partition's
            // own totals, keeping the counts in line with the filtered list.
            ulong internalFileCount = 0;
            ulong internalFolderCount = 0;
            foreach (var f in fileInfoList)
            {
                if (UnEraseFileInfo.IsQualerioInternalFile(f.FullPath))
                {
                    if (f.IsDirectory)
                        internalFolderCount++;
                    else
                        internalFileCount++;
                }
            }

            // The subtraction is clamped at zero instead of letting the unsigned value wrap. For
            // example, 10 deleted files with 3 internal gives 7, but 10 with 12 internal gives 0.
            var filteredDeletedFileCount = deletedFileCount >= internalFileCount
                ? deletedFileCount - internalFileCount : 0;
            var filteredDeletedFolderCount = deletedFolderCount >= internalFolderCount
                ? deletedFolderCount - internalFolderCount : 0;

            return (true, filteredDeletedFileCount, filteredDeletedFolderCount, filteredFileInfoList);
        }
        finally
        {
            // Runs on every exit, including the early returns and any exception from Scan or
            // GetFileList, which is not caught here and reaches the caller after disposal.
            partition?.Dispose();
        }
    }

    /// <summary>
    /// 安全删除可用空间
    /// </summary>
    /// <param name="volumePath">目标卷路径（如 "C:\\"）</param>
    /// <param name="method">擦除方法</param>
    /// <param name="options">擦除选项</param>
    /// <returns>是否成功</returns>
    public bool WipeFreeSpace(string volumePath, MelsaRa.SafeErase.Function.Core.EraseMethod method = MelsaRa.SafeErase.Function.Core.EraseMethod.Zeros, FreeSpaceWipeOptions? options = null)
    {
        if (string.IsNullOrEmpty(volumePath))
            return false;

        // A trailing separator is added if neither kind is present, so "D:" becomes "D:\" while
        // "D:/" is left as it is.
        var normalizedPath = volumePath;
        if (!normalizedPath.EndsWith("\\") && !normalizedPath.EndsWith("/"))
        {
            normalizedPath += "\\";
        }

        // Only the first character is used to pick the volume, and a non-letter start such as a
        // UNC path returns false.
        var driveLetter = normalizedPath[0];
        if (!char.IsLetter(driveLetter))
            return false;

        // Drives are indexed from zero to count minus one, and a drive with no property or no
        // regions is skipped.
        var driveCount = MelsaRa.SafeErase.Function.Platform.Eal.GetDriveCount();

        for (uint i = 0; i < driveCount; i++)
        {
            var driveProperty = MelsaRa.SafeErase.Function.Platform.Eal.GetDriveProperty(i);
            if (driveProperty == null || driveProperty.Regions == null)
                continue;

            foreach (var region in driveProperty.Regions)
            {
                // The requested letter is upper-cased before the comparison, so "d:\" and "D:\"
                // pick the same region.
                if (region.DriveLetter == char.ToUpper(driveLetter))
                {
                    // A new wiper is built for each matching call and used only once.
                    var freeSpaceWiper = new FreeSpaceWiper(65536);
                    // When options is null, a default FreeSpaceWipeOptions instance is used.
                    var wipeOptions = options ?? new FreeSpaceWipeOptions();
                    // The first matching region decides the result, and progress goes through
                    // OnProgressChanged like the file methods.
                    return freeSpaceWiper.WipeFreeSpace(region, method, wipeOptions, OnProgressChanged);
                }
            }
        }

        // Reached when no region on any drive has the requested letter.
        return false;
    }

    #endregion

    #region IDisposable

    public void Dispose()
    {
        Dispose(true);
        // Finalization is suppressed so a derived class with a finalizer does not run its cleanup
        // twice.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// A derived class overrides this to release its own state. The disposing flag tells whether
    /// the call came from Dispose.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
            }
            // Marked as disposed whether it was called from Dispose or from a finalizer path, so
            // later calls skip the body.
            _disposed = true;
        }
    }

    #endregion
}
