/*
 * A tree node for a disk or partition that wraps an EraseTarget for display and selection. A drive
 * node derives Used and Selected from its Children, while a volume node reads live usage from its
 * drive letter. ParentDisk and Children are plain settable links, so selection cascades and
 * roll-ups work only after the caller has wired both directions. Free and FillGradeValue are
 * computed from Size and Used on every read, and the icon is looked up once and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using MelsaRa.SafeErase.Function.Browser.Configuration;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.Shared.Lib.UI.Support.Icons;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Controls.Support;

/// <summary>
/// A device node (disk or partition) in the erase tree. Wraps an
/// <see cref="EraseTarget"/> for display and selection.
/// </summary>
public class DiskPartition : ObservableObject
{
    private ImageSource _IconPath;

    private bool _IconPathWasChecked;

    private bool? _Selected = false;

    private bool _Enabled = true;

    /// <summary>
    /// The function-layer selection target (a disk or partition).
    /// </summary>
    public EraseTarget Item { get; set; }

    /// <summary>
    /// A null Item counts as not disabled, so only Enabled then decides.
    /// </summary>
    public bool IsControlActive => Enabled == true && (Item?.IsDisabled ?? false) == false;

    public static bool IsProgressVisible => true;

    public string DisplayName => Item?.DisplayName;

    public string VolumeLetter => (Item as PartitionTarget)?.VolumeLetter;

    public ulong? Size => (ulong?)Item?.Size;

    public ulong? Used
    {
        get
        {
            try
            {
                // The drive's usage is the sum of its children's usage, and a child with no value
                // adds zero. For example, children using 30 GB and 50 GB give 80 GB.
                if (IsDrive && Children != null)
                {
                    ulong num = 0uL;
                    foreach (DiskPartition child in Children)
                    {
                        if (child != null)
                        {
                            num += child.Used ?? 0;
                        }
                    }
                    return num;
                }

                // Each read creates a new DriveInfo and queries the volume, so the result is never
                // cached.
                if (Item is PartitionTarget p && !string.IsNullOrEmpty(p.VolumeLetter))
                {
                    System.IO.DriveInfo info = new System.IO.DriveInfo(p.VolumeLetter);
                    return (ulong)(info.TotalSize - info.TotalFreeSpace);
                }
            }
            catch
            {
                // unreadable volume: fall back to the known size
            }

            // When there is no letter, or the volume cannot be read, the node reports itself as
            // fully used. Free is then 0 and FillGradeValue is 100.
            return Size;
        }
    }

    public ulong? Free
    {
        get
        {
            ulong? size = Size;
            ulong? used = Used;
            if (!size.HasValue || !used.HasValue)
            {
                return null;
            }
            return size.Value - used.Value;
        }
    }

    public long FillGradeValue
    {
        get
        {
            ulong? size = Size;
            ulong? free = Free;
            if (!size.HasValue || !free.HasValue)
            {
                return 0L;
            }

            // This is the percentage used, truncated to a whole number. For example, size 200 and
            // free 50 give 100 * 150 / 200 = 75. A size of zero gives 0.
            return (long)(size.Value > 0
                    ? ((100.0 * (size.Value - free.Value)) / size.Value)
                    : 0.0);
        }
    }

    public string FileSystem => IsDrive ? null : (Item as PartitionTarget)?.FileSystem;

    public string DriveTypeText => IsDrive ? (Item as DiskTarget)?.DiskType.ToString() : null;

    // A one-line type label per row: "Drive - <disk type>" on disk rows,
    // "Partition - <file system>" on volume rows.
    public string DisplayType
    {
        get
        {
            if (IsDrive)
            {
                return string.IsNullOrEmpty(DriveTypeText)
                    ? Strings.DiskImagePartition_Drive
                    : string.Format(Strings.DiskImagePartition_Drive_Template, DriveTypeText);
            }

            if (IsVolume)
            {
                return string.Format(Strings.DiskImagePartition_Partition_Template, FileSystem);
            }

            return "-";
        }
    }

    public string Comment => Item?.Comment;

    public string Model { get; set; } = string.Empty;

    public bool IsDrive { get; set; }

    public bool IsVolume => !IsDrive;

    public DiskPartition ParentDisk { get; set; }

    public DiskImagePartitionCollection Children { get; set; }

    public ImageSource IconPath
    {
        get
        {
            // The flag also caches a null result, so the icon lookup runs at most once.
            if (_IconPathWasChecked)
            {
                return _IconPath;
            }

            if (IsVolume)
            {
                _IconPath = IconHelper.FindIconForFolder(VolumeLetter ?? string.Empty, IconReader.IconSize.Small, false);
            }
            else if (IsDrive)
            {
                _IconPath = IconHelper.GetDefaultDriveIcon();
            }

            _IconPathWasChecked = true;
            return _IconPath;
        }
    }

    public bool IsVolumeAndDriveVisible => IsDrive == false;

    public bool WarningImage { get; set; }

    /// <summary>
    /// Selection for this node. A drive reports the state rolled up from
    /// its children through <see cref="DiskEraseSelection.GetDiskState"/>;
    /// setting a drive cascades to its children, clearing a child clears
    /// its selected parent drive.
    /// </summary>
    public bool? Selected
    {
        get
        {
            // An inactive node always reports false, whatever is stored in _Selected.
            if (!IsControlActive)
            {
                return false;
            }

            if (!IsDrive)
            {
                return _Selected;
            }

            IEnumerable<bool?> childStates = Children?.Select(child => child.Selected) ?? Array.Empty<bool?>();
            // The drive's state combines its own flag with every child's current state.
            return DiskEraseSelection.GetDiskState(_Selected == true, childStates);
        }
        set
        {
            if (IsDrive)
            {
                // Both null and false clear a drive. The value is then pushed to each child
                // through the child's own setter, so each child raises its own change
                // notification.
                bool newValue = value == true;
                _Selected = newValue;

                for (int i = 0; i < (Children?.Count ?? 0); i++)
                {
                    Children[i].Selected = _Selected;
                }
            }
            else
            {
                _Selected = value;

                // Clearing or partly clearing a child drops the parent drive's own flag. Writing
                // the field directly avoids the drive setter, which would cascade back to the
                // siblings.
                if (value != true
                    && ParentDisk is { IsDrive: true, _Selected: true })
                {
                    ParentDisk._Selected = false;
                }
            }

            RaisePropertyChanged("Selected");
            // The parent is notified so that its rolled-up Selected is read again.
            ParentDisk?.RaisePropertyChanged("Selected");
        }
    }

    /// <summary>
    /// This uses the drive's own flag, not the state rolled up from its children.
    /// </summary>
    public bool IsDiskSelected => IsDrive && IsControlActive && _Selected == true;

    // Item may be a DiskTarget or a PartitionTarget; each carries its own
    // BusType and DiskType.
    public bool IsNotBusTypeUsb =>
        (Item as DiskTarget)?.BusType != XmlBusType.ebtBusTypeUsb
        && (Item as PartitionTarget)?.BusType != XmlBusType.ebtBusTypeUsb;

    /// <summary>
    /// The cast that does not match gives null, which never equals an enum value, so only the
    /// actual target type decides. A null Item gives true.
    /// </summary>
    public bool IsNotDiskTypeFloppy =>
        (Item as DiskTarget)?.DiskType != XmlDiskType.FloppyDisk
        && (Item as PartitionTarget)?.DiskType != XmlDiskType.FloppyDisk;

    public bool IsNotDiskTypeUnknown =>
        (Item as DiskTarget)?.DiskType != XmlDiskType.Unknown
        && (Item as PartitionTarget)?.DiskType != XmlDiskType.Unknown;

    public bool Enabled
    {
        get
        {
            return _Enabled;
        }
        set
        {
            _Enabled = value;
            RaisePropertyChanged("Enabled");
        }
    }
}
