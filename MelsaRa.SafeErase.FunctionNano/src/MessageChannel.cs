/*
 * Static channel between engine-side code and the GUI: stop flags, a blocking question/answer
 * exchange, and engine pause and continue. SendQuestionEvent resets the shared WaitHandle, raises
 * QuestionEvent, and can block until SendAnswer stores a result and sets the handle. Pause and
 * continue use the same handle, so SendContinueEngine also releases a waiting question, leaving
 * PressedButtonResult empty from the reset.
 */
using System;
using System.Threading;

namespace MelsaRa.SafeErase.FunctionNano
{
    public class MessageChannel
    {
        /// <summary>
        /// Guards only the two stop flags; the pause flag and the answer string are read and
        /// written without it.
        /// </summary>
        private static readonly object LockObject = new object();


        private static bool _stopProcessing;
        private static bool _immediateStop;

        // True: Engine paused and is waiting for the GUI.
        // False: Start or unpaused Engine.
        private static bool _pausedEngine;

        public static bool StopProcessingRequested
        {
            get {
                lock (LockObject)
                {
                    return _stopProcessing;
                }
            }
            set {
                lock (LockObject)
                {
                    _stopProcessing = value;
                }
            }
        }

        public static bool ImmediateStopRequested
        {
            get {
                lock (LockObject)
                {
                    return _immediateStop;
                }
            }

            set
            {
                lock (LockObject)
                {
                    _immediateStop = value;
                }
            }
        }

        public static event QuestionEvent QuestionEvent;

        private static string _pressedButtonResult = string.Empty;
        public static string PathResult = string.Empty;
        public static bool QuestionEventListenersExist
        {
            get
            {
                // Logs a warning on every read while there is no subscriber.
                if (QuestionEvent == null)
                {
                    ServiceInterface.WriteToLog("!!! MessageChannel.QuestionEvent has no Listener !!!");
                }

                return QuestionEvent != null;
            }
        }

        private static void ResetQuestionAnswer()
        {
            _pressedButtonResult = string.Empty;
            // Resetting first keeps a Set left over from an earlier answer or continue from
            // letting the next wait pass at once.
            WaitHandle.Reset();
        }

        public static void SendQuestionEvent(QuestionEventArgs e, bool waitForAnswer)
        {
            ResetQuestionAnswer();

            if (QuestionEvent != null)
            {
                // Handlers run on the sender's thread. If a handler calls SendAnswer before
                // returning, the handle is already set and the wait below returns at once.
                QuestionEvent.Invoke(null, e);

                if (waitForAnswer)
                {
                    // No timeout: the caller stays blocked until SendAnswer or SendContinueEngine
                    // sets the handle.
                    WaitHandle.WaitOne();
                }
            }
            else
            {
                ServiceInterface.WriteToLog("!!! MessageChannel.QuestionEvent has no Listener !!!");
            }
        }

        public static void SendAnswer(string res)
        {
            // A null answer is stored as empty, so PressedButtonResult never returns null.
            _pressedButtonResult = res ?? string.Empty;

            WaitHandle.Set();
        }
        public static string PressedButtonResult
        {
            get { return _pressedButtonResult; }
        }

        /// <summary>
        /// Manual reset: once set, the handle stays signalled and releases every waiter until the
        /// next Reset.
        /// </summary>
        public static EventWaitHandle WaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

        public static EventHandler<PathNessaryEventArgs> PathNessaryEvent;

        /// <summary>
        /// True from SendPauseEngine until the next SendContinueEngine.
        /// </summary>
        public static bool CheckIfWaitForContinue()
        {
            return _pausedEngine;
        }

        public static void SendContinueEngine()
        {
            _pausedEngine = false;
            WaitHandle.Set();
            ServiceInterface.ContinueEngine();
        }

        public static void SendPauseEngine()
        {
            _pausedEngine = true;
            // Reset so that any wait on the handle blocks while the engine is paused.
            WaitHandle.Reset();
            ServiceInterface.PauseEngine();
        }

        public class QuestionEventArgs : EventArgs
        {
            public QuestionParameter QuestionParameters;

            public QuestionEventArgs() { }

            public QuestionEventArgs(QuestionParameter parameter)
            {
                QuestionParameters = parameter;
            }
        }

        public enum EIcon
        {
            Question,
            Info,
            Warning,
            Error
        }

        public struct QuestionParameter
        {
            public string Caption;
            public string MessageText;
            public string SecondMessageText;
            public string ButtonRightText;
            public string ButtonRightResult;
            public char ButtonRightResultChar;

            public string ButtonMiddleText;
            public string ButtonMiddleResult;
            public char ButtonMiddleResultChar;

            public string ButtonLeftText;
            public string ButtonLeftResult;
            public char ButtonLeftResultChar;

            public EIcon MessageIcon;

            public string DefaultDialogResult;

            public bool UseLargeButtons;

            public bool ShowRememberchk;
        }

        public class PathNessaryEventArgs : EventArgs
        {
            public PathNessaryEventArgs() { }
        }

    }
}
