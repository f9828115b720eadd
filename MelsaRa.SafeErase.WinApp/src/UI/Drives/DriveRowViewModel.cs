/*
 * Adapts a disk or partition node from the browser tree into a row for the drives list, with
 * display fields, selection, a status pill and whether it shows as a tile. The constructor stores
 * the mode flags and recoverable volume letters once, and every display property is computed from
 * the wrapped partition each time it is read. Selection reads and writes go straight to the
 * partition. The row listens for the partition's Selected changes and re-raises Selected and the
 * pill properties. TileFilter lets a view keep only rows that qualify as tiles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.UI.Controls.Support;
using MelsaRa.Shared.Lib.DiskControls.Drives;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.MVVM;
using System.Windows.Media;

namespace MelsaRa.SafeErase.WinApp.UI.Drives
{
    public sealed class DriveRowViewModel : ObservableObject, IDriveRow
    {
        /// <summary>
        /// In free-space mode, disk rows get no checkbox and no pill, and partition pills show the
        /// free-space check result instead of the erase state.
        /// </summary>
        private readonly bool _freeSpaceMode;
        /// <summary>
        /// Volume letters the check reported as recoverable; a partition row is matched by its
        /// VolumeLetter.
        /// </summary>
        private readonly IReadOnlyCollection<string> _recoverableVolumes;
        /// <summary>
        /// When false, every partition pill in free-space mode reads as not checked, whatever
        /// _recoverableVolumes holds.
        /// </summary>
        private readonly bool _securityCheckIncludedFreeSpace;

        public DriveRowViewModel (
            DiskPartition partition,
            bool freeSpaceMode,
            IReadOnlyCollection<string> recoverableVolumes,
            bool securityCheckIncludedFreeSpace)
        {
            Partition = partition;
            _freeSpaceMode = freeSpaceMode;
            _recoverableVolumes = recoverableVolumes;
            _securityCheckIncludedFreeSpace = securityCheckIncludedFreeSpace;

            // Forward selection changes so the status pill refreshes when the
            // user checks the box.
            partition.PropertyChanged += Partition_PropertyChanged;
        }

        /// <summary>The shared browser tree node this row wraps.</summary>
        public DiskPartition Partition { get; }

        public bool IsDisk => Partition.IsDrive;
        /// <summary>
        /// Disk rows join model and display name and then trim, so an empty model leaves no leading
        /// space; for example, model "X" and name "Disk 0" give "X Disk 0".
        /// </summary>
        public string Name => Partition.IsDrive ? (Partition.Model + " " + Partition.DisplayName).Trim() : Partition.DisplayName ?? string.Empty;
        public ImageSource? Icon => Partition.IconPath;
        public string TypeText => Partition.DisplayType;
        public string FileSystem => Partition.FileSystem ?? string.Empty;
        public long FillGrade => Partition.FillGradeValue;

        /// <summary>In free-space mode only partition rows expose a checkbox.</summary>
        public bool ShowCheckBox => !_freeSpaceMode || !Partition.IsDrive;

        /// <summary>Alias of <see cref="IsDisk"/>.</summary>
        public bool IsDrive => IsDisk;

        public IDriveRow? ParentDrive { get; set; }

        public bool IsHidden => false;
        public bool IsIndented => !IsDisk;
        public long SortIndex { get; set; }
        public string DisplayName => Name;
        /// <summary>
        /// An unknown size is reported as 0.
        /// </summary>
        public ulong Size => Partition.Size ?? 0;
        public ulong? UsedSpace => Partition.Used;
        public ulong? Free => Partition.Free;
        /// <summary>
        /// A partition target with no file system, volume letter or volume name counts as an empty
        /// region; disk targets never do.
        /// </summary>
        public bool IsEmptyRegion => Partition.Item is PartitionTarget p && string.IsNullOrEmpty(p.FileSystem) && string.IsNullOrEmpty(p.VolumeLetter) && string.IsNullOrEmpty(p.VolumeName);
        public string InfoTag => string.Empty;
        public string DriveModel => Partition.Model;
        public string PartitionStyleText => Partition.DriveTypeText ?? string.Empty;

        public bool? Selected
        {
            get => Partition.Selected;
            set => Partition.Selected = value;
        }

        public bool HasCheckBox => ShowCheckBox;

        public bool IsSelectable => Partition.IsControlActive;
        public bool IsSystem
        {
            get
            {
                EraseTarget target = Partition.Item;
                if (target is PartitionTarget p)
                {
                    return p.IsSystemDrive || p.IsOnlyDestructableOffline;
                }
                if (target is DiskTarget d)
                {
                    // A disk also counts as system when any child partition is the system drive,
                    // but children are only inspected when they form a
                    // DiskImagePartitionCollection.
                    return d.IsOnlyDestructableOffline || (Partition.Children is DiskImagePartitionCollection children && children.Any(child => child.Item is PartitionTarget c && c.IsSystemDrive));
                }
                return false;
            }
        }
        public string VolumeLetter => Partition.VolumeLetter;
        /// <summary>
        /// A disk becomes a tile only if it shows a checkbox and no child has a volume letter; a
        /// missing child collection also allows this. A partition needs a volume letter and must
        /// not be an empty region.
        /// </summary>
        public bool IsTile => IsDisk ? HasCheckBox && (Partition.Children is not DiskImagePartitionCollection children || !children.Any(child => !string.IsNullOrEmpty(child.VolumeLetter))) : !IsEmptyRegion && !string.IsNullOrEmpty(VolumeLetter);

        public bool HasStatus => !string.IsNullOrEmpty(StatusText);

        public string StatusText
        {
            get
            {
                if (_freeSpaceMode)
                {
                    if (Partition.IsDrive)
                    {
                        return string.Empty;
                    }

                    if (!_securityCheckIncludedFreeSpace)
                    {
                        return Strings.Drives_Pill_NotChecked;
                    }

                    return VolumeLetter != null && _recoverableVolumes.Contains(VolumeLetter)
                        ? Strings.Drives_Pill_Recoverable
                        : Strings.Drives_Pill_Clean;
                }

                // Outside free-space mode, a system row the user cannot select shows the system
                // pill before selection is considered. A null (partial) selection shows no pill.
                if (IsSystem && !IsSelectable)
                {
                    return Strings.Drives_Pill_System;
                }

                return Partition.Selected == true ? Strings.Drives_Pill_WillBeErased : string.Empty;
            }
        }

        public PillTone StatusTone
        {
            get
            {
                if (_freeSpaceMode)
                {
                    return PillTone.Neutral;
                }

                // Only a fully selected row (true, not null) uses the danger tone.
                return Partition.Selected == true ? PillTone.Danger : PillTone.Neutral;
            }
        }

        /// <summary>Tooltip pointing at the pill for system drives.</summary>
        public string ToolTip => IsSystem && !IsSelectable
            ? Strings.Drives_SystemHint
            : Partition.Comment;

        private void Partition_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // HasStatus is raised too because it is derived from StatusText. Changes to other
            // partition properties are not forwarded from here.
            if (e.PropertyName == nameof(DiskPartition.Selected))
            {
                RaisePropertyChanged(nameof(Selected));
                RaisePropertyChanged(nameof(StatusText));
                RaisePropertyChanged(nameof(StatusTone));
                RaisePropertyChanged(nameof(HasStatus));
            }
        }

        /// <summary>
        /// Only DriveRowViewModel instances can pass; any other IDriveRow is filtered out.
        /// </summary>
        public static Predicate<IDriveRow> TileFilter { get; } = row => row is DriveRowViewModel d && d.IsTile;
    }
}
