using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Utilities.Common;
using System.Collections.ObjectModel;
using System.Linq;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.Services.Migration
{
    /// <summary>
    /// Compatibility helper for partition/drive enumeration in the WPF shell.
    /// </summary>
    public static class PartitionHelper
    {
        /// <summary>
        /// Gets the available erase targets for the current UI mode.
        /// FortressMode/BlueCon use the licensed partition dialog with live protected selectable.
        /// Standard trial/full use the original selectable partition dialog and keeps protected targets read-only.
        /// </summary>
        public static ObservableCollection<EraseTarget> GetPartitionCollection(bool excludeRawPartitions, bool excludeUnpartitionedAreas, bool allowLiveProtectedPartitions = false)
        {
            // Disks, partitions and unpartitioned regions come back in one flat list. The
            // enrichment below relies on that to match partitions to their disk.
            var partitions = new ObservableCollection<EraseTarget>(
                ManagedMethods.GetDrivesAndRegions(excludeRawPartitions, excludeUnpartitionedAreas));

            // Enrichment changes the targets in place: IsDisabled, Comment and ReadableSizeString.
            EnrichPartitionsForUI(partitions, allowLiveProtectedPartitions);
            return partitions;
        }

        /// <summary>
        /// Mirrors the original MainWindow setup chain without making the WPF copy depend on UpdateUIData(),
        /// PartitionDialog, DiskComboBox, Grid rows, or Infragistics column enums.
        /// </summary>
        private static void EnrichPartitionsForUI(ObservableCollection<EraseTarget> partitions, bool allowLiveProtectedPartitions)
        {
            foreach (var erasePartition in partitions)
            {
                // SetupErasableDisplayText() / DiskAndRegionInfo.CheckForRawState() part:
                // a target without size cannot be erased, so disable it.
                if (erasePartition.Size == 0)
                {
                    // Zero size also covers raw or empty entries. They stay disabled whatever the
                    // mode.
                    erasePartition.IsDisabled = true;
                }

                if (erasePartition is DiskTarget diskTarget)
                {
                    // Licensed/Fortress partition dialog owns the live-check path.
                    // Standard trial/full dialog keeps disks with boot/system warnings hidden/read-only.
                    var regions = partitions.OfType<PartitionTarget>().Where(p => p.DiskId == diskTarget.DiskId).ToList();

                    if (!allowLiveProtectedPartitions)
                    {
                        // A disk is locked when it can only be destroyed offline, or when every
                        // one of its partitions is blocked. A disk with no partitions is not
                        // locked by the second test.
                        if (diskTarget.IsOnlyDestructableOffline ||
                            (regions.Count > 0 && regions.All(IsBlockedFromEraseInCurrentMode)))
                        {
                            erasePartition.IsDisabled = true;
                            erasePartition.Comment = Strings.RegionsWithBootOrSystemExistWarning;
                        }
                    }
                }

                // DriveComboBox.DisableDriveComboBoxEntry() part: system drive message.
                if (erasePartition is PartitionTarget partitionTarget)
                {
                    if (partitionTarget.IsSystemDrive || partitionTarget.IsPageFileDrive)
                    {
                        // This comment is set first. The unerasable warning below only fills an
                        // empty Comment, so the system text wins.
                        erasePartition.Comment = Strings.SystemRegion;
                    }
                }

                // SetupSizeRelatedDisplayText part. The XAML still renders the readable size.
                erasePartition.ReadableSizeString = FormatSize(erasePartition.Size);

                // CheckForUnerasableRegions() part for standard read-only mode:
                // correct win-re/recovery/read-only disabled but informational partitions.
                // FortressMode/BlueCon are allowed to keep these visible and select them for live checks.
                if (!allowLiveProtectedPartitions &&
                    erasePartition is PartitionTarget unsupportedPartition &&
                    IsBlockedFromEraseInCurrentMode(unsupportedPartition))
                {
                    // Blocked partitions are always disabled in this mode. Their existing comment
                    // is kept.
                    erasePartition.IsDisabled = true;
                    if (erasePartition.Comment == null)
                        erasePartition.Comment = Strings.UnerasablePartitionWarning;
                }

                // SetupSolidEraseDisplay() part currently used in DiskComboBox.
                if (erasePartition is DiskTarget solidDisk &&
                    solidDisk.DiskType == MelsaRa.SafeErase.Function.Browser.Configuration.Models.XmlDiskType.DiskTypeSSD_SolidErase &&
                    !erasePartition.IsDisabled)
                {
                    // This replaces any earlier comment, but only on disks that are still enabled,
                    // so the boot/system warning is never hidden.
                    erasePartition.Comment = Strings.SolidEraseSupported;
                }
            }
        }

        /// <summary>
        /// Licensed/Fortress run-dialog behavior:
        /// - boot/EFI/pageFile/read-only rows can be visible;
        /// - they are enabled and allowed to run live writable-state checks;
        /// - non-partition rows such as disks/unpartitioned/raw are not affected here.
        /// Standard dialog behavior is handled by keeping IsDisabled/Comment and checking against action types
        /// at command time, matching the original dialog code.
        /// </summary>
        private static bool IsBlockedFromEraseInCurrentMode(PartitionTarget partition)
        {
            // In BlueCon and Fortress mode nothing is blocked here. Even with
            // allowLiveProtectedPartitions false, only IsOnlyDestructableOffline can then lock a
            // disk.
            if (SharedConfig.IsBlueCon || SharedConfig.IsFortressMode)
            {
                return false;
            }

            return partition.IsOnlyDestructableOffline || partition.IsSystemDrive || partition.IsPageFileDrive;
        }

        /// <summary>
        /// Original helpers use ConvertSize (typically showing GB for larger values).
        /// </summary>
        private static string FormatSize(long sizeInBytes)
        {
            // Integer division picks the unit. 536,870,912 bytes (512 MiB) gives 0 and shows MB,
            // 1,073,741,824 bytes gives 1 and shows GB, and 0 bytes shows MB.
            return (sizeInBytes / 1024 / 1024 / 1024 > 0
                ? $"{CommonUtilities.ConvertSize(sizeInBytes, "GB")} GB"
                : $"{CommonUtilities.ConvertSize(sizeInBytes, "MB")} MB");
        }
    }
}
