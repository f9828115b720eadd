/*
 * Adapts a DiskCallback delegate to the generic callback reporter by wrapping it in a lambda; a
 * null callback stays null and gives a reporter that never cancels.
 */
using System;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Progress
{
    public class DiskProgressReporter : CallbackProgressReporter<DiskEraseCallbackData>
    {
        public DiskProgressReporter(DiskCallback callback)
            : base(callback != null ? (data) => callback(data) : null)
        {
        }

        public static IProgressReporter<DiskEraseCallbackData> FromCallback(DiskCallback callback)
        {
            return new DiskProgressReporter(callback);
        }
    }
}
