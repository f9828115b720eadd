using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using MelsaRa.SafeErase.FunctionNative;
using MelsaRa.SafeErase.FunctionNative.NativeTypes;
using MelsaRa.SafeErase.FunctionNano;
using ROOT.MICROSOFT.WINDOWS.STORAGE.MSFT;
using Strings = MelsaRa.SafeErase.Resources.Properties.Strings;

namespace MelsaRa.SafeErase.FunctionNano
{
    public class ManagedMethods
    {
        /// <summary>
        /// OR'd with small codes to mark messages defined here rather than by Win32. For example,
        /// 0x60000003 maps to Strings.Ignored.
        /// </summary>
        public const uint userDefinedErrorMessageFlag = 0x60000000;

        public static REGISTRATIONDATA _regData;

        public static int GetSharedMemoryCommand()
        {
            ServiceInterface.WriteToLog("Start GetShellCommand()");
            var command = NativeMethods.GetShellCommand();
            ServiceInterface.WriteToLog("End GetShellCommand()");
            return command;
        }

        /// <summary>
        /// The native side hands over one UTF-16 string joined by '|'. It is copied, then freed
        /// before any return. A null or empty string yields an empty array.
        /// </summary>
        public static string[] GetSharedMemoryFileList()
        {
            var fileListPtr = NativeMethods.GetShellList();
            var fileList = Marshal.PtrToStringUni(fileListPtr);

            NativeMethods.FreeShellList(fileListPtr);

            if (string.IsNullOrEmpty(fileList))
            {
                return new string[0];
            }

            ServiceInterface.WriteToLog("GetSharedMemoryFileList is "+fileList);
            return fileList.Split('|');
        }

        public static string GetMoveTarget()
        {
            return Marshal.PtrToStringUni(NativeMethods.GetShellMoveTarget());
        }

        /// <summary>
        /// ExitWindowsEx needs the shutdown privilege, so it is enabled on this process token
        /// first. flg is passed through unchanged as the exit flags.
        /// </summary>
        public static void DoExitWin(int flg)
        {
            var wp = NativeMethods.GetCurrentProcess();
            TokPriv1Luid tkp;

            var tkh = new IntPtr();

            NativeMethods.OpenProcessToken(wp,
                NativeMethods.TOKEN_ADJUST_PRIVILEGES | NativeMethods.TOKEN_QUERY, ref tkh);

            // There is exactly one privilege entry; its Luid is filled in by LookupPrivilegeValue
            // below.
            tkp.Count = 1;
            tkp.Luid = 0L;
            tkp.Attr = NativeMethods.SE_PRIVILEGE_ENABLED;
            NativeMethods.LookupPrivilegeValue(null, NativeMethods.SE_SHUTDOWN_NAME, ref tkp.Luid);

            NativeMethods.AdjustTokenPrivileges(tkh, false, ref tkp, 0, IntPtr.Zero, IntPtr.Zero);

            NativeMethods.ExitWindowsEx(flg, 0);
        }

        public static string GetBuyNowGoLink(string productName)
        {
            // The buffer holds 255 pointer-sized units, which is 2040 bytes in a 64-bit process.
            // 255 is passed to the native call as the length.
            var ptrString = Marshal.AllocHGlobal(255*IntPtr.Size);

            NativeMethods.GetBuyNowGoLinkId(getProductID(productName), ref ptrString, 255);
            var returnValue = Marshal.PtrToStringUni(ptrString);
            Marshal.FreeHGlobal(ptrString);

            return returnValue;
        }

        /// <summary>
        /// Only the exact name compared here maps to 1. Any other name, including null, yields 0.
        /// </summary>
        public static uint getProductID(string productName)
        {
            if (productName == "Contoso SafeErase")
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// A region with no drive letter and a size of at most 1 &lt;&lt; 30 (1,073,741,824) counts
        /// as reserved; exactly that size counts too. This feeds IsOnlyDestructableOffline.
        /// </summary>
        public static bool IsSystemReserved(NativeMethods.REGION_PROPERTY region)
        {
            if (region.tcDriveLetter == 0 && region.llSize <= 1 << 30)
            {
                return true;
            }
            return false;
        }

        public static string[] ListTrashFiles(bool getRecycleBinFolderPerDrive)
        {
            var sid = GetSIDOfCurrentUser();
            ServiceInterface.WriteToLog("current sid is " + sid);

            return ServiceInterface.ListTrashFiles(sid, getRecycleBinFolderPerDrive);
        }

        /// <summary>
        /// Two-call pattern: the first call with no buffer only reports the needed length, and the
        /// second fills the buffer. If the second call fails, the result is an empty string.
        /// </summary>
        public static string GetSIDOfCurrentUser()
        {
            var tokenInfLength = 0;
            NativeMethods.GetTokenInformation(WindowsIdentity.GetCurrent().Token, NativeTypes.TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero, tokenInfLength, out tokenInfLength);
            var stringSID = string.Empty;
            var infoPtr = Marshal.AllocHGlobal(tokenInfLength);
            if (NativeMethods.GetTokenInformation(WindowsIdentity.GetCurrent().Token, TOKEN_INFORMATION_CLASS.TokenUser, infoPtr, tokenInfLength, out tokenInfLength))
            {
                var tokenUser = (TOKEN_USER)Marshal.PtrToStructure(infoPtr, typeof(TOKEN_USER));
                IntPtr sidPointerString;
                NativeMethods.ConvertSidToStringSid(tokenUser.User.Sid, out sidPointerString);
                stringSID = Marshal.PtrToStringAuto(sidPointerString);
                // ConvertSidToStringSid allocates the string with LocalAlloc, so it must be
                // released with LocalFree, not FreeHGlobal.
                NativeMethods.LocalFree(sidPointerString);
            }
            Marshal.FreeHGlobal(infoPtr);

            return stringSID;
        }

        /// <summary>
        /// Codes 1 and 2 both map to the TRIM text. A code without the flag, or any other code,
        /// yields an empty string.
        /// </summary>
        public static string GetUserDefinedErrorMessage(uint win32ErrorCode)
        {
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
            // Values up to 0x7FFFFFFF are read as Win32 codes. Above that, only 0x801E0000 has a
            // text; the rest come out as "0x" plus upper-case hex with no padding.
            if (errorid <= 0x7FFFFFFF)
            {
                return new Win32Exception(Convert.ToInt32(errorid)).Message;
            }

            if (errorid == 0x801E0000)
            {
                return Strings.FVE_E_LOCKED_VOLUME;
            }
            return $"0x{errorid:X}";
        }

        public static REGISTRATIONDATA CheckForRegistration(bool silentCheck, bool continueOnTrial, string productName)
        {
            // The version needs at least three parts. With only two, Build is -1 and
            // Convert.ToUInt32 throws OverflowException.
            var version = new Version(Constants.AssemblyFileVersion);
            // dwTagH packs major into bits 24-31, minor into bits 16-23 and the low 16 bits of
            // build. For example, 5.2.1234 gives 0x050204D2.
            _regData = new REGISTRATIONDATA
            {
                dwSubProductId = getProductID(productName),
                dwTagH =
                    (Convert.ToUInt32(version.Major) & 0xFF) << 24 | (Convert.ToUInt32(version.Minor) & 0xFF) << 16 |
                    Convert.ToUInt32(version.Build) & 0xFFFF,
                dwTagL = Convert.ToUInt32(version.Build),
                szCompany = string.Empty,
                szSerial = string.Empty,
                szUser = string.Empty,
                pbCanContinue = false,
                bNoShowRegWizard = silentCheck,
                lbTrialDaysLeft = 0,
                bContinueOnTrial = continueOnTrial
            };
            // Starts true, so an exception from CheckRegistration is only logged. Only an explicit
            // false result throws.
            var result = true;
            try
            {
                result = NativeMethods.CheckRegistration(ref _regData);
            }
            catch (Exception exc)
            {
                Helper.LogException(exc);
            }

            if (!result)
            {
                throw new ApplicationException("Error with Regwizard");
            }
            // This is the static _regData, as updated through ref by the native call.
            return _regData;
        }

        public static bool ShowAbout(string productName)
        {
            var version = new Version(Constants.AssemblyFileVersion);
            // Replaces _regData with only the product and version fields set; the rest stay at
            // their defaults.
            _regData = new REGISTRATIONDATA
            {
                dwSubProductId = getProductID(productName),
                dwTagH =
                    (Convert.ToUInt32(version.Major) & 0xFF) << 24 | (Convert.ToUInt32(version.Minor) & 0xFF) << 16 |
                    Convert.ToUInt32(version.Build) & 0xFFFF,
                dwTagL = Convert.ToUInt32(version.Build)
            };
            if (!NativeMethods.About(ref _regData))
            {
                throw new ApplicationException("Error with Regwizard");
            }
            return true;
        }

        /// <summary>
        /// A drive whose file name is null is skipped. A region that cannot be read is kept as a
        /// free-region placeholder, so the region order still follows index j.
        /// </summary>
        public static NativeMethods.DRIVE_PROPERTY[] GetDrives()
        {
            ErrorReport.Breadcrumb("GetDriveCount");
            var driveCount = ServiceInterface.GetDriveCount();
            ServiceInterface.WriteToLog($"driveCount: {driveCount}");
            var drives = new List<NativeMethods.DRIVE_PROPERTY>();

            for (uint i = 0; i < driveCount; i++)
            {
                ErrorReport.Breadcrumb($"GetDriveProperty({i}) of {driveCount}");
                var driveProperty = ServiceInterface.GetDriveProperty(i);
                if (driveProperty.szFileName == null)
                {
                    ServiceInterface.WriteToLog($"GetDriveProperty({i}) failed, drive skipped");
                    continue;
                }

                driveProperty.region = new NativeMethods.REGION_PROPERTY[0];
                ServiceInterface.WriteToLog("Try to get RegionsCount");

                ErrorReport.Breadcrumb($"GetDriveRegionsCount({driveProperty.iDiskId}) {driveProperty.szFileName} {driveProperty.szVendorName}");
                var regionCount = ServiceInterface.GetDriveRegionsCount((uint)driveProperty.iDiskId);
                ServiceInterface.WriteToLog($"regionCount: {regionCount}");
                var regions = new List<NativeMethods.REGION_PROPERTY>();
                for (uint j = 0; j < regionCount; j++)
                {
                    ServiceInterface.WriteToLog("Try to GetRegionProperty");
                    ServiceInterface.WriteToLog("GetRegionProperty successful");
                    ErrorReport.Breadcrumb($"GetRegionProperty({driveProperty.iDiskId}, {j}) of {regionCount}");
                    var regionProperty = ServiceInterface.GetRegionProperty((uint)driveProperty.iDiskId, j);
                    if (regionProperty == null)
                    {
                        ServiceInterface.WriteToLog($"GetRegionProperty({driveProperty.iDiskId}, {j}) failed, region skipped");
                        regionProperty = new NativeMethods.REGION_PROPERTY
                        {
                            erType = NativeMethods.ERegionType.ertFree
                        };
                    }
                    var goodRegion = regionProperty.Value;
                    if (string.IsNullOrEmpty(goodRegion.szLabel))
                    {
                        goodRegion.szLabel = Strings.Unnamed;
                    }
                    regions.Add(goodRegion);
                }
                driveProperty.region = regions.ToArray();
                drives.Add(driveProperty);
            }
            return drives.ToArray();
        }

        /// <summary>
        /// Builds a flat list. For each drive, its listed regions come first and the disk entry
        /// comes last. Adding the disk after its regions lets its disabled flag reflect them.
        /// </summary>
        public static List<XmlFileSystemObject> GetDrivesAndRegions(bool excludeRawPartitions, bool excludeUnpartitionedAreas,
            bool disableDisks, bool disableRegions)
        {
            var fileSystemObjectList = new List<XmlFileSystemObject>();

            ServiceInterface.WriteToLog("Try GetDrives()");
            var drives = GetDrives();
            ServiceInterface.WriteToLog($"Find {drives.Length} drives");
            foreach (var drive in drives)
            {
                // Case-insensitive substring match on the device path. Such drives get no disk or
                // region entries at all.
                var isCdRomOrRamdisk = drive.szFileName.ToLowerInvariant().Contains("\\cdrom") || drive.szFileName.ToLowerInvariant().Contains("\\ramdisk");
                if (isCdRomOrRamdisk)
                {
                    continue;
                }

                var diskObject = new XmlFileSystemObject
                {
                    ObjectPath = drive.szFileName,
                    DiskName = drive.szVendorName,
                    Size = Convert.ToInt64(drive.llSize),
                    ObjectType = XmlFileSystemObjectType.Disk,
                    DriveNumber = drive.iDiskNumber,
                    VendorName = drive.szVendorName,
                    Revision = drive.szRevision,
                    SerialNumber = drive.szSerialNumber,
                    ObjectIsDisabled = disableDisks,
                    DiskId = drive.iDiskId,
                    RegionId = -1,
                };

                switch (drive.edType)
                {
                    case NativeMethods.EDiskType.edHarddisk:
                        diskObject.DiskType = XmlDiskType.HDD;
                        break;
                    case NativeMethods.EDiskType.edFloppyDisk:
                        diskObject.DiskName = Strings.FloppyDrive;
                        diskObject.DiskType = XmlDiskType.FLOPPY;
                        break;
                    case NativeMethods.EDiskType.edSSD:
                        diskObject.DiskType = XmlDiskType.SSD;
                        break;
                    default:
                        diskObject.DiskType = XmlDiskType.Unknown;
                        break;
                }

                // Fallback through the Storage WMI PhysicalDisk class, matched by DeviceId against
                // the disk number. It can only upgrade the type to SSD; on any exception the type
                // stays Unknown.
                if (diskObject.DiskType == XmlDiskType.Unknown)
                {
                    try
                    {
                        foreach (PhysicalDisk physicalDisk in PhysicalDisk.GetInstances())
                        {
                            if (Convert.ToInt32(physicalDisk.DeviceId) == drive.iDiskNumber)
                            {
                                if (physicalDisk.MediaType == PhysicalDisk.MediaTypeValues.SSD)
                                {
                                    diskObject.DiskType = XmlDiskType.SSD;
                                    break;
                                }
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Helper.LogException(ex);
                    }
                }

                switch (drive.ebType)
                {
                    case NativeMethods.EBusType.ebtBusTypeFileBackedVirtual:
                        diskObject.BusType = XmlBusType.ebtBusTypeFileBackedVirtual;
                        break;
                    case NativeMethods.EBusType.ebtBusTypeMmc:
                        diskObject.BusType = XmlBusType.ebtBusTypeMmc;
                        break;
                    case NativeMethods.EBusType.ebtBusTypeSd:
                        diskObject.BusType = XmlBusType.ebtBusTypeSd;
                        break;
                    case NativeMethods.EBusType.ebtBusTypeUsb:
                        diskObject.BusType = XmlBusType.ebtBusTypeUsb;
                        break;
                    case NativeMethods.EBusType.ebtLegacy:
                        diskObject.BusType = XmlBusType.ebtLegacy;
                        break;
                    default:
                        diskObject.BusType = XmlBusType.ebtUnknown;
                        break;
                }

                // The counter advances for skipped regions too, so RegionNumber is the position in
                // drive.region, not in the output list. For example, free, NTFS, NTFS gives
                // RegionNumbers 1 and 2.
                var counter = 0;
                foreach (var region in drive.region)
                {
                    var isFreeSpace = region.erType == NativeMethods.ERegionType.ertFree;
                    var isUnpartitionedArea = region.erType == NativeMethods.ERegionType.ertUnpartitionedArea;
                    var isRawPartition = string.Equals(region.szFileSystem, "RAW", StringComparison.OrdinalIgnoreCase);
                    // && binds tighter than ||. Free space and CDFS are always skipped;
                    // unpartitioned and RAW regions are skipped only when their exclude flag is
                    // set. File system names compare case-insensitively.
                    if (isFreeSpace || isUnpartitionedArea && excludeUnpartitionedAreas || isRawPartition && excludeRawPartitions ||
                        string.Compare(region.szFileSystem, "CDFS", true) == 0)
                    {
                        counter++;
                        continue;
                    }
                    var regionObject = new XmlFileSystemObject
                    {
                        ObjectPath = drive.szFileName,
                        DiskName = diskObject.DiskName,
                        VolumeName = region.szLabel,
                        ObjectMnemonicName = Helper.GetDriveLetterFromCharCode(region.tcDriveLetter),
                        Size = Convert.ToInt64(region.llSize),
                        StartCluster = region.llStart,
                        ObjectType = XmlFileSystemObjectType.Region,
                        FileSystem = region.szFileSystem,
                        DriveNumber = drive.iDiskNumber,
                        RegionNumber = counter,
                        IsSystemDrive = region.bSystem,
                        IsPageFileDrive = region.bPageFile,
                        IsActiv = region.bActiv,
                        IsOnlyDestructableOffline = !Configuration.SharedConfig.IsBlueCon &&
                                                    (region.bDestructiblyOfflineOnly || IsSystemReserved(region)),
                        VendorName = drive.szVendorName,
                        Revision = drive.szRevision,
                        SerialNumber = drive.szSerialNumber,
                        DiskId = drive.iDiskId,
                        IsUneraseable = region.bIndestructibly,
                        DiskType = diskObject.DiskType,
                        BusType = diskObject.BusType,
                        RegionId = region.dwRegionId
                    };
                    if (regionObject.IsActiv || region.bSystem)
                    {
                        regionObject.CommentText = Strings.RebootNeededWarning;
                    }

                    // Every listed region gets the same flag. The disk therefore ends up disabled
                    // if disableDisks is set, or if disableRegions is set and at least one region
                    // passed the filters.
                    regionObject.ObjectIsDisabled = disableRegions;

                    fileSystemObjectList.Add(regionObject);
                    counter++;
                    // Disk is disable if _drives one partition is disable
                    if (regionObject.ObjectIsDisabled)
                    {
                        diskObject.ObjectIsDisabled = true;
                    }
                }
                ServiceInterface.WriteToLog("Add XmlFileSystemObject");
                fileSystemObjectList.Add(diskObject);
            }
            return fileSystemObjectList;
        }

        public static List<XmlFileSystemObject> GetRegionsOfDisk(int diskId)
        {
            // Enumerates all drives again on each call. With no exclusions, RAW and unpartitioned
            // regions are included, but free space still is not.
            var fileSystemObjectList = GetDrivesAndRegions(false, false, false, false);
            var regions = new List<XmlFileSystemObject>();
            foreach (var ofi in fileSystemObjectList)
            {
                if (ofi.DiskId == diskId && ofi.ObjectType == XmlFileSystemObjectType.Region)
                {
                    regions.Add(ofi);
                }
            }
            return regions;
        }

        public static List<XmlFileSystemObject> GetOfflineDeletableRegionsOfDisk(int diskId)
        {
            // Same full enumeration as GetRegionsOfDisk, kept only where the region must be erased
            // offline.
            var fileSystemObjectList = GetDrivesAndRegions(false, false, false, false);
            var regions = new List<XmlFileSystemObject>();
            foreach (var ofi in fileSystemObjectList)
            {
                if (ofi.DiskId == diskId && ofi.ObjectType == XmlFileSystemObjectType.Region && ofi.IsOnlyDestructableOffline)
                {
                    regions.Add(ofi);
                }
            }
            return regions;
        }
    }
}
