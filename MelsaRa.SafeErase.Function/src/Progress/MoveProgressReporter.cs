/*
 * Adapts a MoveCallback delegate to the generic callback reporter through a lambda; a null
 * callback stays null and gives a reporter that never cancels.
 */
using System;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Progress
{
    public class MoveProgressReporter : CallbackProgressReporter<ListMoveCallbackData>
    {
        public MoveProgressReporter(MoveCallback callback)
            : base(callback != null ? (data) => callback(data) : null)
        {
        }

        public static IProgressReporter<ListMoveCallbackData> FromCallback(MoveCallback callback)
        {
            return new MoveProgressReporter(callback);
        }
    }
}
