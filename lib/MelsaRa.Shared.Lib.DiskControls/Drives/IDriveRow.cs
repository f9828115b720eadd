using System.ComponentModel;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.DiskControls.Drives;

/// <summary>A drive or one of its partitions as the <see cref="DriveSelectionControl"/> shows it.</summary>
public interface IDriveRow : INotifyPropertyChanged
{
    bool IsDrive { get; }

    /// <summary>The drive a partition row belongs to; null for a drive.</summary>
    IDriveRow? ParentDrive { get; }

    bool IsHidden { get; }

    bool IsIndented { get; }

    long SortIndex { get; }

    string DisplayName { get; }

    ImageSource? Icon { get; }

    string VolumeLetter { get; }

    string FileSystem { get; }

    string DriveModel { get; }

    string PartitionStyleText { get; }

    string InfoTag { get; }

    ulong Size { get; }

    ulong? UsedSpace { get; }

    ulong? Free { get; }

    bool IsEmptyRegion { get; }

    bool IsSystem { get; }

    /// <summary>Null for a drive of which only some partitions are chosen.</summary>
    bool? Selected { get; set; }

    bool HasCheckBox { get; }

    bool IsSelectable { get; }
}
