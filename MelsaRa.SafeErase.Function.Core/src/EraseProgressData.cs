namespace MelsaRa.SafeErase.Function.Core;

/// <summary>
/// Payload passed to the progress callback; which fields are set depends on the step reported.
/// </summary>
public class EraseProgressData
{
    public bool IsStepChange { get; set; }

    public ProcessingStep ProcessStep { get; set; }

    public bool IsItemDone { get; set; }

    public long ItemDoneSize { get; set; }

    public string ItemName { get; set; } = string.Empty;

    public long TotalBytesErase { get; set; }

    public int ItemCurrent { get; set; }

    public int ItemTotal { get; set; }

    public int PassCurrent { get; set; }

    public int PassTotal { get; set; }

    /// <summary>
    /// Percentage 0 to 100 of the current pass for Erase updates.
    /// </summary>
    public int Progress { get; set; }

    public bool IsError { get; set; }

    /// <summary>
    /// Filled only when IsError is set; defaults to 5 when the exception carries no Win32 code.
    /// </summary>
    public int Win32Error { get; set; }

    /// <summary>
    /// Each phase uses its own 4-bit group (Run bits 0-3, Enum 4-7, Erase 8-11, FreeSpace 12-15), so values can be
    /// combined and tested per phase.
    /// </summary>
    [System.Flags]
    public enum ProcessingStep
    {
        None = 0,
        RunStart = 1,
        Run = 2,
        RunComplete = 4,
        EnumStart = 1 << 4,
        Enum = 2 << 4,
        EnumComplete = 4 << 4,
        EraseStart = 1 << 8,
        Erase = 2 << 8,
        EraseComplete = 4 << 8,
        FreeSpaceStartErase = 1 << 12,
        FreeSpaceErasing = 2 << 12,
        FreeSpaceCompleteErase = 4 << 12,
    }
}
