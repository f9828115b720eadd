/*
 * Adapts a FreeSpaceCallback delegate to the generic callback reporter by wrapping it in a lambda;
 * a null callback stays null and gives a reporter that never cancels.
 */
using System;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Progress
{
    public class FreeSpaceProgressReporter : CallbackProgressReporter<FreeSpaceWipingCallbackData>
    {
        public FreeSpaceProgressReporter(FreeSpaceCallback callback)
            : base(callback != null ? (data) => callback(data) : null)
        {
        }

        public static IProgressReporter<FreeSpaceWipingCallbackData> FromCallback(FreeSpaceCallback callback)
        {
            return new FreeSpaceProgressReporter(callback);
        }
    }
}
