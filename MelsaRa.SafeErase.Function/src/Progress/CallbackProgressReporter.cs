/*
 * Wraps a callback that returns false to ask for cancellation in a progress reporter that
 * remembers that request. Report forwards data only until the callback first returns false, and
 * from then on ShouldCancel stays true. A null callback, which CreateNull passes, makes Report do
 * nothing and the reporter never cancels.
 */
using System;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Progress
{
    public class CallbackProgressReporter<T> : IProgressReporter<T>
        where T : struct
    {
        private readonly Func<T, bool> _callback;
        private bool _cancelled;

        public CallbackProgressReporter(Func<T, bool> callback)
        {
            _callback = callback;
            _cancelled = false;
        }

        public void Report(T data)
        {
            if (_callback != null && !_cancelled)
            {
                var result = _callback(data);
                if (!result)
                {
                    // Once set, the flag is never cleared, so no later Report call reaches the
                    // callback.
                    _cancelled = true;
                }
            }
        }

        public bool ShouldCancel()
        {
            return _cancelled;
        }
    }

    public static class CallbackProgressReporter
    {
        public static IProgressReporter<T> Create<T>(Func<T, bool> callback)
            where T : struct
        {
            return new CallbackProgressReporter<T>(callback);
        }

        public static IProgressReporter<T> CreateNull<T>()
            where T : struct
        {
            return new CallbackProgressReporter<T>(null);
        }
    }
}
