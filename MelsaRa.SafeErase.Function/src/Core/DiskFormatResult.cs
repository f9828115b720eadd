namespace MelsaRa.SafeErase.Function.Core;

/// <summary>
/// Whether a disk was formatted after its erase (EraseDisk with formatAfterErase), as the progress reports it.
/// </summary>
public enum DiskFormatResult
{
    /// <summary>No format was asked for or done.</summary>
    None
}
