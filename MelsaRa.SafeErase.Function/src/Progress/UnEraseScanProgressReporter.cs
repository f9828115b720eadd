/*
 * Adapts an UnEraseScanCallback delegate to the generic callback reporter by wrapping it in a
 * lambda; a null callback stays null and gives a reporter that never cancels.
 */
using System;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Progress
{
    public class UnEraseScanProgressReporter : CallbackProgressReporter<UnEraseScanCallbackData>
    {
        public UnEraseScanProgressReporter(Platform.Eal.UnEraseScanCallback callback)
            : base(callback != null ? (data) => callback(data) : null)
        {
        }

        public static IProgressReporter<UnEraseScanCallbackData> FromCallback(Platform.Eal.UnEraseScanCallback callback)
        {
            return new UnEraseScanProgressReporter(callback);
        }
    }
}
