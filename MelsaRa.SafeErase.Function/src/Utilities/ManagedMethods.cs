/*
 * Turns the drive and region properties supplied by ServiceInterface into erase targets, and adds
 * some Windows helpers: shutdown with the shutdown privilege, the current user's SID, trash
 * listing, and error-message text. GetDrives normalizes each drive's region list.
 * GetDrivesAndRegions then builds a DiskTarget per drive and a PartitionTarget per eligible
 * region, adding a disk's partitions before the disk itself. GetRegionsOfDisk and
 * GetOfflineDeletableRegionsOfDisk each run the full enumeration again and filter the result by
 * disk id. IsSystemReserved is one of the inputs to the offline-only flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using Strings = MelsaRa.SafeErase.Resources.Properties.Strings;

// Moved from 004 (FunctionNano). The members that drove the older native engine DLL (shared-memory
// shell lists, the registration wizard, the buy-now link) are gone with it; the drive list is read
// from the engine's DriveProperty/RegionProperty and built as erase targets, as 003's callers take it.
namespace MelsaRa.SafeErase.Function.Utilities
{
    public class ManagedMethods
    {
        /// <summary>
        /// ORed with a small code to form custom error codes, e.g. 0x60000001, which
        /// GetUserDefinedErrorMessage turns into text.
        /// </summary>
        public const uint userDefinedErrorMessageFlag = 0x60000000;

        /// <summary>
        /// Native layout of a token-privileges record with one entry: a 4-byte count, an 8-byte
        /// LUID and 4-byte attributes, packed without padding into the 16 bytes
        /// AdjustTokenPrivileges reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        private const int SE_PRIVILEGE_ENABLED = 0x00000002;
        private const int TOKEN_QUERY = 0x00000008;
        private const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        private const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool ExitWindowsEx(int flg, int rea);

        /// <summary>
        /// ExitWindowsEx needs the shutdown privilege enabled in the process token, so the steps
        /// run in order: open the token with adjust and query rights, look up the privilege's LUID,
        /// enable it, then call ExitWindowsEx with the caller's flag.
        /// </summary>
        public static void DoExitWin(int flg)
        {
            var wp = GetCurrentProcess();
            TokPriv1Luid tkp;

            var tkh = new IntPtr();

            OpenProcessToken(wp,
                TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref tkh);

            tkp.Count = 1;
            tkp.Luid = 0L;
            tkp.Attr = SE_PRIVILEGE_ENABLED;
            // A null host looks the privilege up on the local system and writes its LUID straight
            // into the struct field.
            LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tkp.Luid);

            // Buffer length 0 and null pointers mean the previous privilege state is not returned.
            AdjustTokenPrivileges(tkh, false, ref tkp, 0, IntPtr.Zero, IntPtr.Zero);

            ExitWindowsEx(flg, 0);
        }

        public static bool IsSystemReserved(RegionProperty region)
        {
            // True only for a region with DriveLetter 0 whose size is at most 1 << 30 =
            // 1,073,741,824 bytes. For example, an unlettered 500 MB region gives true, while an
            // unlettered 2 GB region or a lettered 100 MB region gives false.
            if (region.DriveLetter == 0 && region.Size <= 1 << 30)
            {
                return true;
            }
            return false;
        }

        public static string[] ListTrashFiles(bool getRecycleBinFolderPerDrive)
        {
            // The SID of the process user picks which user's recycle-bin contents the service
            // lists.
            var sid = GetSIDOfCurrentUser();
            ServiceInterface.WriteToLog("current sid is " + sid);

            return ServiceInterface.ListTrashFiles(sid, getRecycleBinFolderPerDrive);
        }

        /// <summary>
        /// The SID of the user this process runs as, in its string form.
        /// </summary>
        public static string GetSIDOfCurrentUser()
        {
            // Gives an empty string when the identity has no user SID.
            return WindowsIdentity.GetCurrent().User?.Value ?? string.Empty;
        }

        public static string GetUserDefinedErrorMessage(uint win32ErrorCode)
        {
            // Only the flag combined with 1, 2 or 3 is recognized: 1 and 2 both give the
            // TRIM-not-supported text, 3 gives Ignored, and any other value, including the bare
            // flag, gives an empty string.
            if (win32ErrorCode == (userDefinedErrorMessageFlag | 3))
                return Strings.Ignored;
            if (win32ErrorCode == (userDefinedErrorMessageFlag | 1))
                return Strings.TrimIsNotSupported;
            if (win32ErrorCode == (userDefinedErrorMessageFlag | 2))
                return Strings.TrimIsNotSupported;
            return string.Empty;
        }

        public static string GetWin32ErrMsg(uint errorid)
        {
            // Values up to 0x7FFFFFFF fit in an int, so Win32Exception can supply the system
            // message. Codes with userDefinedErrorMessageFlag also take this branch;
            // GetUserDefinedErrorMessage is the separate lookup for them.
            if (errorid <= 0x7FFFFFFF)
            {
                return new Win32Exception(Convert.ToInt32(errorid)).Message;
            }

            // The one recognized value above int range gets resource text; any other is shown as
            // uppercase hex, e.g. 0x80001234 gives "0x80001234".
            if (errorid == 0x801E0000)
            {
                return Strings.FVE_E_LOCKED_VOLUME;
            }
            return $"0x{errorid:X}";
        }

        /// <summary>
        /// A drive whose file name is empty is skipped. A region that cannot be read is kept as a
        /// free-region placeholder, so the region order still follows the engine's list.
        /// </summary>
        public static DriveProperty[] GetDrives()
        {
            var allDrives = ServiceInterface.GetAllDriveProperties();
            ServiceInterface.WriteToLog($"driveCount: {allDrives.Length}");
            var drives = new List<DriveProperty>();

            foreach (var driveProperty in allDrives)
            {
                if (string.IsNullOrEmpty(driveProperty.FileName))
                {
                    ServiceInterface.WriteToLog($"GetDriveProperty({driveProperty.DiskNumber}) failed, drive skipped");
                    continue;
                }

                var regions = new List<RegionProperty>();
                foreach (var regionProperty in driveProperty.Regions)
                {
                    // A placeholder is typed Free, so GetDrivesAndRegions skips it while still
                    // advancing its region counter, which keeps later RegionNumbers in line with
                    // the engine's list.
                    var goodRegion = regionProperty ?? new RegionProperty { Type = RegionType.Free };
                    if (string.IsNullOrEmpty(goodRegion.Label))
                    {
                        // After this step every kept region has a non-empty label, so every
                        // partition target gets a VolumeName.
                        goodRegion.Label = Strings.Unnamed;
                    }
                    regions.Add(goodRegion);
                }
                // The region list is swapped on the same DriveProperty object the service
                // returned, and that object is what goes into the result.
                driveProperty.Regions = regions;
                drives.Add(driveProperty);
            }
            return drives.ToArray();
        }

        /// <summary>
        /// For each drive, its partitions come first and the disk target follows. disableDisks
        /// marks every disk; disableRegions marks every partition, and through the loop below also
        /// any disk that received a partition.
        /// </summary>
        public static List<EraseTarget> GetDrivesAndRegions(bool excludeRawPartitions, bool excludeUnpartitionedAreas,
            bool disableDisks = false, bool disableRegions = false)
        {
            var fileSystemObjectList = new List<EraseTarget>();

            ServiceInterface.WriteToLog("Try GetDrives()");
            var drives = GetDrives();
            ServiceInterface.WriteToLog($"Find {drives.Length} drives");
            foreach (var drive in drives)
            {
                // The match ignores case, so a path containing "\CdRom" is excluded too; such
                // drives yield neither a disk nor a partition target.
                var isCdRomOrRamdisk = drive.FileName.ToLowerInvariant().Contains("\\cdrom") || drive.FileName.ToLowerInvariant().Contains("\\ramdisk");
                if (isCdRomOrRamdisk)
                {
                    continue;
                }

                var diskObject = new DiskTarget
                {
                    Path = drive.FileName,
                    DiskName = drive.VendorName,
                    Size = drive.Size,
                    VendorName = drive.VendorName,
                    Revision = drive.Revision,
                    SerialNumber = drive.SerialNumber,
                    IsDisabled = disableDisks,
                    DiskId = (int)drive.DiskNumber,
                    // The media-removable bit isn't among the enumerated properties.
                    Connection = DiskClassification.Classify(drive.StorageBusType, drive.BusType, false),
                };

                // Any drive type other than Hard, Floppy and SSD maps to Unknown; a floppy also
                // gets its DiskName replaced with the floppy label.
                switch (drive.Type)
                {
                    case DiskType.Hard:
                        diskObject.DiskType = XmlDiskType.HDD;
                        break;
                    case DiskType.Floppy:
                        diskObject.DiskName = Strings.FloppyDrive;
                        diskObject.DiskType = XmlDiskType.FLOPPY;
                        break;
                    case DiskType.SSD:
                        diskObject.DiskType = XmlDiskType.SSD;
                        break;
                    default:
                        diskObject.DiskType = XmlDiskType.Unknown;
                        break;
                }

                // Only the four listed buses get their own value; any other bus maps to
                // ebtUnknown.
                switch (drive.BusType)
                {
                    case BusType.FileBackedVirtual:
                        diskObject.BusType = XmlBusType.ebtBusTypeFileBackedVirtual;
                        break;
                    case BusType.Mmc:
                        diskObject.BusType = XmlBusType.ebtBusTypeMmc;
                        break;
                    case BusType.Sd:
                        diskObject.BusType = XmlBusType.ebtBusTypeSd;
                        break;
                    case BusType.USB:
                        diskObject.BusType = XmlBusType.ebtBusTypeUsb;
                        break;
                    default:
                        diskObject.BusType = XmlBusType.ebtUnknown;
                        break;
                }

                // The counter advances for skipped regions too, so RegionNumber is the position in
                // drive.Regions, not in the output list. For example, free, NTFS, NTFS gives
                // RegionNumbers 1 and 2.
                var counter = 0;
                foreach (var region in drive.Regions)
                {
                    // && binds tighter than ||, so free regions and CDFS regions are always
                    // skipped, while Unknown and RAW regions are skipped only when their own
                    // exclude flag is set. For example, with excludeRawPartitions false, a RAW
                    // region is kept.
                    var isFreeSpace = region.Type == RegionType.Free;
                    var isUnpartitionedArea = region.Type == RegionType.Unknown;
                    // A null FileSystem makes both this comparison and the CDFS comparison
                    // unequal, so such a region is not skipped on file-system grounds.
                    var isRawPartition = string.Equals(region.FileSystem, "RAW", StringComparison.OrdinalIgnoreCase);
                    if (isFreeSpace || isUnpartitionedArea && excludeUnpartitionedAreas || isRawPartition && excludeRawPartitions ||
                        string.Compare(region.FileSystem, "CDFS", true) == 0)
                    {
                        counter++;
                        continue;
                    }
                    // The counter passed here is this region's position in drive.Regions and
                    // becomes its region number.
                    var regionObject = new PartitionTarget(Helper.GetDriveLetterFromCharCode(region.DriveLetter), (int)drive.DiskNumber, counter)
                    {
                        DiskName = diskObject.DiskName,
                        VolumeName = region.Label,
                        DeviceName = region.DeviceName,
                        Size = region.Size,
                        Freespace = region.Freespace,
                        StartCluster = region.Start,
                        FileSystem = region.FileSystem,
                        IsSystemDrive = region.IsSystem,
                        IsPageFileDrive = region.HasPageFile,
                        IsActive = region.IsActive,
                        // In an offline session (BlueCon, Fortress mode) everything can be erased now.
                        IsOnlyDestructableOffline = !Configuration.SharedConfig.IsBlueCon && !Configuration.SharedConfig.IsFortressMode &&
                                                    (region.DestructiblyOfflineOnly || IsSystemReserved(region)),
                        SerialNumber = drive.SerialNumber,
                        DiskId = (int)drive.DiskNumber,
                        DiskType = diskObject.DiskType,
                        BusType = diskObject.BusType,
                        RegionId = (int)region.RegionId,
                        Connection = diskObject.Connection
                    };
                    // Active and system partitions carry the reboot warning as their comment.
                    if (regionObject.IsActive || region.IsSystem)
                    {
                        regionObject.Comment = Strings.RebootNeededWarning;
                    }

                    // Set after the initializer, so the disk update below sees the final value.
                    regionObject.IsDisabled = disableRegions;

                    fileSystemObjectList.Add(regionObject);
                    counter++;
                    // Disk is disable if _drives one partition is disable
                    if (regionObject.IsDisabled)
                    {
                        diskObject.IsDisabled = true;
                    }
                    // A disk holding a region that can only be erased offline can itself only be erased offline.
                    diskObject.IsOnlyDestructableOffline |= regionObject.IsOnlyDestructableOffline;
                }
                ServiceInterface.WriteToLog("Add disk target");
                // The disk target is added even when none of its regions became a partition
                // target.
                fileSystemObjectList.Add(diskObject);
            }
            return fileSystemObjectList;
        }

        /// <summary>
        /// Enumerates every drive again with nothing excluded or disabled, so RAW and unpartitioned
        /// regions are included, but free and CDFS regions are not. Gives an empty list when no
        /// partition has this disk id.
        /// </summary>
        public static List<EraseTarget> GetRegionsOfDisk(int diskId)
        {
            var fileSystemObjectList = GetDrivesAndRegions(false, false, false, false);
            var regions = new List<EraseTarget>();
            foreach (var ofi in fileSystemObjectList)
            {
                if (ofi is PartitionTarget partition && partition.DiskId == diskId)
                {
                    regions.Add(ofi);
                }
            }
            return regions;
        }

        /// <summary>
        /// Same enumeration as GetRegionsOfDisk, keeping only partitions flagged offline-only; in a
        /// BlueCon or Fortress session that flag is false, so the list is empty.
        /// </summary>
        public static List<EraseTarget> GetOfflineDeletableRegionsOfDisk(int diskId)
        {
            var fileSystemObjectList = GetDrivesAndRegions(false, false, false, false);
            var regions = new List<EraseTarget>();
            foreach (var ofi in fileSystemObjectList)
            {
                if (ofi is PartitionTarget partition && partition.DiskId == diskId && partition.IsOnlyDestructableOffline)
                {
                    regions.Add(ofi);
                }
            }
            return regions;
        }
    }
}
