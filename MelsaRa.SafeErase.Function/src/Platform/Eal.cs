using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting.Records;

namespace MelsaRa.SafeErase.Function.Platform
{
    /// <summary>
    /// Erase Abstraction Layer - Main interface for data erasure operations.
    /// Provides device discovery, file operations, and erasure functionality
    /// with WMI-based device enumeration for accurate physical disk and volume detection.
    /// </summary>
    public static class Eal
    {
        #region Device Cache and Initialization

        private static readonly Dictionary<uint, DriveProperty> _driveCache;
        private static readonly Dictionary<Tuple<uint, uint>, RegionProperty> _regionCache;

        /// <summary>
        /// Static constructor to initialize the device cache.
        /// </summary>
        static Eal()
        {
            _driveCache = new Dictionary<uint, DriveProperty>();
            _regionCache = new Dictionary<Tuple<uint, uint>, RegionProperty>();
        }

        /// <summary>
        /// Refreshes the drive cache by enumerating all drives and regions.
        /// Uses WMI-based enumeration for accurate device discovery.
        /// </summary>
        public static void RefreshDrives()
        {
            // Clear existing cache
            _driveCache.Clear();
            // Both caches are emptied before enumeration starts. If enumeration fails part way,
            // they keep only what was added before the failure.
            _regionCache.Clear();

            // Every failure inside is logged and reported through the service callback and never
            // rethrown. Callers cannot tell a failed refresh from a system with no disks.
            try
            {
                // Build volume cache for partition-to-volume matching
                var volumeCache = BuildVolumeCache();

                // Use WMI to get accurate disk and partition information
                var disks = MelsaRa.Shared.Lib.WMI.Disk.GetInstances();

                // Initialize drive cache with WMI data
                foreach (var disk in disks)
                {
                    // A repeated disk number makes Add throw. That ends the whole refresh through
                    // the catch block, leaving the caches partly filled.
                    _driveCache.Add(disk.Number, new DriveProperty
                    {
                        DiskNumber = disk.Number,
                        FileName = $"\\\\.\\PhysicalDrive{disk.Number}",
                        VendorName = string.IsNullOrWhiteSpace(disk.Manufacturer) ? disk.FriendlyName : disk.Manufacturer,
                        SerialNumber = disk.SerialNumber,
                        Revision = disk.FirmwareVersion, // Use FirmwareVersion for Revision
                        Size = (long)disk.Size,
                        Type = DiskManagement.IsSolidStateDrive((int)disk.Number) ? DiskType.SSD : DiskType.Hard,
                        BusType = MapWmiBusType(disk.BusType),
                        Manufacturer = disk.Manufacturer,
                        Model = disk.Model,
                        StorageBusType = (int)disk.BusType,
                        LogicalSectorSize = (int)disk.LogicalSectorSize,
                        UniqueId = disk.UniqueId,
                        LayoutId = !string.IsNullOrEmpty(disk.Guid) ? disk.Guid : disk.Signature != 0 ? disk.Signature.ToString("X8") : string.Empty,
                        Regions = new List<RegionProperty>()
                    });
                }

                // Partitions are read only after all disks have been cached, so every region can
                // find its drive.
                var partitions = MelsaRa.Shared.Lib.WMI.Partition.GetInstances();

                // Get WMI partition information and create regions based on WMI data
                foreach (var partition in partitions)
                {
                    // Skip if partition has no volume in the volume cache
                    if (!volumeCache.ContainsKey(Tuple.Create(partition.DiskNumber, partition.PartitionNumber)))
                        continue;

                    // The key is built from the same disk and partition numbers as the lookup
                    // above, so this indexer cannot miss.
                    var volumeInfo = volumeCache[Tuple.Create(partition.DiskNumber, partition.PartitionNumber)];

                    // Every cached region is classified as Allocated. The offline and indestructible
                    // flags are always false on this path.
                    RegionProperty region = new RegionProperty
                    {
                        Type = RegionType.Allocated,
                        DeviceName = partition.AccessPaths != null && partition.AccessPaths.Count() > 0
                            ? partition.AccessPaths[0]
                            : string.Empty,
                        VolumeName = volumeInfo.VolumePath,
                        Label = volumeInfo.Label,
                        FileSystem = volumeInfo.FileSystemType,
                        DriveLetter = partition.DriveLetter,
                        Start = (long)partition.Offset,
                        Size = (long)partition.Size,
                        RegionId = partition.PartitionNumber,
                        IsActive = partition.IsActive,
                        IsSystem = partition.IsSystem || partition.IsBoot,
                        // WMI doesn't tell; the page file lies in the volume's root.
                        HasPageFile = partition.DriveLetter != 0 && File.Exists($"{partition.DriveLetter}:\\pagefile.sys"),
                        DestructiblyOfflineOnly = false,  // No offline classification available via WMI
                        IsIndestructible = false,  // No immutability data available via WMI
                        Freespace = volumeInfo.FreeBytes
                    };

                    // The same RegionProperty instance goes into both the region cache and the
                    // drive's list, so a change made through one is visible through the other.
                    _regionCache.Add(Tuple.Create(partition.DiskNumber, partition.PartitionNumber), region);

                    // Add to drive regions list
                    _driveCache[partition.DiskNumber].Regions.Add(region);
                }
            }
            catch (Exception ex)
            {
                // Logging and graceful degradation - don't throw exceptions
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex,
                    "RefreshDrives failed during drive/partition enumeration");

                // Notify service callback if available
                ServiceInterface.CallServiceCallback(
                    ServiceInterface.ServiceAction.Logging,
                    0,
                    $"RefreshDrives error: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a comprehensive volume cache using WMI Partition and Volume information.
        /// </summary>
        private static Dictionary<Tuple<uint, uint>, VolumeInfo> BuildVolumeCache()
        {
            // The key is (disk number, partition number), matching the region-cache key used in
            // RefreshDrives.
            var volumeCache = new Dictionary<Tuple<uint, uint>, VolumeInfo>();

            try
            {
                // Use WMI to get volume information
                var partitionToVolumes = MelsaRa.Shared.Lib.WMI.PartitionToVolume.GetInstances();

                // One entry per partition-to-volume association. Each one is turned back into full
                // partition and volume objects.
                foreach (var pToV in partitionToVolumes)
                {
                    var partition = new MelsaRa.Shared.Lib.WMI.Partition(pToV.Partition);
                    var volume = new MelsaRa.Shared.Lib.WMI.Volume(pToV.Volume);

                    // A second association for the same partition makes Add throw. The catch block
                    // then returns whatever was collected up to that point.
                    volumeCache.Add(Tuple.Create(partition.DiskNumber, partition.PartitionNumber), new VolumeInfo
                    {
                        VolumePath = volume.Path0,
                        FileSystemType = volume.FileSystem,
                        VolumeSerialNumber = volume.UniqueId,
                        TotalBytes = (long)volume.Size,
                        FreeBytes = (long)volume.SizeRemaining,
                        BytesPerSector = 0,
                        SectorsPerCluster = 0,
                        TotalClusters = 0,
                        FreeClusters = 0,
                        Label = volume.FileSystemLabel,
                        StartingOffset = (long)partition.Offset
                    });
                }
            }
            catch (Exception ex)
            {
                // Logging and graceful degradation
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex,
                    "BuildVolumeCache failed during WMI query");
                // On a failed query, the partly built cache is returned rather than an exception,
                // so RefreshDrives continues with fewer regions.
                return volumeCache;
            }

            return volumeCache;
        }

        /// <summary>
        /// Maps WMI BusType values to the BusType enum expected by Eal.
        /// </summary>
        private static BusType MapWmiBusType(MelsaRa.Shared.Lib.WMI.Disk.BusTypeValues wmiBusType)
        {
            // Only USB, SD, MMC and file-backed virtual keep their own values. Unknown and
            // converged-infrastructure become Unknown, and every other bus becomes Legacy.
            return wmiBusType switch
            {
                MelsaRa.Shared.Lib.WMI.Disk.BusTypeValues.USB => BusType.USB,
                MelsaRa.Shared.Lib.WMI.Disk.BusTypeValues.SdBus => BusType.Sd,
                MelsaRa.Shared.Lib.WMI.Disk.BusTypeValues.MultimediaCard => BusType.Mmc,
                MelsaRa.Shared.Lib.WMI.Disk.BusTypeValues.FileBackedVirtual => BusType.FileBackedVirtual,
                MelsaRa.Shared.Lib.WMI.Disk.BusTypeValues.Unknown or
                MelsaRa.Shared.Lib.WMI.Disk.BusTypeValues.ConvergedInfrastructure => BusType.Unknown,
                _ => BusType.Legacy // Covers SCSI, ATAPI, ATA, IDE, IEEE1394, SATA, NVMe, etc.
            };
        }

        #endregion

        #region Core API Methods

        /// <summary>
        /// Gets all drive properties from the cached device information.
        /// </summary>
        /// <returns>Array of drive properties.</returns>
        public static DriveProperty[] GetAllDriveProperties()
        {
            try
            {
                // Return drives in stable numeric order (driveId = PhysicalDrive index)
                return _driveCache.Values.OrderBy(driveProperty => driveProperty.DiskNumber).ToArray();
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex,
                    "GetAllDriveProperties failed");
                return Array.Empty<DriveProperty>();
            }
        }

        /// <summary>
        /// Gets the total count of managed physical drives.
        /// </summary>
        /// <returns>Number of drives.</returns>
        public static uint GetDriveCount()
        {
            try
            {
                // Counts only drives currently cached. Drives added later by the GetDriveProperty
                // fallback are included as well.
                return (uint)_driveCache.Count;
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex,
                    "GetDriveCount failed");
                return 0;
            }
        }

        /// <summary>
        /// Gets the number of regions within a specific drive.
        /// </summary>
        /// <param name="driveId">Drive identifier.</param>
        /// <returns>Number of regions in the drive.</returns>
        public static uint GetDriveRegionsCount(uint driveId)
        {
            try
            {
                // Scans every cached region key. A drive that is absent or has no volume-bearing
                // partitions yields 0.
                int count = _regionCache.Keys.Count(k => k.Item1 == driveId);
                return (uint)count;
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex,
                    $"GetDriveRegionsCount failed for driveId: {driveId}");
                return 0;
            }
        }

        /// <summary>
        /// Gets drive properties by drive index.
        /// Uses the cache first and falls back to the Core drive layer.
        /// </summary>
        /// <param name="driveIndex">PhysicalDrive number (0, 1, 2, etc.).</param>
        /// <returns>Drive information or an empty instance if not found.</returns>
        public static DriveProperty GetDriveProperty(uint driveIndex)
        {
            try
            {
                // Return from cache if available
                if (_driveCache.TryGetValue(driveIndex, out var cachedDrive))
                    return cachedDrive;

                // Not cached, query the drive core
                var driveInfo = GetDriveInfoFromCore(driveIndex);
                if (driveInfo != null)
                {
                    // The fallback result has an empty Regions list, because regions are filled
                    // only by RefreshDrives.
                    var drive = ConvertToDriveProperty(driveInfo, driveIndex);
                    // The fallback result is cached, so later calls skip the device query until
                    // RefreshDrives clears the cache.
                    _driveCache[driveIndex] = drive;
                    return drive;
                }

                // An unknown drive yields an empty DriveProperty (disk number 0, size 0) rather
                // than null.
                return new DriveProperty();
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex,
                    $"GetDriveProperty failed for driveIndex: {driveIndex}");
                return new DriveProperty();
            }
        }

        /// <summary>
        /// Gets region properties by drive and region number.
        /// </summary>
        /// <param name="driveId">Drive identifier.</param>
        /// <param name="regionNumber">Region number.</param>
        /// <returns>Region information or null if not found.</returns>
        public static RegionProperty GetRegionProperty(uint driveId, uint regionNumber)
        {
            try
            {
                var key = Tuple.Create(driveId, regionNumber);
                // Return from cache only
                if (_regionCache.TryGetValue(key, out var cachedRegion))
                    return cachedRegion;

                return null;
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex,
                    $"GetRegionProperty failed for driveId: {driveId}, regionNumber: {regionNumber}");
                return null;
            }
        }

        /// <summary>
        /// Gets drive information using the Core drive layer.
        /// </summary>
        /// <param name="diskNumber">Physical drive number.</param>
        /// <returns>DriveInfo structure with basic drive information.</returns>
        private static MelsaRa.SafeErase.Function.Core.DriveInfo GetDriveInfoFromCore(uint diskNumber)
        {
            try
            {
                // The device path uses the same PhysicalDriveN form that RefreshDrives stores in
                // FileName.
                var driveInfo = new MelsaRa.SafeErase.Function.Core.DriveInfo
                {
                    DiskNumber = diskNumber,
                    DevicePath = $"\\\\.\\PhysicalDrive{diskNumber}"
                };

                // Get vendor and bus type information using storage device properties
                var deviceProps = DiskManagement.GetStorageDeviceProperties((int)diskNumber);
                if (deviceProps != null)
                {
                    // Blank identity fields get a numbered placeholder padded to three digits. For
                    // disk 7 this gives Unknown-007, SERIAL-007 and REV-007.
                    driveInfo.Vendor = !string.IsNullOrWhiteSpace(deviceProps.VendorName) ? deviceProps.VendorName : $"Unknown-{diskNumber:D3}";
                    driveInfo.SerialNumber = !string.IsNullOrWhiteSpace(deviceProps.SerialNumber) ? deviceProps.SerialNumber : $"SERIAL-{diskNumber:D3}";
                    driveInfo.Revision = !string.IsNullOrWhiteSpace(deviceProps.Revision) ? deviceProps.Revision : $"REV-{diskNumber:D3}";
                    driveInfo.BusType = deviceProps.BusType;
                }
                else
                {
                    // Without storage device properties, the disk is treated as not found and no
                    // size or SSD query is made.
                    return null;
                }

                // Get drive size
                driveInfo.Size = DiskManagement.GetDriveSize((int)diskNumber);

                // Determine if it's an SSD
                driveInfo.IsSSD = DiskManagement.IsSolidStateDrive((int)diskNumber);

                return driveInfo;
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex,
                    $"GetDriveInfoFromCore failed for diskNumber: {diskNumber}");
                return null;
            }
        }

        /// <summary>
        /// Converts DriveInfo to DriveProperty for compatibility.
        /// </summary>
        private static DriveProperty ConvertToDriveProperty(MelsaRa.SafeErase.Function.Core.DriveInfo driveInfo, uint diskNumber)
        {
            var driveProperty = new DriveProperty
            {
                DiskNumber = diskNumber,
                FileName = driveInfo.DevicePath,
                VendorName = driveInfo.Vendor,
                SerialNumber = driveInfo.SerialNumber,
                Revision = driveInfo.Revision,
                Size = driveInfo.Size,
                Type = driveInfo.IsSSD ? DiskType.SSD : DiskType.Hard,
                BusType = MapStorageBusType(driveInfo.BusType),
                StorageBusType = driveInfo.BusType,
                Regions = new List<RegionProperty>() // Will be populated separately
            };

            return driveProperty;
        }

        /// <summary>
        /// Maps STORAGE_BUS_TYPE enum to BusType enum.
        /// </summary>
        private static BusType MapStorageBusType(int storageBusType)
        {
            // Takes the raw storage bus type number from the device properties. Any value not
            // listed here maps to Legacy, just as in the WMI mapping.
            return storageBusType switch
            {
                7 => BusType.USB,         // BusTypeUsb
                12 => BusType.Sd,          // BusTypeSd
                13 => BusType.Mmc,         // BusTypeMmc
                15 => BusType.FileBackedVirtual, // BusTypeFileBackedVirtual
                0 => BusType.Unknown,      // BusTypeUnknown
                _ => BusType.Legacy,       // All other types
            };
        }

        /// <summary>
        /// Analyzes a list of files or directories to determine total size and item count.
        /// </summary>
        /// <param name="list">Array of file or directory paths to analyze.</param>
        /// <param name="callback">Callback function for analysis progress reporting.</param>
        /// <returns>True if analysis was successful.</returns>
        /// <summary>
        /// Takes the links (symbolic links, junctions) out of a folder before it is wiped: followed,
        /// what they lead to is erased as well; otherwise only the link is removed. Each is reported
        /// as a finished item with its target. False when one could not be handled.
        /// </summary>
        private static bool ProcessLinksInFolder(string folder, EraseMethod method, bool followLinks, int currentItem, int totalItems, ListCallback callback)
        {
            var success = true;
            // The enumeration does not descend into links, so each one is met once, in its own folder.
            var links = new DirectoryInfo(folder).EnumerateFileSystemInfos("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 })
                .Where(entry => entry.LinkTarget != null).ToList();
            foreach (var link in links)
            {
                string target = link.ResolveLinkTarget(false)?.FullName ?? link.LinkTarget!;
                bool done;
                try
                {
                    done = !followLinks
                        || (Directory.Exists(target) ? SafeErase.Function.Core.SafeEraseCore.WipeDirectory(target, method, null)
                            : !File.Exists(target) || SafeErase.Function.Core.SafeEraseCore.WipeFile(target, method));
                    link.Delete();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex, $"RunList: Failed to process link: {link.FullName}");
                    done = false;
                }
                success &= done;
                callback?.Invoke(new ListEraseCallbackData
                {
                    ProcessStep = ListEraseProcessingStep.Erase,
                    ItemName = link.FullName,
                    ItemCurrent = currentItem,
                    ItemTotal = totalItems,
                    IsItemFound = true,
                    IsItemDone = done,
                    IsErrorOccurred = !done,
                    Outcome = followLinks ? EraseOutcome.LinkFollowed : EraseOutcome.LinkRemoved,
                    LinkTarget = target
                });
            }
            return success;
        }

        /// <summary>
        /// Asks the user (ServiceInterface._userPrompt) before a file is moved over one in the target,
        /// or a read-only or system file is moved; false when the answer is to leave the file.
        /// </summary>
        private static bool MayMove(string source, string destination, ref bool allowAlways)
        {
            var attributes = File.GetAttributes(source);
            NativeMethods.ESafeErasePrompt? reason = File.Exists(destination) ? NativeMethods.ESafeErasePrompt.sepSecuremoveFileExisting
                : attributes.HasFlag(FileAttributes.ReadOnly) ? NativeMethods.ESafeErasePrompt.sepSecuremoveReadonly
                : attributes.HasFlag(FileAttributes.System) ? NativeMethods.ESafeErasePrompt.sepSecuremoveSystemfile
                : null;
            if (reason == null || allowAlways || ServiceInterface._userPrompt == null)
                return true;

            var answer = ServiceInterface._userPrompt(new NativeMethods.PROMPT_CALLBACK
            {
                iPromptReason = reason.Value,
                szFilepath = reason == NativeMethods.ESafeErasePrompt.sepSecuremoveFileExisting ? destination : source
            });
            allowAlways = answer == NativeMethods.ESafeErasePromptAnswer.sepaAllowAllways;
            // A prompt handler that does not answer this reason (sepaUnknown) leaves the move as it was.
            return answer != NativeMethods.ESafeErasePromptAnswer.sepaIgnore;
        }

        public static bool AnalyzeList(string[] list, ListCallback callback)
        {
            // An empty list counts as a failed analysis. A null list throws here instead of
            // returning.
            if (list.Length == 0)
                return false;

            long totalSize = 0;
            int totalItems = 0;

            foreach (var itemPath in list)
            {
                var trimmedPath = itemPath?.Trim();
                // Null or whitespace-only entries are skipped and add nothing to the totals.
                if (string.IsNullOrEmpty(trimmedPath))
                    continue;

                try
                {
                    if (Directory.Exists(trimmedPath))
                    {
                        // It's a directory, analyze it
                        var directoryInfo = new DirectoryInfo(trimmedPath);
                        // Enumerates the whole tree at once. One unreadable subfolder makes the
                        // call throw, and the catch block below drops the entire directory from
                        // the totals.
                        var files = directoryInfo.GetFiles("*", SearchOption.AllDirectories);

                        foreach (var file in files)
                        {
                            // A directory counts each contained file as one item. The directory
                            // itself is not counted.
                            totalSize += file.Length;
                            totalItems++;
                            ReportFoundItem(callback, file.FullName, file.Length);
                        }
                    }
                    else if (File.Exists(trimmedPath))
                    {
                        // It's a file, add its size
                        var fileInfo = new FileInfo(trimmedPath);
                        totalSize += fileInfo.Length;
                        totalItems++;
                        ReportFoundItem(callback, trimmedPath, fileInfo.Length);
                    }
                }
                catch (Exception ex)
                {
                    // A path that fails is logged and skipped. Analysis continues with the next
                    // entry.
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex, $"AnalyzeList: Failed to analyze path: {trimmedPath}");
                }
            }

            // Call callback with analysis results
            if (callback != null)
            {
                var callbackData = new ListEraseCallbackData
                {
                    ProcessStep = ListEraseProcessingStep.EnumComplete,
                    IsStepChange = true,
                    TotalBytesAnalyze = totalSize,
                    ItemTotal = totalItems,
                    Progress = 100
                };
                // Raised once at the end, after the found items. Its return value is ignored.
                callback(callbackData);
            }

            // True once the list is non-empty, even if every path was missing or failed.
            return true;
        }

        /// <summary>
        /// Tells the caller of an analysis about one object that an erase would take.
        /// </summary>
        private static void ReportFoundItem(ListCallback callback, string path, long size)
        {
            callback?.Invoke(new ListEraseCallbackData
            {
                ProcessStep = ListEraseProcessingStep.Enum,
                IsItemFound = true,
                ItemName = path,
                ItemDoneSize = size
            });
        }

        /// <summary>
        /// Runs erase operations on a list of files or directories.
        /// </summary>
        /// <param name="list">Array of file or directory paths to erase.</param>
        /// <param name="method">Erase method to use.</param>
        /// <param name="analyzeOnly">If true, only analyzes the list without erasing.</param>
        /// <param name="callback">Callback function for erase progress reporting.</param>
        /// <returns>True if operations were successful.</returns>
        public static bool RunList(string[] list, EraseMethod method, bool analyzeOnly, ListCallback callback, bool followLinks = false)
        {
            // Analysis is checked before the empty-list test, so the empty-list rule of
            // AnalyzeList applies in this case.
            if (analyzeOnly)
            {
                return AnalyzeList(list, callback);
            }

            if (list.Length == 0)
                return false;

            // Process each item in the list
            var core = new SafeEraseCore();
            int currentItem = 0;
            // Counts every entry, blank ones included, while currentItem skips blanks. With three
            // entries of which one is blank, ItemCurrent ends at 2 while ItemTotal stays 3.
            int totalItems = list.Length;
            var success = true;
            // Set once a callback answers false: the items after it are left as they are.
            bool stopped = false;
            // A file's or a folder's progress, as the current item of the list.
            EraseProgressCallback itemProgress = data =>
            {
                var cbData = new ListEraseCallbackData
                {
                    ProcessStep = ListEraseProcessingStep.Erase,
                    ItemName = data.ItemName,
                    ItemCurrent = currentItem,
                    ItemTotal = totalItems,
                    PassCurrent = data.PassCurrent,
                    PassTotal = data.PassTotal,
                    Progress = data.Progress,
                    IsItemFound = true,
                    IsItemDone = data.IsItemDone,
                    ItemDoneSize = data.ItemDoneSize,
                    IsErrorOccurred = data.IsError,
                    Win32Error = (uint)data.Win32Error
                };
                // With no callback the erase continues. Otherwise the caller's return value decides
                // whether to go on, with this item and the rest.
                bool go = callback?.Invoke(cbData) ?? true;
                stopped |= !go;
                return go;
            };

            // Call start callback
            callback?.Invoke(new ListEraseCallbackData
            {
                ProcessStep = ListEraseProcessingStep.RunStart,
                IsStepChange = true,
                ItemTotal = totalItems
            });

            foreach (var item in list)
            {
                if (stopped)
                    break;
                var trimmedPath = item?.Trim();
                if (string.IsNullOrEmpty(trimmedPath))
                    continue;

                currentItem++;

                try
                {
                    // A path that is neither an existing directory nor an existing file leaves
                    // this false and marks the whole run as failed.
                    bool itemSuccess = false;

                    if (Directory.Exists(trimmedPath))
                    {
                        // The links inside are handled first, so the wipe below never overwrites what they lead to.
                        bool linksHandled = ProcessLinksInFolder(trimmedPath, method, followLinks, currentItem, totalItems, callback);
                        // Erase directory
                        itemSuccess = SafeErase.Function.Core.SafeEraseCore.WipeDirectory(trimmedPath, method, itemProgress);
                        itemSuccess &= linksHandled;
                    }
                    else if (File.Exists(trimmedPath))
                    {
                        // Erase file
                        itemSuccess = SafeErase.Function.Core.SafeEraseCore.WipeFile(trimmedPath, method, itemProgress);
                    }

                    // One failed item does not stop the run. The remaining items are still
                    // processed and the overall result becomes false.
                    if (!itemSuccess)
                        success = false;
                }
                catch (Exception ex)
                {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex, $"RunList: Failed to process item: {trimmedPath}");
                    // An exception counts as a failed item but does not end the loop.
                    success = false;
                }
            }

            // Call completion callback
            callback?.Invoke(new ListEraseCallbackData
            {
                ProcessStep = ListEraseProcessingStep.RunComplete,
                IsStepChange = true,
                Progress = 100
            });

            return success;
        }

        /// <summary>
        /// Processes files in the Recycle Bin folders.
        /// </summary>
        /// <param name="userSid">User SID for filtering (optional, can be null).</param>
        /// <param name="method">Erase method for removing files.</param>
        /// <param name="analyzeOnly">If true, only analyzes the files without erasing.</param>
        /// <param name="callback">Callback function for progress reporting.</param>
        /// <returns>True if operations were successful.</returns>
        public static bool ProcessTrash(string userSid, EraseMethod method, bool analyzeOnly, ListCallback callback)
        {
            // Get the list of trash files by calling ListTrashFiles with drivesOnly = false
            string[] trashFiles = ListTrashFiles(userSid, false);

            // An empty Recycle Bin counts as success, whereas RunList treats an empty list as
            // failure.
            if (trashFiles.Length == 0)
                return true; // Nothing to process

            // Use the RunList method to process the trash files
            return RunList(trashFiles, method, analyzeOnly, callback);
        }

        /// <summary>
        /// Moves files to a target directory and then erases the original files securely.
        /// </summary>
        /// <param name="list">Array of file or directory paths to move and erase.</param>
        /// <param name="target">Target directory path where files should be moved.</param>
        /// <param name="method">Erase method to use for the original files.</param>
        /// <param name="callback">Callback function for move progress reporting.</param>
        /// <returns>True if operations were successful.</returns>
        public static bool MoveFiles(string[] list, string target, EraseMethod method, MoveCallback callback)
        {
            // The target is created before the list is checked, so an empty list still leaves the
            // directory behind.
            if (!Directory.Exists(target))
            {
                try
                {
                    Directory.CreateDirectory(target);
                }
                catch (Exception ex)
                {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex, $"MoveFiles: Failed to create target directory: {target}");
                    return false;
                }
            }

            // An empty list returns false without raising any callbacks.
            if (list.Length == 0)
                return false;

            // Process each item in the list
            var core = new SafeEraseCore();
            int currentItem = 0;
            int totalItems = list.Length;
            var success = true;
            bool allowAlways = false;
            // Set once a callback answers false: the items after it are left as they are.
            bool stopped = false;
            // A file's or a folder's wipe, reported as the current item of the move.
            EraseProgressCallback itemProgress = data =>
            {
                var cbData = new ListMoveCallbackData
                {
                    ProcessStep = ListMoveProcessingStep.Move,
                    ItemCurrent = currentItem,
                    ItemTotal = totalItems,
                    PassCurrent = data.PassCurrent,
                    PassTotal = data.PassTotal,
                    Progress = data.Progress,
                    // A wiped original is reported as moved, by its name.
                    IsItemDone = data.IsItemDone,
                    ItemDoneName = data.ItemName,
                    ItemDoneSize = data.ItemDoneSize,
                    IsErrorOccurred = data.IsError,
                    Win32Error = (uint)data.Win32Error
                };
                // With no callback the wipe continues. Otherwise the caller's return value decides
                // whether to go on, with this item and the rest.
                bool go = callback?.Invoke(cbData) ?? true;
                stopped |= !go;
                return go;
            };

            // Call start callback
            callback?.Invoke(new ListMoveCallbackData
            {
                ProcessStep = ListMoveProcessingStep.RunStart,
                IsStepChange = true,
                ItemTotal = totalItems
            });

            foreach (var item in list)
            {
                if (stopped)
                    break;
                var trimmedPath = item.Trim();
                if (string.IsNullOrEmpty(trimmedPath))
                    continue;

                currentItem++;

                try
                {
                    if (File.Exists(trimmedPath))
                    {
                        // Move file to target and then erase original
                        var fileName = Path.GetFileName(trimmedPath);
                        // Files from different source folders that share a name land on the same
                        // target path, and the later copy overwrites the earlier one.
                        var newFilePath = Path.Combine(target, fileName);
                        if (!MayMove(trimmedPath, newFilePath, ref allowAlways))
                            continue;

                        // Copy file to target (overwrite if exists)
                        File.Copy(trimmedPath, newFilePath, true);

                        // Now erase the original file securely
                        if (!SafeErase.Function.Core.SafeEraseCore.WipeFile(trimmedPath, method, itemProgress))
                        {
                            success = false;
                        }
                    }
                    else if (Directory.Exists(trimmedPath))
                    {
                        // Move all files in directory to target and then erase original directory
                        var sourceDirInfo = new DirectoryInfo(trimmedPath);
                        // The copied tree is placed under the target in a folder named after the
                        // source directory.
                        var targetDirPath = Path.Combine(target, sourceDirInfo.Name);

                        // Copy all contents to target
                        CopyDirectory(trimmedPath, targetDirPath);

                        // Now erase the original directory securely
                        if (!SafeErase.Function.Core.SafeEraseCore.WipeDirectory(trimmedPath, method, itemProgress))
                        {
                            success = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex, $"MoveFiles: Failed to process item: {trimmedPath}");
                    success = false;
                }
            }

            // Call completion callback
            callback?.Invoke(new ListMoveCallbackData
            {
                ProcessStep = ListMoveProcessingStep.RunComplete,
                IsStepChange = true,
                Progress = 100
            });

            return success;
        }

        /// <summary>
        /// Helper method to copy a directory recursively.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destDir)
        {
            // Set when an entry could not be copied; the folder then counts as not copied, so its
            // original is not wiped.
            bool failed = false;
            try
            {
                // Creating a folder that already exists is allowed, so copying into an existing
                // tree merges with it.
                Directory.CreateDirectory(destDir);

                // Copy files
                foreach (string file in Directory.GetFiles(sourceDir))
                {
                    try
                    {
                        string fileName = Path.GetFileName(file);
                        // Overwrites any file of the same name already in the destination.
                        File.Copy(file, Path.Combine(destDir, fileName), true);
                    }
                    catch (Exception ex)
                    {
                        MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex, $"CopyDirectory: Failed to copy file: {file}");
                        failed = true;
                    }
                }

                // Copy subdirectories
                foreach (string subDir in Directory.GetDirectories(sourceDir))
                {
                    try
                    {
                        string subDirName = new DirectoryInfo(subDir).Name;
                        // Recurses into each subfolder. A failure there is logged and the
                        // remaining siblings are still copied.
                        CopyDirectory(subDir, Path.Combine(destDir, subDirName));
                    }
                    catch (Exception ex)
                    {
                        MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex, $"CopyDirectory: Failed to copy directory: {subDir}");
                        failed = true;
                    }
                }
                if (failed)
                    throw new IOException($"Not everything in {sourceDir} could be copied to {destDir}");
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex, $"CopyDirectory: Failed to process sourceDir: {sourceDir} to destDir: {destDir}");
                // Rethrown: creating the destination or listing the source failed, or an entry
                // above could not be copied (after the others were).
                throw;
            }
        }

        /// <summary>
        /// Erases an entire disk with the specified method.
        /// </summary>
        /// <param name="driveId">Drive identifier to erase.</param>
        /// <param name="method">Erase method to use.</param>
        /// <param name="analyzeOnly">If true, only analyzes the disk without erasing.</param>
        /// <param name="callback">Callback function for progress reporting.</param>
        /// <param name="cancellationToken">Cancellation token to stop the erase operation.</param>
        /// <returns>True if operation was successful.</returns>
        public static bool EraseDisk(uint driveId, EraseMethod method, bool analyzeOnly, DiskCallback callback, System.Threading.CancellationToken cancellationToken = default)
        {
            // An unknown drive comes back as an empty DriveProperty, without a device name.
            var drive = GetDriveProperty(driveId);
            if (drive == null || string.IsNullOrEmpty(drive.FileName))
                return false;

            // Analysis touches nothing on the disk and reports the cached size as both the total
            // and the finished state.
            if (analyzeOnly)
            {
                callback?.Invoke(new DiskEraseCallbackData
                {
                    DiskId = (int)driveId,
                    TotalBytesAnalyze = drive.Size > long.MaxValue ? long.MaxValue : drive.Size,
                    Progress = 100,
                    Done = true
                });
                return true;
            }

            // Declared outside the try block so the finally clause can dispose it on every exit,
            // including cancellation and write failure.
            FileStream? driveHandle = null;
            try
            {
                // Clear existing partition table first
                DiskManagement.ClearDisk(driveId);

                // The false argument asks for a writable handle. A null result ends the erase
                // before any callback is raised.
                driveHandle = DiskManagement.OpenPhysicalDrive(driveId, false); // Writable handle for actual wiping
                if (driveHandle == null)
                    return false;

                callback?.Invoke(new DiskEraseCallbackData
                {
                    DiskId = (int)driveId,
                    SectorTotal = drive.Size / ErasureRecordCollector.EngineSectorSize,
                    Progress = 0
                });

                // Create fill methods for the specified erase method
                var fillMethods = EraseMethodFactory.CreateFillMethods(method);
                // Each write covers at most 64 KB. The last chunk of a pass is cut down to the
                // bytes remaining on the disk.
                var buffer = new byte[65536]; // 64KB buffer
                var totalBytes = drive.Size;

                for (int passIndex = 0; passIndex < fillMethods.Count; passIndex++)
                {
                    var fillMethod = fillMethods[passIndex];
                    long sectorsProcessed = 0;
                    long totalSectors = drive.Size / ErasureRecordCollector.EngineSectorSize;
                    int lastReportedProgress = -1;

                    for (long currentByte = 0; currentByte < totalBytes; currentByte += buffer.Length)
                    {
                        // Cancellation is checked before every chunk, so a request takes effect
                        // within one 64 KB write. The handle is still released in finally.
                        if (cancellationToken.IsCancellationRequested)
                            return false;

                        // Example: with a 1,000,000-byte disk, the final chunk starts at 983040
                        // and fills only 16960 bytes.
                        int bytesToFill = (int)Math.Min(buffer.Length, totalBytes - currentByte);
                        // The buffer is refilled for every chunk in this loop, whatever the fill
                        // method reports about staying constant.
                        fillMethod.Fill(buffer, 0, bytesToFill);
                        if (!DiskManagement.WriteSectors(driveHandle, buffer.Take(bytesToFill).ToArray(), currentByte))
                        {
                            return false;
                        }

                        // Counts 512-byte sectors, not bytes. A full 64 KB chunk adds 128.
                        sectorsProcessed += bytesToFill / ErasureRecordCollector.EngineSectorSize; // whole drive has 512 bytes per sector on HD

                        // Progress is in tenths of a percent, used only to decide when to call
                        // back. The callback receives the whole percentage computed below.
                        int progress = (int)((sectorsProcessed * 1000.0) / totalSectors);
                        if (callback != null && progress > lastReportedProgress)
                        {
                            lastReportedProgress = progress;
                            var percentage = (int)((sectorsProcessed * 100.0) / totalSectors);
                            if (!callback(new DiskEraseCallbackData
                            {
                                DiskId = (int)driveId,
                                SectorCurrent = sectorsProcessed,
                                SectorTotal = totalSectors,
                                PassCurrent = passIndex + 1,
                                PassTotal = fillMethods.Count,
                                Progress = percentage
                            }))
                            {
                                // A false return from the callback stops the erase with no further
                                // passes and no completion callback.
                                return false;
                            }
                        }
                    }

                    // Flush after each pass
                    DiskManagement.FlushDrive(driveHandle);
                }

                // Sent only after every pass has finished and been flushed.
                callback?.Invoke(new DiskEraseCallbackData
                {
                    DiskId = (int)driveId,
                    Progress = 100,
                    Done = true
                });

                return true;
            }
            finally
            {
                // Runs on every return path inside the try block, including early returns for
                // cancellation and failed writes.
                driveHandle?.Dispose();
            }
        }

        /// <summary>
        /// Erases a specific region (partition) with the specified method.
        /// </summary>
        /// <param name="driveId">Drive identifier.</param>
        /// <param name="regionNumber">Region number to erase.</param>
        /// <param name="method">Erase method to use.</param>
        /// <param name="analyzeOnly">If true, only analyzes the region without erasing.</param>
        /// <param name="callback">Callback function for progress reporting.</param>
        /// <param name="cancellationToken">Cancellation token to stop the erase operation.</param>
        /// <returns>True if operation was successful.</returns>
        public static bool EraseRegion(uint driveId, uint regionNumber, EraseMethod method, bool analyzeOnly, DiskCallback callback, System.Threading.CancellationToken cancellationToken = default)
        {
            var region = GetRegionProperty(driveId, regionNumber);
            if (region == null)
                return false;

            if (analyzeOnly)
            {
                callback?.Invoke(new DiskEraseCallbackData
                {
                    DiskId = (int)driveId,
                    RegionId = (int)regionNumber,
                    TotalBytesAnalyze = region.Size,
                    Progress = 100,
                    Done = true
                });
                return true;
            }

            // If this is a partition, remove it before erasing
            if (region.Type == RegionType.Allocated)
            {
                DiskManagement.RemovePartition(driveId, regionNumber);
            }

            // Opened before the try block. A null handle returns false with no progress callbacks
            // raised.
            FileStream? driveHandle = DiskManagement.OpenPhysicalDrive(driveId, false); // Writable handle for actual erase
            if (driveHandle == null)
                return false;

            try
            {
                // Bytes per sector for this drive
                uint bytesPerSector = 512;

                callback?.Invoke(new DiskEraseCallbackData
                {
                    DiskId = (int)driveId,
                    RegionId = (int)regionNumber,
                    SectorTotal = region.Size / bytesPerSector,
                    TotalBytesErase = region.Size,
                    Progress = 0
                });

                // Create fill methods for the specified erase method
                var fillMethods = EraseMethodFactory.CreateFillMethods(method);

                // Wipe the region data
                var success = WipeDiskRegion(driveHandle, region.Start, region.Size, bytesPerSector, fillMethods, (int)driveId, (int)regionNumber, callback, cancellationToken);

                // The Done callback is raised whatever WipeDiskRegion returned, including after
                // cancellation or a write failure. Callers must read the return value for the
                // outcome.
                callback?.Invoke(new DiskEraseCallbackData
                {
                    DiskId = (int)driveId,
                    RegionId = (int)regionNumber,
                    Progress = 100,
                    Done = true
                });

                return success;
            }
            finally
            {
                // Releases the raw handle on every path once it has been opened.
                driveHandle?.Dispose();
            }
        }

        /// <summary>
        /// Erases free space in a specific region.
        /// </summary>
        /// <param name="param">Parameters for the free space erase operation.</param>
        /// <returns>True if operation was successful.</returns>
        public static bool EraseFreeSpace(EraseFreeSpaceParam param)
        {
            if (param == null)
                return false;

            var region = GetRegionProperty(param.DriveId, param.RegionNumber);
            // Free space can be wiped only on an allocated region that is already in the region
            // cache.
            if (region == null || region.Type != RegionType.Allocated)
                return false;

            // Construct volume path from drive letter or volume name
            string volumePath = string.Empty;
            // A drive letter takes precedence over the volume name. A region with neither is
            // rejected.
            if (region.DriveLetter != 0)
            {
                // The letter is stored as a character code, so 67 becomes "C:".
                volumePath = $"{(char)region.DriveLetter}:";
            }
            else if (!string.IsNullOrEmpty(region.VolumeName))
            {
                volumePath = region.VolumeName;
            }
            else
            {
                return false; // No valid volume path
            }

            // Create the free-space wiper
            var wiper = new FreeSpaceWiper(65536);

            // Map parameters to wiper options
            var wipeOptions = new FreeSpaceWipeOptions
            {
                WipeClusterTips = param.DoClusterTips,
                WipeFileSystemRecords = param.DoFsRecords,
                WipeFreeSpace = param.DoFreeSpace,
                AdvancedWiping = param.AdvancedWiping,
                TrimFreeSpace = OperatingSystem.IsWindows() ? VolumeReTrim.Run : null
            };

            // Create callback adapter to bridge from FreeSpaceWiper to Eal callback signature
            EraseProgressCallback progressCallback = null;
            // Without a caller callback, the wiper receives null and runs without reporting
            // progress.
            if (param.Callback != null)
            {
                progressCallback = (data) => {
                    // Map Core step enum to Eal step enum
                    var step = FreeSpaceWipingCallbackData.MapProcessingStep(data.ProcessStep);
                    var mappedData = new FreeSpaceWipingCallbackData
                    {
                        DiskId = (int)param.DriveId,
                        RegionId = (int)param.RegionNumber,
                        ProcessStep = step,
                        Progress = data.Progress,
                        PassCurrent = data.PassCurrent,
                        PassTotal = data.PassTotal,
                        TotalBytesErase = data.TotalBytesErase,
                        FreeClusterTotalBytesErase = data.TotalBytesErase,
                        FreeFSTotalBytesErase = data.ItemDoneSize
                    };
                    // The caller's return value is passed straight back, so returning false stops
                    // the wiper.
                    return param.Callback(mappedData);
                };
            }

            // Perform the free-space wiping using FreeSpaceWiper
            return wiper.WipeFreeSpace(region, param.Method, wipeOptions, progressCallback);
        }

        /// <summary>
        /// Lists files in trash folders (Recycle Bin equivalent).
        /// </summary>
        /// <param name="userSid">User SID to filter by.</param>
        /// <param name="drivesOnly">If true, only returns drive roots.</param>
        /// <returns>Array of file paths in trash.</returns>
        public static string[] ListTrashFiles(string userSid, bool drivesOnly)
        {
            var fileList = new List<string>();

            try
            {
                // Enumerate the drives
                var driveInfos = System.IO.DriveInfo.GetDrives();

                foreach (var drive in driveInfos)
                {
                    // Only fixed and removable drives are searched. Network, optical and other
                    // drive types never contribute.
                    if (drive.DriveType != System.IO.DriveType.Fixed && drive.DriveType != System.IO.DriveType.Removable)
                        continue; // Skip network/optical drives

                    if (drivesOnly)
                    {
                        // With drivesOnly set, the result lists drive roots such as "C:\" and not
                        // files.
                        fileList.Add(drive.Name);
                    }
                    else
                    {
                        try
                        {
                            var recycleBinPath = Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin");
                            if (Directory.Exists(recycleBinPath))
                            {
                                // If specific SID is provided, filter by it
                                if (!string.IsNullOrEmpty(userSid))
                                {
                                    // A SID limits the search to that user's folder on each drive.
                                    // Drives without that folder contribute nothing.
                                    var userRecyclePath = Path.Combine(recycleBinPath, userSid);
                                    if (Directory.Exists(userRecyclePath))
                                    {
                                        AddRecycleBinFiles(userRecyclePath, fileList);
                                    }
                                }
                                else
                                {
                                    // Scan all user folders in recycle bin
                                    var userFolders = Directory.GetDirectories(recycleBinPath);
                                    foreach (var userFolder in userFolders)
                                    {
                                        AddRecycleBinFiles(userFolder, fileList);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one drive is logged and the remaining drives are still
                            // searched.
                            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex, $"ListTrashFiles: Failed to access recycle bin on drive: {drive.Name}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex, "ListTrashFiles: Failed during drive enumeration");
            }

            // Returns an empty array, never null, when nothing is found or enumeration fails.
            return fileList.ToArray();
        }

        /// <summary>
        /// Recursively adds files from a recycle bin folder to the file list.
        /// </summary>
        /// <param name="recycleBinPath">Path to the recycle bin folder to scan.</param>
        /// <param name="fileList">List to add discovered files to.</param>
        private static void AddRecycleBinFiles(string recycleBinPath, List<string> fileList)
        {
            try
            {
                // Scan all files recursively in the recycle bin
                var allFiles = Directory.GetFiles(recycleBinPath, "*", SearchOption.AllDirectories);
                foreach (var file in allFiles)
                {
                    fileList.Add(file);
                }
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex, $"AddRecycleBinFiles: Failed to enumerate files in: {recycleBinPath}");
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Wipes a disk or partition region using one or more fill methods.
        /// </summary>
        /// <param name="driveHandle">FileStream handle to the drive.</param>
        /// <param name="startOffset">Starting offset in bytes.</param>
        /// <param name="totalSize">Total size to wipe in bytes.</param>
        /// <param name="bytesPerSector">Bytes per sector for alignment.</param>
        /// <param name="fillMethods">List of fill methods to apply sequentially.</param>
        /// <param name="driveId">Drive identifier for progress callback.</param>
        /// <param name="regionId">Region identifier for progress callback.</param>
        /// <param name="callback">Progress callback for UI updates.</param>
        /// <returns>True if wipe was successful.</returns>
        private static bool WipeDiskRegion(FileStream driveHandle, long startOffset, long totalSize, uint bytesPerSector, List<IFillMethod> fillMethods, int driveId, int regionId, DiskCallback? callback, System.Threading.CancellationToken cancellationToken = default)
        {
            // Use 64KB buffer (must be multiple of bytesPerSector for raw disk I/O)
            int configuredBufferSize = 65536;
            // The working buffer holds at least 128 sectors and never less than the configured 64
            // KB. With 512-byte sectors both give 65536; with 4096-byte sectors it grows to
            // 524288.
            int bufferSize = Math.Max(configuredBufferSize, (int)bytesPerSector * 128);
            // Rounds the size down to a whole number of sectors so that every full chunk written
            // to the raw device is a sector multiple. 65536 with 512-byte sectors stays 65536.
            bufferSize = (bufferSize / (int)bytesPerSector) * (int)bytesPerSector; // Align to sector boundary

            var buffer = new byte[bufferSize];
            // The sector total for callbacks. A trailing partial sector, if any, is written but
            // not counted.
            long totalSectors = totalSize / bytesPerSector;

            // Perform passes with the specified methods
            for (int passIndex = 0; passIndex < fillMethods.Count; passIndex++)
            {
                var fillMethod = fillMethods[passIndex];
                // Each pass starts at the region's first byte and writes the same byte range
                // again.
                long currentOffset = startOffset;
                long bytesProcessed = 0;

                // Reset for every pass, so each pass reports its progress again from zero.
                int lastReportedProgress = -1;
                while (bytesProcessed < totalSize)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return false;

                    // Every chunk is a full buffer except possibly the last one. With a
                    // 100000-byte region and a 65536-byte buffer, the first chunk is 65536 bytes
                    // and the second is 34464.
                    int bytesToFill = (int)Math.Min(bufferSize, totalSize - bytesProcessed);

                    // Only fill for the first chunk unless the method says otherwise
                    if (bytesProcessed == 0 || !fillMethod.IsConstantBetweenRuns)
                    {
                        fillMethod.Fill(buffer, 0, bytesToFill);
                    }

                    if (!DiskManagement.WriteSectors(driveHandle, buffer.Take(bytesToFill).ToArray(), currentOffset))
                    {
                        return false;
                    }

                    bytesProcessed += bytesToFill;
                    currentOffset += bytesToFill;

                    // Calculate actual sector position by dividing offset
                    long currentSector = (long)Math.Floor(bytesProcessed / (double)bytesPerSector);
                    // Progress is measured in tenths of a percent (0 to 1000). The callback fires
                    // only when this value rises, which caps it at about a thousand calls per pass
                    // however large the region is.
                    int progress = (int)((currentSector * 1000.0) / totalSectors); // 0-1000 for 0.1% precision
                    if (callback != null && progress > lastReportedProgress)
                    {
                        lastReportedProgress = progress;
                        // The callback itself receives a whole percentage (0 to 100). The finer
                        // per-mille value is used only to throttle calls.
                        int currentPercentage = (int)((currentSector * 100.0) / totalSectors);
                        bool shouldContinue = callback(new DiskEraseCallbackData
                        {
                            DiskId = driveId,
                            RegionId = regionId,
                            SectorCurrent = currentSector,
                            SectorTotal = totalSectors,
                            PassCurrent = passIndex + 1,
                            PassTotal = fillMethods.Count,
                            Progress = currentPercentage
                        });

                        // A false return from the callback abandons the wipe at once and skips the
                        // flush for this pass. The caller still disposes the handle.
                        if (!shouldContinue)
                            return false;
                    }
                }

                // Flush after each pass
                DiskManagement.FlushDrive(driveHandle);
            }

            return true;
        }

        #endregion

        #region Capabilities

        /// <summary>
        /// Gets the maximum number of actions that can be performed in parallel.
        /// </summary>
        public static uint GetMaxActionPossibleOneTime()
        {
            // The limit is the number of logical processors and does not depend on the drives or
            // how busy they are.
            return (uint)Environment.ProcessorCount;
        }
        #endregion

        #region Callback Delegates

        /// <summary>
        /// Callback delegate for file/directory erase operations.
        /// </summary>
        /// <param name="data">Callback data containing operation status.</param>
        /// <returns>True to continue, false to stop operations.</returns>
        public delegate bool ListCallback(ListEraseCallbackData data);

        /// <summary>
        /// Callback delegate for file/directory move operations.
        /// </summary>
        /// <param name="data">Callback data containing operation status.</param>
        /// <returns>True to continue, false to stop operations.</returns>
        public delegate bool MoveCallback(ListMoveCallbackData data);

        /// <summary>
        /// Callback delegate for UnEraseScan operations.
        /// </summary>
        /// <param name="data">Callback data containing operation status.</param>
        /// <returns>True to continue, false to stop operations.</returns>
        public delegate bool UnEraseScanCallback(UnEraseScanCallbackData data);

        /// <summary>
        /// Callback delegate for disk and region erase operations.
        /// </summary>
        /// <param name="data">Callback data containing operation status.</param>
        /// <returns>True to continue, false to stop operations.</returns>
        public delegate bool DiskCallback(DiskEraseCallbackData data);

        /// <summary>
        /// Callback delegate for free space erase operations.
        /// </summary>
        /// <param name="data">Callback data containing operation status.</param>
        /// <returns>True to continue, false to stop operations.</returns>
        public delegate bool FreeSpaceCallback(FreeSpaceWipingCallbackData data);

        #endregion

        #region Callback Data Structures

        /// <summary>
        /// Bitmask flags indicating the current operation being performed.
        /// Matches native SafeErase EALListEraseProcessingStep enumeration exactly.
        /// </summary>
        [Flags]
        public enum ListEraseProcessingStep
        {
            /// <summary>No step being processed.</summary>
            None = 0,
            /// <summary>Sanitization started.</summary>
            RunStart = 0x00000001,
            /// <summary>Sanitization is being processed.</summary>
            Run = 0x00000002,
            /// <summary>Item sanitization completed.</summary>
            RunComplete = 0x00000004,

            /// <summary>Item enumeration started.</summary>
            EnumStart = 0x00000010,
            /// <summary>Item enumeration is being processed.</summary>
            Enum = 0x00000020,
            /// <summary>Item enumeration completed.</summary>
            EnumComplete = 0x00000040,

            /// <summary>Item erase started.</summary>
            EraseStart = 0x00000100,
            /// <summary>Item erase processing item.</summary>
            Erase = 0x00000200,
            /// <summary>Item erase completed.</summary>
            EraseComplete = 0x00000400
        }

        /// <summary>
        /// Bitmask flags indicating the current operation being performed for move operations.
        /// Matches native SafeErase EALListMoveProcessingStep enumeration exactly.
        /// </summary>
        [Flags]
        public enum ListMoveProcessingStep
        {
            /// <summary>No step being processed.</summary>
            None = 0,
            /// <summary>Sanitization started.</summary>
            RunStart = 0x00000001,
            /// <summary>Sanitization is being processed.</summary>
            Run = 0x00000002,
            /// <summary>Item sanitization completed.</summary>
            RunComplete = 0x00000004,

            /// <summary>Item enumeration started.</summary>
            EnumStart = 0x00000010,
            /// <summary>Item enumeration is being processed.</summary>
            Enum = 0x00000020,
            /// <summary>Item enumeration completed.</summary>
            EnumComplete = 0x00000040,

            /// <summary>Item move operation started.</summary>
            MoveStart = 0x00000100,
            /// <summary>Item move processing.</summary>
            Move = 0x00000200,
            /// <summary>Item move operation completed.</summary>
            MoveComplete = 0x00000400
        }

        /// <summary>
        /// Status data structure for file/directory erase operations.
        /// Matches native SafeErase EALListEraseCallbackData with bit-fields removed for C# compatibility.
        /// </summary>
        public struct ListEraseCallbackData
        {
            /// <summary>Whether the last callback call was for checking cancellation only.</summary>
            private bool _checkForCancelOnly;
            /// <summary>Whether the callback call was due to entering a new processing step.</summary>
            private bool _isStepChange;
            /// <summary>Current processing step.</summary>
            private ListEraseProcessingStep _processStep;
            /// <summary>Whether an item has been processed.</summary>
            private bool _isItemDone;
            /// <summary>The session-relative, millisecond timestamp of when an item is processed.</summary>
            private long _itemDoneTime;
            /// <summary>The interval size of item processed.</summary>
            private long _itemDoneSize;
            /// <summary>The total bytes to be analyzed.</summary>
            private long _totalBytesAnalyze;
            /// <summary>The total bytes to be erased.</summary>
            private long _totalBytesErase;
            /// <summary>Whether the item being processed is for erasure.</summary>
            private bool _isItemErase;
            /// <summary>Whether the item(s) exists.</summary>
            private bool _isItemFound;
            /// <summary>Filename of the item being processed.</summary>
            private string _itemName;
            /// <summary>Current item index into a list currently processed.</summary>
            private int _itemCurrent;
            /// <summary>Total item in the list.</summary>
            private int _itemTotal;
            /// <summary>Current pass being processed.</summary>
            private int _passCurrent;
            /// <summary>Total passes to be done.</summary>
            private int _passTotal;
            /// <summary>The estimated remaining time in milliseconds.</summary>
            private int _timeRemaining;
            /// <summary>The progress percentage.</summary>
            private int _progress;
            /// <summary>Whether an error has occurred.</summary>
            private bool _isErrorOccurred;
            /// <summary>SafeErrorCode of last error.</summary>
            private uint _safeEraseError;
            /// <summary>Win32 error code.</summary>
            private uint _win32Error;
            /// <summary>Constructor to initialize data.</summary>
            public ListEraseCallbackData()
            {
                // Declared explicitly so that new ListEraseCallbackData { ... } starts from these
                // values, with ItemName as an empty string. A default(ListEraseCallbackData) skips
                // this constructor and leaves ItemName null.
                _checkForCancelOnly = false;
                _isStepChange = false;
                _processStep = ListEraseProcessingStep.None;
                _isItemDone = false;
                _itemDoneTime = 0;
                _itemDoneSize = 0;
                _totalBytesAnalyze = 0;
                _totalBytesErase = 0;
                _isItemErase = false;
                _isItemFound = false;
                _itemCurrent = 0;
                _itemTotal = 0;
                _passCurrent = 0;
                _passTotal = 0;
                _timeRemaining = 0;
                _progress = 0;
                _isErrorOccurred = false;
                _safeEraseError = 0;
                _win32Error = 0;
                // ItemName is the only field whose default differs from the zero value, and it
                // stays empty unless a caller sets it.
                _itemName = string.Empty;
            }
            /// <summary>Whether the last callback call was for checking cancellation only.</summary>
            public bool CheckForCancelOnly
            {
                readonly get => _checkForCancelOnly;
                set => _checkForCancelOnly = value;
            }
            /// <summary>Whether the callback call was due to entering a new processing step.</summary>
            public bool IsStepChange
            {
                readonly get => _isStepChange;
                set => _isStepChange = value;
            }
            /// <summary>Current processing step.</summary>
            public ListEraseProcessingStep ProcessStep
            {
                readonly get => _processStep;
                set => _processStep = value;
            }
            /// <summary>Whether an item has been processed.</summary>
            public bool IsItemDone
            {
                readonly get => _isItemDone;
                set => _isItemDone = value;
            }
            /// <summary>The session-relative, millisecond timestamp of when an item is processed.</summary>
            public long ItemDoneTime
            {
                readonly get => _itemDoneTime;
                set => _itemDoneTime = value;
            }
            /// <summary>The interval size of item processed.</summary>
            public long ItemDoneSize
            {
                readonly get => _itemDoneSize;
                set => _itemDoneSize = value;
            }
            /// <summary>The total bytes to be analyzed.</summary>
            public long TotalBytesAnalyze
            {
                readonly get => _totalBytesAnalyze;
                set => _totalBytesAnalyze = value;
            }
            /// <summary>The total bytes to be erased.</summary>
            public long TotalBytesErase
            {
                readonly get => _totalBytesErase;
                set => _totalBytesErase = value;
            }
            /// <summary>Whether the item being processed is for erasure.</summary>
            public bool IsItemErase
            {
                readonly get => _isItemErase;
                set => _isItemErase = value;
            }
            /// <summary>Whether the item(s) exists.</summary>
            public bool IsItemFound
            {
                readonly get => _isItemFound;
                set => _isItemFound = value;
            }
            /// <summary>Filename of the item being processed.</summary>
            public string ItemName
            {
                readonly get => _itemName;
                set => _itemName = value;
            }
            /// <summary>Current item index into a list currently processed.</summary>
            public int ItemCurrent
            {
                readonly get => _itemCurrent;
                set => _itemCurrent = value;
            }
            /// <summary>Total item in the list.</summary>
            public int ItemTotal
            {
                readonly get => _itemTotal;
                set => _itemTotal = value;
            }
            /// <summary>Current pass being processed.</summary>
            public int PassCurrent
            {
                readonly get => _passCurrent;
                set => _passCurrent = value;
            }
            /// <summary>Total passes to be done.</summary>
            public int PassTotal
            {
                readonly get => _passTotal;
                set => _passTotal = value;
            }
            /// <summary>The estimated remaining time in milliseconds.</summary>
            public int TimeRemaining
            {
                readonly get => _timeRemaining;
                set => _timeRemaining = value;
            }
            /// <summary>The progress percentage.</summary>
            public int Progress
            {
                readonly get => _progress;
                set => _progress = value;
            }
            /// <summary>Whether an error has occurred.</summary>
            public bool IsErrorOccurred
            {
                readonly get => _isErrorOccurred;
                set => _isErrorOccurred = value;
            }
            /// <summary>SafeErrorCode of last error.</summary>
            public uint SafeEraseError
            {
                readonly get => _safeEraseError;
                set => _safeEraseError = value;
            }
            /// <summary>Win32 error code.</summary>
            public uint Win32Error
            {
                readonly get => _win32Error;
                set => _win32Error = value;
            }
            /// <summary>What became of the item, with IsItemDone.</summary>
            public EraseOutcome Outcome { get; set; }
            /// <summary>The target of the item when it is a link, with IsItemDone.</summary>
            public string LinkTarget { get; set; }
        }

        /// <summary>
        /// Status data structure for file/directory move operations.
        /// Matches native SafeErase EALListMoveCallbackData with bit-fields removed for C# compatibility.
        /// </summary>
        public struct ListMoveCallbackData
        {
            /// <summary>Whether the callback call was due to entering a new processing step.</summary>
            private bool _isStepChange;
            /// <summary>Current processing step.</summary>
            private ListMoveProcessingStep _processStep;
            /// <summary>Whether an item has been processed.</summary>
            private bool _isItemDone;
            /// <summary>The session-relative, millisecond timestamp of when an item is processed.</summary>
            private long _itemDoneTime;
            /// <summary>Starting position within the item file.</summary>
            private long _itemDoneSize;
            /// <summary>Filename of the item being processed.</summary>
            private string _itemDoneName;
            /// <summary>The total bytes to be analyzed.</summary>
            private long _totalBytesAnalyze;
            /// <summary>The total group of bytes to be moved/erased.</summary>
            private long _totalBytesErase;
            /// <summary>Current item index into a list currently processed.</summary>
            private int _itemCurrent;
            /// <summary>Total item in the list.</summary>
            private int _itemTotal;
            /// <summary>Current pass being processed for SafeErase.</summary>
            private int _passCurrent;
            /// <summary>Total passes to be done by SafeErase.</summary>
            private int _passTotal;
            /// <summary>The estimated remaining time in milliseconds.</summary>
            private int _timeRemaining;
            /// <summary>The progress percentage.</summary>
            private int _progress;
            /// <summary>Whether an error has occurred.</summary>
            private bool _isErrorOccurred;
            /// <summary>SafeErrorCode of last error.</summary>
            private uint _safeEraseError;
            /// <summary>Win32 error code.</summary>
            private uint _win32Error;
            /// <summary>Constructor to initialize data.</summary>
            public ListMoveCallbackData()
            {
                // Runs for new ListMoveCallbackData { ... }. A default value skips this
                // constructor and leaves ItemDoneName null.
                _isStepChange = false;
                _processStep = ListMoveProcessingStep.None;
                _isItemDone = false;
                _itemDoneTime = 0;
                _itemDoneSize = 0;
                _totalBytesAnalyze = 0;
                _totalBytesErase = 0;
                _itemCurrent = 0;
                _itemTotal = 0;
                _passCurrent = 0;
                _passTotal = 0;
                _timeRemaining = 0;
                _progress = 0;
                _isErrorOccurred = false;
                _safeEraseError = 0;
                _win32Error = 0;
                // The move data in Eal never sets ItemDoneName, so callbacks receive an empty
                // string.
                _itemDoneName = string.Empty;
            }
            /// <summary>Whether the callback call was due to entering a new processing step.</summary>
            public bool IsStepChange
            {
                readonly get => _isStepChange;
                set => _isStepChange = value;
            }
            /// <summary>Current processing step.</summary>
            public ListMoveProcessingStep ProcessStep
            {
                readonly get => _processStep;
                set => _processStep = value;
            }
            /// <summary>Whether an item has been processed.</summary>
            public bool IsItemDone
            {
                readonly get => _isItemDone;
                set => _isItemDone = value;
            }
            /// <summary>The session-relative, millisecond timestamp of when an item is processed.</summary>
            public long ItemDoneTime
            {
                readonly get => _itemDoneTime;
                set => _itemDoneTime = value;
            }
            /// <summary>Starting position within the item file.</summary>
            public long ItemDoneSize
            {
                readonly get => _itemDoneSize;
                set => _itemDoneSize = value;
            }
            /// <summary>Filename of the item being processed.</summary>
            public string ItemDoneName
            {
                readonly get => _itemDoneName;
                set => _itemDoneName = value;
            }
            /// <summary>The total bytes to be analyzed.</summary>
            public long TotalBytesAnalyze
            {
                readonly get => _totalBytesAnalyze;
                set => _totalBytesAnalyze = value;
            }
            /// <summary>The total group of bytes to be moved/erased.</summary>
            public long TotalBytesErase
            {
                readonly get => _totalBytesErase;
                set => _totalBytesErase = value;
            }
            /// <summary>Current item index into a list currently processed.</summary>
            public int ItemCurrent
            {
                readonly get => _itemCurrent;
                set => _itemCurrent = value;
            }
            /// <summary>Total item in the list.</summary>
            public int ItemTotal
            {
                readonly get => _itemTotal;
                set => _itemTotal = value;
            }
            /// <summary>Current pass being processed for SafeErase.</summary>
            public int PassCurrent
            {
                readonly get => _passCurrent;
                set => _passCurrent = value;
            }
            /// <summary>Total passes to be done by SafeErase.</summary>
            public int PassTotal
            {
                readonly get => _passTotal;
                set => _passTotal = value;
            }
            /// <summary>The estimated remaining time in milliseconds.</summary>
            public int TimeRemaining
            {
                readonly get => _timeRemaining;
                set => _timeRemaining = value;
            }
            /// <summary>The progress percentage.</summary>
            public int Progress
            {
                readonly get => _progress;
                set => _progress = value;
            }
            /// <summary>Whether an error has occurred.</summary>
            public bool IsErrorOccurred
            {
                readonly get => _isErrorOccurred;
                set => _isErrorOccurred = value;
            }
            /// <summary>SafeErrorCode of last error.</summary>
            public uint SafeEraseError
            {
                readonly get => _safeEraseError;
                set => _safeEraseError = value;
            }
            /// <summary>Win32 error code.</summary>
            public uint Win32Error
            {
                readonly get => _win32Error;
                set => _win32Error = value;
            }
        }

        /// <summary>
        /// Status data structure for UnErase scan operations.
        /// </summary>
        public struct UnEraseScanCallbackData
        {
            private int _progress;
            private string _partitionName;
            private string _phase;
            public UnEraseScanCallbackData()
            {
                // Runs for the new form, so PartitionName and Phase start as empty strings rather
                // than null.
                _progress = 0;
                _partitionName = string.Empty;
                _phase = string.Empty;
            }
            /// <summary>The scanning progress percentage (0-100).</summary>
            public int Progress
            {
                readonly get => _progress;
                set => _progress = value;
            }
            /// <summary>The name of the partition being scanned.</summary>
            public string PartitionName
            {
                readonly get => _partitionName;
                set => _partitionName = value;
            }
            /// <summary>The current scanning phase.</summary>
            public string Phase
            {
                readonly get => _phase;
                set => _phase = value;
            }
        }

        /// <summary>
        /// Bitmask flags indicating the current operation being performed for free space wiping operations.
        /// </summary>
        [Flags]
        public enum FreeSpaceWipingProcessingStep
        {
            /// <summary>No step being processed.</summary>
            None = 0,
            /// <summary>Erase started.</summary>
            RunStart = 0x00000001,
            /// <summary>Progress is being reported.</summary>
            Run = 0x00000002,
            /// <summary>Erase completed.</summary>
            RunComplete = 0x00000004,

            /// <summary>The free cluster tip started enumeration.</summary>
            ClusterTipStartEnum = 0x00000010,
            /// <summary>Free cluster tips are being enumerated in a list.</summary>
            ClusterTipEnum = 0x00200000,
            /// <summary>The free cluster tip enumeration is complete.</summary>
            ClusterTipCompleteEnum = 0x00000040,

            /// <summary>The free cluster tip started to be wiped.</summary>
            ClusterTipStartErase = 0x00000020,
            /// <summary>Free cluster tips are being wiped from a list.</summary>
            ClusterTipErase = 0x00100000,
            /// <summary>The free cluster tip erase is complete.</summary>
            ClusterTipCompleteErase = 0x00000080,

            /// <summary>The FAT records started enumeration.</summary>
            FATStartEnum = 0x00000100,
            /// <summary>The FAT records are being enumerated in a list.</summary>
            FATEnum = 0x00800000,
            /// <summary>The FAT enumeration is complete.</summary>
            FATCompleteEnum = 0x00000200,

            /// <summary>The FAT records started to be wiped.</summary>
            FATStartErase = 0x00000400,
            /// <summary>The FAT records are being wiped from a list.</summary>
            FATErase = 0x00400000,
            /// <summary>The FAT erase is complete.</summary>
            FATCompleteErase = 0x00000800,

            /// <summary>The MFT records started enumeration.</summary>
            MFTStartEnum = 0x00001000,
            /// <summary>The MFT records are being enumerated in a list.</summary>
            MFTEnum = 0x02000000,
            /// <summary>The MFT enumeration is complete.</summary>
            MFTCompleteEnum = 0x00002000,

            /// <summary>The MFT records started to be wiped.</summary>
            MFTStartErase = 0x00004000,
            /// <summary>The MFT records are being wiped from a list.</summary>
            MFTErase = 0x01000000,
            /// <summary>The MFT erase is complete.</summary>
            MFTCompleteErase = 0x00008000,

            /// <summary>The Free space records started enumeration.</summary>
            FreeSpaceStartEnum = 0x00010000,
            /// <summary>The Free space records are being enumerated.</summary>
            FreeSpaceEnum = 0x08000000,
            /// <summary>The Free space enumeration is complete.</summary>
            FreeSpaceCompleteEnum = 0x00020000,

            /// <summary>The Free space records started to be wiped.</summary>
            FreeSpaceStartErase = 0x00040000,
            /// <summary>The Free space records are being wiped.</summary>
            FreeSpaceErase = 0x04000000,
            /// <summary>The Free space erase is complete.</summary>
            FreeSpaceCompleteErase = 0x00080000
        }

        /// <summary>
        /// Status data structure for disk and region erase operations.
        /// Matches native SafeErase EALDiskEraseCallbackData with all required fields.
        /// </summary>
        public struct DiskEraseCallbackData
        {
            /// <summary>Disk label or identifier.</summary>
            public int DiskId { get; set; }

            /// <summary>Region label or identifier.</summary>
            public int RegionId { get; set; }

            /// <summary>Current sector being processed.</summary>
            public long SectorCurrent { get; set; }

            /// <summary>Total sectors to process.</summary>
            public long SectorTotal { get; set; }

            /// <summary>Total bytes to be analyzed.</summary>
            public long TotalBytesAnalyze { get; set; }

            /// <summary>Total bytes to be erased.</summary>
            public long TotalBytesErase { get; set; }

            /// <summary>Current pass being processed.</summary>
            public int PassCurrent { get; set; }

            /// <summary>Total passes to be performed.</summary>
            public int PassTotal { get; set; }

            /// <summary>Estimated remaining time in milliseconds.</summary>
            public int TimeRemaining { get; set; }

            /// <summary>Progress percentage (0-100).</summary>
            public int Progress { get; set; }

            /// <summary>Whether an error has occurred.</summary>
            public bool IsErrorOccurred { get; set; }

            /// <summary>Safe erase error code.</summary>
            public uint SafeEraseError { get; set; }

            /// <summary>Win32 error code.</summary>
            public uint Win32Error { get; set; }

            /// <summary>Whether the operation is complete.</summary>
            public bool Done { get; set; }
        }

        /// <summary>
        /// Status data structure for free space erase operations.
        /// Matches native SafeErase EALEraseFreeSpaceCallbackData with all required fields.
        /// </summary>
        public struct FreeSpaceWipingCallbackData
        {
            /// <summary>Disk label or identifier (DX).</summary>
            private int _diskId;

            /// <summary>Region label or identifier (RX).</summary>
            private int _regionId;

            /// <summary>Whether the last callback call was for checking cancellation only.</summary>
            private bool _checkForCancelOnly;

            /// <summary>Whether the callback call was due to entering a new processing step.</summary>
            private bool _isStepChange;

            /// <summary>Current processing step.</summary>
            private FreeSpaceWipingProcessingStep _processStep;

            /// <summary>Cluster tip file name being processed.</summary>
            private string _clusterTipFileName;

            /// <summary>Cluster tip file current file index being processed.</summary>
            private long _clusterTipFileCurrent;

            /// <summary>Cluster tip file total files index being processed.</summary>
            private long _clusterTipFileTotal;

            /// <summary>Free file system records current record being processed.</summary>
            private long _freeFSRecordCurrent;

            /// <summary>Free file system records total records being processed.</summary>
            private long _freeFSRecordTotal;

            /// <summary>File system records total on disk.</summary>
            private long _fsRecordTotal;

            /// <summary>File system records total bytes to be erased.</summary>
            private long _freeFSTotalBytesErase;

            /// <summary>Free cluster current cluster being processed.</summary>
            private long _freeClusterCurrent;

            /// <summary>Free cluster total clusters being processed.</summary>
            private long _freeClusterTotal;

            /// <summary>Free cluster total bytes to be erased.</summary>
            private long _freeClusterTotalBytesErase;

            /// <summary>Free space total bytes to be analyzed.</summary>
            private long _totalBytesAnalyze;

            /// <summary>Free space total bytes to be erased.</summary>
            private long _totalBytesErase;

            /// <summary>Current pass being processed.</summary>
            private int _passCurrent;

            /// <summary>Total passes to be done.</summary>
            private int _passTotal;

            /// <summary>Estimated remaining time in milliseconds.</summary>
            private int _timeRemaining;

            /// <summary>Progress percentage.</summary>
            private int _progress;

            /// <summary>Whether an error has occurred.</summary>
            private bool _isErrorOccurred;

            /// <summary>Safe erase error code.</summary>
            private uint _safeEraseError;

            /// <summary>Win32 error code.</summary>
            private uint _win32Error;

            /// <summary>Constructor to initialize data.</summary>
            /// <summary>
            /// Shadow copies of the volume found before the wiping (null when they were not looked
            /// at) and how many of them were deleted.
            /// </summary>
            public int? ShadowCopiesFound { get; set; }

            public int ShadowCopiesDeleted { get; set; }

            public FreeSpaceWipingCallbackData()
            {
                // Runs for new FreeSpaceWipingCallbackData { ... }. A default value skips this
                // constructor and leaves ClusterTipFileName null.
                _diskId = 0;
                _regionId = 0;
                _checkForCancelOnly = false;
                _isStepChange = false;
                _processStep = FreeSpaceWipingProcessingStep.None;
                _clusterTipFileCurrent = 0;
                _clusterTipFileTotal = 0;
                _freeFSRecordCurrent = 0;
                _freeFSRecordTotal = 0;
                _fsRecordTotal = 0;
                _freeFSTotalBytesErase = 0;
                _freeClusterCurrent = 0;
                _freeClusterTotal = 0;
                _freeClusterTotalBytesErase = 0;
                _totalBytesAnalyze = 0;
                _totalBytesErase = 0;
                _passCurrent = 0;
                _passTotal = 0;
                _timeRemaining = 0;
                _progress = 0;
                _isErrorOccurred = false;
                _safeEraseError = 0;
                _win32Error = 0;
                // ClusterTipFileName is not set by the adapter in EraseFreeSpace, so callbacks
                // receive an empty string.
                _clusterTipFileName = string.Empty;
            }

            /// <summary>Disk label or identifier (DX).</summary>
            public int DiskId
            {
                readonly get => _diskId;
                set => _diskId = value;
            }

            /// <summary>Region label or identifier (RX).</summary>
            public int RegionId
            {
                readonly get => _regionId;
                set => _regionId = value;
            }

            /// <summary>Whether the last callback call was for checking cancellation only.</summary>
            public bool CheckForCancelOnly
            {
                readonly get => _checkForCancelOnly;
                set => _checkForCancelOnly = value;
            }

            /// <summary>Whether the callback call was due to entering a new processing step.</summary>
            public bool IsStepChange
            {
                readonly get => _isStepChange;
                set => _isStepChange = value;
            }

            /// <summary>Current processing step.</summary>
            public FreeSpaceWipingProcessingStep ProcessStep
            {
                readonly get => _processStep;
                set => _processStep = value;
            }

            /// <summary>Cluster tip file name being processed.</summary>
            public string ClusterTipFileName
            {
                readonly get => _clusterTipFileName;
                set => _clusterTipFileName = value;
            }

            /// <summary>Cluster tip file current file index being processed.</summary>
            public long ClusterTipFileCurrent
            {
                readonly get => _clusterTipFileCurrent;
                set => _clusterTipFileCurrent = value;
            }

            /// <summary>Cluster tip file total files index being processed.</summary>
            public long ClusterTipFileTotal
            {
                readonly get => _clusterTipFileTotal;
                set => _clusterTipFileTotal = value;
            }

            /// <summary>Free file system records current record being processed.</summary>
            public long FreeFSRecordCurrent
            {
                readonly get => _freeFSRecordCurrent;
                set => _freeFSRecordCurrent = value;
            }

            /// <summary>Free file system records total records being processed.</summary>
            public long FreeFSRecordTotal
            {
                readonly get => _freeFSRecordTotal;
                set => _freeFSRecordTotal = value;
            }

            /// <summary>File system records total on disk.</summary>
            public long FSRecordTotal
            {
                readonly get => _fsRecordTotal;
                set => _fsRecordTotal = value;
            }

            /// <summary>File system records total bytes to be erased.</summary>
            public long FreeFSTotalBytesErase
            {
                readonly get => _freeFSTotalBytesErase;
                set => _freeFSTotalBytesErase = value;
            }

            /// <summary>Free cluster current cluster being processed.</summary>
            public long FreeClusterCurrent
            {
                readonly get => _freeClusterCurrent;
                set => _freeClusterCurrent = value;
            }

            /// <summary>Free cluster total clusters being processed.</summary>
            public long FreeClusterTotal
            {
                readonly get => _freeClusterTotal;
                set => _freeClusterTotal = value;
            }

            /// <summary>Free cluster total bytes to be erased.</summary>
            public long FreeClusterTotalBytesErase
            {
                readonly get => _freeClusterTotalBytesErase;
                set => _freeClusterTotalBytesErase = value;
            }

            /// <summary>Free space total bytes to be analyzed.</summary>
            public long TotalBytesAnalyze
            {
                readonly get => _totalBytesAnalyze;
                set => _totalBytesAnalyze = value;
            }

            /// <summary>Free space total bytes to be erased.</summary>
            public long TotalBytesErase
            {
                readonly get => _totalBytesErase;
                set => _totalBytesErase = value;
            }

            /// <summary>Current pass being processed.</summary>
            public int PassCurrent
            {
                readonly get => _passCurrent;
                set => _passCurrent = value;
            }

            /// <summary>Total passes to be done.</summary>
            public int PassTotal
            {
                readonly get => _passTotal;
                set => _passTotal = value;
            }

            /// <summary>Estimated remaining time in milliseconds.</summary>
            public int TimeRemaining
            {
                readonly get => _timeRemaining;
                set => _timeRemaining = value;
            }

            /// <summary>Progress percentage.</summary>
            public int Progress
            {
                readonly get => _progress;
                set => _progress = value;
            }

            /// <summary>Whether an error has occurred.</summary>
            public bool IsErrorOccurred
            {
                readonly get => _isErrorOccurred;
                set => _isErrorOccurred = value;
            }

            /// <summary>Safe erase error code.</summary>
            public uint SafeEraseError
            {
                readonly get => _safeEraseError;
                set => _safeEraseError = value;
            }

            /// <summary>Win32 error code.</summary>
            public uint Win32Error
            {
                readonly get => _win32Error;
                set => _win32Error = value;
            }

            /// <summary>
            /// Maps the Core processing step to the Eal (SafeErase) processing step.
            /// </summary>
            public static MelsaRa.SafeErase.Function.Platform.Eal.FreeSpaceWipingProcessingStep
                MapProcessingStep(
                    MelsaRa.SafeErase.Function.Core.EraseProgressData.ProcessingStep step)
            {
                // Only the run and free-space steps have counterparts here. Any other core step,
                // including cluster-tip and record steps, maps to None.
                return step switch
                {
                    MelsaRa.SafeErase.Function.Core.EraseProgressData.ProcessingStep.RunStart
                        => Eal.FreeSpaceWipingProcessingStep.RunStart,

                    MelsaRa.SafeErase.Function.Core.EraseProgressData.ProcessingStep.Run
                        => Eal.FreeSpaceWipingProcessingStep.Run,

                    MelsaRa.SafeErase.Function.Core.EraseProgressData.ProcessingStep.RunComplete
                        => Eal.FreeSpaceWipingProcessingStep.RunComplete,

                    MelsaRa.SafeErase.Function.Core.EraseProgressData.ProcessingStep.FreeSpaceStartErase
                        => Eal.FreeSpaceWipingProcessingStep.FreeSpaceStartErase,

                    MelsaRa.SafeErase.Function.Core.EraseProgressData.ProcessingStep.FreeSpaceErasing
                        => Eal.FreeSpaceWipingProcessingStep.FreeSpaceErase,

                    MelsaRa.SafeErase.Function.Core.EraseProgressData.ProcessingStep.FreeSpaceCompleteErase
                        => Eal.FreeSpaceWipingProcessingStep.FreeSpaceCompleteErase,

                    _ => Eal.FreeSpaceWipingProcessingStep.None
                };
            }
        }

        /// <summary>
        /// Represents information about a physical drive in the system.
        /// Matches the UI expectations for drive enumeration and selection.
        /// WMI-compliant field names and structure.
        /// </summary>
        public class DriveProperty
        {
            /// <summary>File name in PhysicalDriveN format.</summary>
            [Newtonsoft.Json.JsonProperty("FileName")]
            public string FileName { get; set; } = string.Empty;

            /// <summary>PhysicalDrive identifier number from WMI Disk.Number.</summary>
            [Newtonsoft.Json.JsonProperty("DiskNumber")]
            public uint DiskNumber { get; set; }

            /// <summary>Drive manufacturer name (WMI Manufacturer/FriendlyName).</summary>
            [Newtonsoft.Json.JsonProperty("VendorName")]
            public string VendorName { get; set; } = string.Empty;

            /// <summary>Drive serial number from WMI Disk.SerialNumber.</summary>
            [Newtonsoft.Json.JsonProperty("SerialNumber")]
            public string SerialNumber { get; set; } = string.Empty;

            /// <summary>Drive firmware version from WMI Disk.FirmwareVersion.</summary>
            [Newtonsoft.Json.JsonProperty("Revision")]
            public string Revision { get; set; } = string.Empty;

            /// <summary>Drive type classification (HDD/SSD).</summary>
            [Newtonsoft.Json.JsonProperty("Type")]
            public DiskType Type { get; set; }

            /// <summary>Bus technology type from WMI Disk.BusType.</summary>
            [Newtonsoft.Json.JsonProperty("BusType")]
            public BusType BusType { get; set; }

            /// <summary>Total capacity in bytes from WMI Disk.Size.</summary>
            [Newtonsoft.Json.JsonProperty("Size")]
            public long Size { get; set; }

            /// <summary>List of detected regions/partitions from WMI Partition collection.</summary>
            [Newtonsoft.Json.JsonProperty("Manufacturer")]
            public string Manufacturer { get; set; } = string.Empty;

            [Newtonsoft.Json.JsonProperty("Model")]
            public string Model { get; set; } = string.Empty;

            /// <summary>
            /// The raw storage bus type number (STORAGE_BUS_TYPE, as MSFT_Disk.BusType gives it).
            /// </summary>
            [Newtonsoft.Json.JsonProperty("StorageBusType")]
            public int StorageBusType { get; set; }

            [Newtonsoft.Json.JsonProperty("LogicalSectorSize")]
            public int LogicalSectorSize { get; set; }

            /// <summary>
            /// Windows Storage Management's unique ID of the disk.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("UniqueId")]
            public string UniqueId { get; set; } = string.Empty;

            /// <summary>
            /// The partition table's ID: the GPT disk GUID, or the MBR signature in hex.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("LayoutId")]
            public string LayoutId { get; set; } = string.Empty;

            [Newtonsoft.Json.JsonProperty("Regions")]
            public List<RegionProperty> Regions { get; set; } = new List<RegionProperty>();
        }

        /// <summary>
        /// Represents a logical region/partition on a drive.
        /// WMI-compliant field names and structure.
        /// </summary>
        public class RegionProperty
        {
            /// <summary>Region type classification (Allocated/Free).</summary>
            [Newtonsoft.Json.JsonProperty("Type")]
            public RegionType Type { get; set; }

            /// <summary>Device name mapping from WMI Partition.AccessPaths.</summary>
            [Newtonsoft.Json.JsonProperty("DeviceName")]
            public string DeviceName { get; set; } = string.Empty;

            /// <summary>Volume GUID path from WMI Volume.VolumePath.</summary>
            [Newtonsoft.Json.JsonProperty("VolumeName")]
            public string VolumeName { get; set; } = string.Empty;

            /// <summary>Volume label from WMI Volume.FileSystemLabel.</summary>
            [Newtonsoft.Json.JsonProperty("Label")]
            public string Label { get; set; } = string.Empty;

            /// <summary>File system type from WMI Volume.FileSystemType.</summary>
            [Newtonsoft.Json.JsonProperty("FileSystem")]
            public string FileSystem { get; set; } = string.Empty;

            /// <summary>Drive letter if assigned from WMI Partition.DriveLetter.</summary>
            [Newtonsoft.Json.JsonProperty("DriveLetter")]
            public ushort DriveLetter { get; set; }

            /// <summary>Starting offset in bytes from WMI Partition.StartingOffset.</summary>
            [Newtonsoft.Json.JsonProperty("Start")]
            public long Start { get; set; }

            /// <summary>Size in bytes from WMI Partition.Size.</summary>
            [Newtonsoft.Json.JsonProperty("Size")]
            public long Size { get; set; }

            /// <summary>Available free space in bytes from WMI Volume.FreeSpace.</summary>
            [Newtonsoft.Json.JsonProperty("Freespace")]
            public long Freespace { get; set; }

            /// <summary>Partition number identifier from WMI Partition.PartitionNumber.</summary>
            [Newtonsoft.Json.JsonProperty("RegionId")]
            public uint RegionId { get; set; }

            /// <summary>Whether the partition is marked as active.</summary>
            [Newtonsoft.Json.JsonProperty("IsActive")]
            public bool IsActive { get; set; }

            /// <summary>Whether this is a system partition.</summary>
            [Newtonsoft.Json.JsonProperty("IsSystem")]
            public bool IsSystem { get; set; }

            /// <summary>Whether page file exists on this region.</summary>
            [Newtonsoft.Json.JsonProperty("HasPageFile")]
            public bool HasPageFile { get; set; }

            /// <summary>Whether erasure requires offline mode for complete overwrite.</summary>
            [Newtonsoft.Json.JsonProperty("DestructiblyOfflineOnly")]
            public bool DestructiblyOfflineOnly { get; set; }

            /// <summary>Whether region is immune from normal destructive writes.</summary>
            [Newtonsoft.Json.JsonProperty("IsIndestructible")]
            public bool IsIndestructible { get; set; }
        }

        /// <summary>
        /// Parameters for EraseFreeSpace operation.
        /// </summary>
        public class EraseFreeSpaceParam
        {
            /// <summary>Drive identifier.</summary>
            public uint DriveId { get; set; }

            /// <summary>Region number.</summary>
            public uint RegionNumber { get; set; }

            /// <summary>If true, only analyzes without erasing.</summary>
            public bool AnalyzeOnly { get; set; }

            /// <summary>If true, only analyzes without erasing (alias for AnalyzeOnly).</summary>
            public bool OnlyAnalyze { get; set; }

            /// <summary>Whether to erase cluster tips.</summary>
            public bool DoClusterTips { get; set; }

            /// <summary>Whether to erase file system records.</summary>
            public bool DoFsRecords { get; set; }

            /// <summary>Whether to erase free space data.</summary>
            public bool DoFreeSpace { get; set; }

            /// <summary>Erase method to use.</summary>
            public EraseMethod Method { get; set; }

            /// <summary>The advanced free-space wiping of the task's options.</summary>
            public bool AdvancedWiping { get; set; }

            /// <summary>Path for report output.</summary>
            public string ReportPath { get; set; }

            /// <summary>Maximum files to process.</summary>
            public int MaxFiles { get; set; }

            /// <summary>Callback function for progress reporting.</summary>
            public FreeSpaceCallback Callback { get; set; }

            /// <summary>Region property information.</summary>
            public RegionProperty RegionProp { get; set; }
        }

        /// <summary>
        /// Types of regions on a drive.
        /// </summary>
        public enum RegionType
        {
            /// <summary>Region could not be classified.</summary>
            Unknown = 0,

            /// <summary>Region which is not allocated/assigned to any purpose.</summary>
            Free = 1,

            /// <summary>Allocated regions/partitions and other forms
            /// of disk structures separate from the standard MBR partition table form.</summary>
            Allocated = 2,
        }

        /// <summary>
        /// Types of drives supported by the system.
        /// </summary>
        public enum DiskType
        {
            /// <summary>Unknown drive type.</summary>
            Unknown = 0,
            /// <summary>Hard disk drive.</summary>
            Hard = 1,
            /// <summary>Floppy disk drive.</summary>
            Floppy = 2,
            /// <summary>Solid state drive.</summary>
            SSD = 3
        }

        /// <summary>
        /// Drive bus type classification.
        /// Bus types other than USB, SD, MMC and file-backed virtual map to Legacy.
        /// </summary>
        public enum BusType
        {
            /// <summary>USB connected drive.</summary>
            USB = 0,
            /// <summary>Secure Digital card.</summary>
            Sd = 1,
            /// <summary>Multimedia Card.</summary>
            Mmc = 2,
            /// <summary>File-backed virtual disk.</summary>
            FileBackedVirtual = 3,
            /// <summary>Other bus type (SCSI, etc.).</summary>
            Legacy = 4,
            /// <summary>Unknown or undetected bus type.</summary>
            Unknown = 5,

            /// <summary>Other bus type (SCSI, etc.).</summary>
            SCSI = 4,
            /// <summary>Other bus type (IDE, etc.).</summary>
            IDE = 4,
            /// <summary>Other bus type (IEEE1394, etc.).</summary>
            IEEE1394 = 4,
            /// <summary>Other bus type (SATA, etc.).</summary>
            SATA = 4,
            /// <summary>Other bus type (NVMe, etc.).</summary>
            NVMe = 4
        }
        #endregion
    }
}
