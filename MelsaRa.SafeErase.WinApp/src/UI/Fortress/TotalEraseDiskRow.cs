/*
 * Wraps a DiskTarget as a row for the Total Erase disk list, deriving its optional, deselectable
 * and initial checked state from the disk's connection through DiskClassification, and building
 * the text shown in each column. A null connection is treated as internal in every classification
 * call. Checked changes pass through DiskClassification, so the stored state may differ from the
 * value set. AccessibleHelp and ToString join the column texts into one string.
 */
using System;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using Strings = MelsaRa.SafeErase.Resources.Properties.Strings;

namespace MelsaRa.SafeErase.WinApp.UI.Fortress;

/// <summary>A physical disk list row in the Fortress Total Erase window.</summary>
public sealed class TotalEraseDiskRow : MelsaRa.Shared.Lib.UI.MVVM.ObservableObject
{
    private bool _isChecked;

    public TotalEraseDiskRow(DiskTarget disk)
    {
        Disk = disk;
        IsExternal = DiskClassification.IsOptionalInTotalErase(disk.Connection ?? DiskConnection.Internal);
        IsDeselectable = DiskClassification.IsDeselectableInTotalErase(disk.Connection ?? DiskConnection.Internal, disk.IsHotplug);
        // The initial state is written to the field directly, so it skips TotalEraseSelection and
        // the setter's change notification.
        _isChecked = DiskClassification.InitialTotalEraseSelection(disk.Connection ?? DiskConnection.Internal);
    }

    public DiskTarget Disk { get; }

    public bool IsExternal { get; }

    public bool IsDeselectable { get; }

    public bool CanHoldLogs => DiskClassification.CanHoldLogs(Disk.Connection ?? DiskConnection.Internal);

    public bool IsSsd => Disk.DiskType == MelsaRa.SafeErase.Function.Browser.Configuration.Models.XmlDiskType.SSD;

    /// <summary>The disk's inclusion in the Total Erase.</summary>
    public bool IsChecked
    {
        get => _isChecked;
        // TotalEraseSelection receives the connection, hot-plug flag and requested value, and its
        // result, not the raw value, is stored.
        set => SetProperty(ref _isChecked, DiskClassification.TotalEraseSelection(Disk.Connection ?? DiskConnection.Internal, Disk.IsHotplug, value));
    }

    /// <summary>The disk's user-assigned name (if any) plus its disk number, as one grid cell.</summary>
    public string Name =>
        string.IsNullOrWhiteSpace(Disk.DisplayName)
            ? string.Format(Strings.TotalErase_DiskName, Disk.DiskId)
            : $"{Disk.DisplayName.Trim()} ({string.Format(Strings.TotalErase_DiskName, Disk.DiskId)})";

    /// <summary>
    /// A null connection falls through to the default arm, which splits internal disks by their
    /// hot-plug flag.
    /// </summary>
    public string BusText => Disk.Connection switch
    {
        DiskConnection.Usb => Strings.TotalErase_External,
        DiskConnection.MemoryCard => Strings.TotalErase_MemoryCard,
        DiskConnection.External => Strings.TotalErase_ExternalOther,
        DiskConnection.Virtual => Strings.TotalErase_Virtual,
        DiskConnection.Network => Strings.TotalErase_Network,
        _ => Disk.IsHotplug ? Strings.TotalErase_InternalHotplug : Strings.TotalErase_Internal,
    };

    public string SizeText => EraseJobInfo.FormatSize(Disk.Size);

    public string TypeText => IsSsd ? "SSD" : Strings.TotalErase_Hdd;

    /// <summary>The erase method as it will run: "Solid Erase" where the drive is an SSD and Solid Erase is on.</summary>
    public string MethodText =>
        IsSsd && SafeErase.Function.Configuration.SharedConfig.UserSettings.SolidErase
            ? Strings.Method_SolidErase
            : new Constants.TMethod(SafeErase.Function.Configuration.SharedConfig.UserSettings.StdMethod).Name;

    /// <summary>
    /// The order matches the grid columns bus, size, type and method, e.g. "Internal, 500 GB, SSD,
    /// Solid Erase".
    /// </summary>
    public string AccessibleHelp => string.Join(", ", [BusText, SizeText, TypeText, MethodText]);

    public override string ToString() => $"{Name}, {AccessibleHelp}";
}
