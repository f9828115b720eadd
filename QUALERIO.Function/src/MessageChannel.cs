/*
 * Static channel, shared by the whole process, through which engine code asks the user questions
 * and pauses or resumes. SendQuestionEvent clears the last answer, resets the wait handle and
 * raises QuestionEvent, and it can block until a listener calls SendAnswer. SendAnswer stores the
 * answer and signals the handle, after which PressedButtonResult holds it. The same manual-reset
 * handle is also set by SendContinueEngine and reset by SendPauseEngine, so pausing and a pending
 * question act on one signal.
 */
using System;
using System.Threading;
using FunctionCore;

namespace QUALERIO.Function
{
    public class MessageChannel
    {

        #region Variables

        /// <summary>
        /// Guards only the two stop flags below.
        /// </summary>
        private static readonly object LockObject = new object();
        /// <summary>
        /// Manual reset: once set, it stays signalled and releases every waiter until Reset is
        /// called.
        /// </summary>
        public static EventWaitHandle WaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        private static bool _stopProcessing = false;
        private static bool _immediateStop = false;
        private static string _pressedButtonResult = string.Empty;
        private static bool _pausedEngine = false;
        public static string PathResult = string.Empty;

        #endregion


        #region Eventhandler

        public static EventHandler<PathNessaryEventArgs> PathNessaryEvent;

        public static event QuestionEvent QuestionEvent;

        #endregion


        #region Listeners

        /// <summary>
        /// Read and written under LockObject, so each access sees the latest value stored through
        /// this property.
        /// </summary>
        internal static bool StopProcessingRequested
        {
            get
            {
                lock (LockObject)
                    return _stopProcessing;
            }
            set
            {
                lock (LockObject)
                    _stopProcessing = value;
            }
        }

        internal static bool ImmediateStopRequested
        {
            get
            {
                lock (LockObject)
                    return _immediateStop;
            }
            set
            {
                lock (LockObject)
                    _immediateStop = value;
            }
        }

        /// <summary>
        /// Logs a warning on every read while nobody subscribes, then reports whether any
        /// subscriber exists.
        /// </summary>
        public static bool QuestionEventListenersExist
        {
            get
            {
                if (QuestionEvent == null)
                    ServiceInterface.WriteToLog("!!! MessageChannel.QuestionEvent has no Listener !!!");

                return (QuestionEvent != null);
            }

        }

        #endregion


        #region EIcon

        public enum EIcon
        {
            Question,
            Info,
            Warning,
            Error
        }

        #endregion


        #region QuestionParameters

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
            public SettingsClass.SetBoolSettingDelegate SetSettingAfterClose;
            public EIcon MessageIcon;
            public string DefaultDialogResult;
            public bool UseLargeButtons;
            public bool ShowRememberchk;
        }

        #endregion


        #region QuestionEventArgs

        public class QuestionEventArgs : EventArgs
        {
            public QuestionParameter QuestionParameters;

            public QuestionEventArgs()
            {
            }

            public QuestionEventArgs(QuestionParameter parameter)
            {

                QuestionParameters = parameter;
            }
        }

        #endregion


        #region PathNessaryEventArgs

        public class PathNessaryEventArgs : EventArgs
        {

            public PathNessaryEventArgs()
            {
            }
        }

        #endregion


        #region QuestionEvent


        /// <summary>
        /// Runs before a question is raised, so that a stale answer or an already-set handle cannot
        /// satisfy the next wait.
        /// </summary>
        private static void ResetQuestionAnswer()
        {
            _pressedButtonResult = string.Empty;
            WaitHandle.Reset();
        }

        public static void SendQuestionEvent(QuestionEventArgs e, bool waitForAnswer)
        {
            ResetQuestionAnswer();

            if (QuestionEvent != null)
            {
                // Raised with a null sender; the handlers run synchronously on the calling thread
                // before any wait starts.
                QuestionEvent(null, e);

                // Blocks with no timeout until SendAnswer or SendContinueEngine sets the handle.
                if (waitForAnswer)
                    WaitHandle.WaitOne();
            }
            else
                ServiceInterface.WriteToLog("!!! MessageChannel.QuestionEvent has no Listener !!!");
        }

        /// <summary>
        /// The answer is stored before the handle is set, so the released thread finds it when
        /// WaitOne returns.
        /// </summary>
        public static void SendAnswer(string res)
        {
            _pressedButtonResult = res;
            WaitHandle.Set();
        }

        public static string PressedButtonResult
        {
            get
            {
                return _pressedButtonResult;
            }
        }
        #endregion


        #region Wait for Continue
        /// <summary>
        /// Returns the flag that SendPauseEngine sets and SendContinueEngine clears.
        /// </summary>
        public static bool CheckIfWaitForContinue()
        {
            return _pausedEngine;
        }

        public static void SendContinueEngine()
        {
            _pausedEngine = false;

            // Setting the shared handle also releases any thread waiting on a question.
            WaitHandle.Set();
            ServiceInterface.ContinueEngine();
        }

        public static void SendPauseEngine()
        {
            _pausedEngine = true;

            // After this reset, any WaitOne on the handle blocks until it is set again.
            WaitHandle.Reset();
            ServiceInterface.PauseEngine();
        }
        #endregion
    }
}
