/*
 * Provides AsProgressReporter extension methods that turn each platform callback delegate into its
 * matching reporter. The CreateSimpleReporter helpers build a list-erase reporter from plain .NET
 * delegates. All of them return the callback reporter, which stops calling the wrapped function
 * and reports cancellation once it returns false.
 */
using System;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Progress
{
    public static class ProgressReporterExtensions
    {
        public static IProgressReporter<ListEraseCallbackData> AsProgressReporter(this ListCallback callback)
        {
            return ListProgressReporter.FromCallback(callback);
        }

        public static IProgressReporter<DiskEraseCallbackData> AsProgressReporter(this DiskCallback callback)
        {
            return DiskProgressReporter.FromCallback(callback);
        }

        public static IProgressReporter<FreeSpaceWipingCallbackData> AsProgressReporter(this FreeSpaceCallback callback)
        {
            return FreeSpaceProgressReporter.FromCallback(callback);
        }

        public static IProgressReporter<ListMoveCallbackData> AsProgressReporter(this MoveCallback callback)
        {
            return MoveProgressReporter.FromCallback(callback);
        }

        public static IProgressReporter<UnEraseScanCallbackData> AsProgressReporter(this UnEraseScanCallback callback)
        {
            return UnEraseScanProgressReporter.FromCallback(callback);
        }

        public static IProgressReporter<ListEraseCallbackData> CreateSimpleReporter(
            Action<int> progressAction)
        {
            return new ListProgressReporter(data =>
            {
                progressAction(data.Progress);
                // Returning true every time means this reporter never asks to cancel.
                return true;
            });
        }

        public static IProgressReporter<ListEraseCallbackData> CreateSimpleReporter(
            Action<int> progressAction,
            Func<bool> shouldCancel)
        {
            return new ListProgressReporter(data =>
            {
                progressAction(data.Progress);
                // shouldCancel is asked only when progress is reported; a true answer makes the
                // callback return false and latches cancellation.
                return !shouldCancel();
            });
        }
    }
}
