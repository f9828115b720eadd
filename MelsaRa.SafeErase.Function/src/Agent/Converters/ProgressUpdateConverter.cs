/*
 * Maps the agent's generic ProgressUpdate onto the callback-data shapes for list erase, list move,
 * free-space wiping, disk erase and un-erase scanning, with one static method per shape. Most
 * methods copy the shared fields (percentage, pass counters, byte total, error flag and Win32
 * error) and fill the shape-specific ones from the same update, reusing CurrentFile as an item,
 * file or partition name. No state is kept between calls.
 */
using MelsaRa.SafeErase.Function.Agent.Models;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Agent.Converters;

public static class ProgressUpdateConverter
{
    /// <summary>
    /// Always reports the Erase step with no step change and CheckForCancelOnly false, whatever the
    /// update carries. IsItemErase and IsItemFound are the inverse of IsItemDone, and ItemDoneSize
    /// copies BytesProcessed only for finished items: a done update with 4096 bytes gives 4096, and
    /// an unfinished one gives 0.
    /// </summary>
    public static ListEraseCallbackData ToListEraseCallbackData(ProgressUpdate progress)
    {
        // The (int) cast truncates a fractional percentage, so 99.9 becomes 99, and a null
        // CurrentFile becomes an empty item name.
        return new ListEraseCallbackData
        {
            Progress = (int)progress.PercentComplete,
            PassCurrent = progress.PassCurrent,
            PassTotal = progress.PassTotal,
            ItemName = progress.CurrentFile ?? string.Empty,
            ItemCurrent = progress.CurrentItem,
            ItemTotal = progress.TotalItems,
            TotalBytesErase = progress.BytesProcessed,
            CheckForCancelOnly = false,
            IsStepChange = false,
            ProcessStep = ListEraseProcessingStep.Erase,
            // A finished item carries its outcome and size, so the report lists it as erased.
            IsItemDone = progress.IsItemDone,
            ItemDoneSize = progress.IsItemDone ? progress.BytesProcessed : 0,
            Outcome = progress.Outcome,
            LinkTarget = progress.LinkTarget,
            IsItemErase = !progress.IsItemDone,
            IsItemFound = !progress.IsItemDone,
            IsErrorOccurred = progress.IsError,
            Win32Error = (uint)progress.Win32Error
        };
    }

    /// <summary>
    /// ProcessStep is cast numerically to ListMoveProcessingStep without a range check, so a number
    /// with no matching member passes through unchanged; CurrentFile goes into ItemDoneName even
    /// when IsItemDone is false.
    /// </summary>
    public static ListMoveCallbackData ToListMoveCallbackData(ProgressUpdate progress)
    {
        return new ListMoveCallbackData
        {
            Progress = (int)progress.PercentComplete,
            PassCurrent = progress.PassCurrent,
            PassTotal = progress.PassTotal,
            ItemCurrent = progress.CurrentItem,
            ItemTotal = progress.TotalItems,
            TotalBytesErase = progress.BytesProcessed,
            IsStepChange = progress.IsStepChange,
            ProcessStep = (ListMoveProcessingStep)progress.ProcessStep,
            IsItemDone = progress.IsItemDone,
            ItemDoneName = progress.CurrentFile ?? string.Empty,
            IsErrorOccurred = progress.IsError,
            Win32Error = (uint)progress.Win32Error
        };
    }

    /// <summary>
    /// Carries the per-stage byte totals for free clusters and file-system records next to the
    /// overall total, and passes the shadow-copy counts through. CurrentFile becomes
    /// ClusterTipFileName, and ProcessStep is cast numerically to FreeSpaceWipingProcessingStep.
    /// </summary>
    public static FreeSpaceWipingCallbackData ToFreeSpaceWipingCallbackData(ProgressUpdate progress)
    {
        return new FreeSpaceWipingCallbackData
        {
            Progress = (int)progress.PercentComplete,
            PassCurrent = progress.PassCurrent,
            PassTotal = progress.PassTotal,
            TotalBytesErase = progress.BytesProcessed,
            ClusterTipFileName = progress.CurrentFile ?? string.Empty,
            DiskId = progress.DiskId,
            RegionId = progress.RegionId,
            ProcessStep = (FreeSpaceWipingProcessingStep)progress.ProcessStep,
            FreeClusterTotalBytesErase = progress.FreeClusterTotalBytesErase,
            FreeFSTotalBytesErase = progress.FreeFSTotalBytesErase,
            CheckForCancelOnly = false,
            IsStepChange = progress.IsStepChange,
            IsErrorOccurred = progress.IsError,
            Win32Error = (uint)progress.Win32Error,
            ShadowCopiesFound = progress.ShadowCopiesFound,
            ShadowCopiesDeleted = progress.ShadowCopiesDeleted
        };
    }

    /// <summary>
    /// Adds sector position and the Done flag to the shared fields; no file name is carried for
    /// disk erasure.
    /// </summary>
    public static DiskEraseCallbackData ToDiskEraseCallbackData(ProgressUpdate progress)
    {
        return new DiskEraseCallbackData
        {
            Progress = (int)progress.PercentComplete,
            PassCurrent = progress.PassCurrent,
            PassTotal = progress.PassTotal,
            TotalBytesErase = progress.BytesProcessed,
            DiskId = progress.DiskId,
            RegionId = progress.RegionId,
            SectorCurrent = progress.SectorCurrent,
            SectorTotal = progress.SectorTotal,
            IsErrorOccurred = progress.IsError,
            Win32Error = (uint)progress.Win32Error,
            Done = progress.Done
        };
    }

    /// <summary>
    /// Only the percentage and the partition name are taken from the update, and Phase is always
    /// the fixed text "Scanning".
    /// </summary>
    public static UnEraseScanCallbackData ToUnEraseScanCallbackData(ProgressUpdate progress)
    {
        return new UnEraseScanCallbackData
        {
            Progress = (int)progress.PercentComplete,
            PartitionName = progress.CurrentFile ?? string.Empty,
            Phase = "Scanning"
        };
    }
}
