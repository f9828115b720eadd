/*
 * Adapts a ListCallback delegate to the generic callback reporter by wrapping it in a lambda; a
 * null callback stays null and gives a reporter that never cancels.
 */
using System;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Progress
{
    public class ListProgressReporter : CallbackProgressReporter<ListEraseCallbackData>
    {
        public ListProgressReporter(ListCallback callback)
            : base(callback != null ? (data) => callback(data) : null)
        {
        }

        public static IProgressReporter<ListEraseCallbackData> FromCallback(ListCallback callback)
        {
            return new ListProgressReporter(callback);
        }
    }
}
