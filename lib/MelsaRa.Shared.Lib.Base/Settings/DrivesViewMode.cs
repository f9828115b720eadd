namespace MelsaRa.Shared.Lib.DiskControls.Drives;

/// <summary>
/// The views a drive list shows. Kept in the base library, so the program's user settings
/// (which have no WPF) can store the chosen view.
/// </summary>
public enum DrivesViewMode
{
    Simple,
    List,
    Partitions
}
