/*
 * Carries the state of one task run from the code that executes it to its listeners. The task is
 * fixed at construction, while progress, status text, error message, counts and the result are
 * plain settable properties filled in by the sender. Only ObjectName and DiskId get starting
 * values, so the other strings stay null until they are set.
 */
using System;
using FunctionCore;

namespace QUALERIO.Function
{
    internal class ExecutionEventArgs : EventArgs
    {
        internal ExecutionEventArgs(BaseTask task)
        {
            Task = task;
            ObjectName = string.Empty;
            // -1 marks that no disk applies to this event; the sender sets a real id when one
            // does.
            DiskId = -1;
        }

        internal string NameOfFileSystemObject
        {
            get;
            set;
        }

        internal string TaskName
        {
            get;
            set;
        }

        internal bool ExecutionFinished
        {
            get;
            set;
        }

        internal string DatagridViewLogRowMessage
        {
            get;
            set;
        }

        internal string ErrMsg
        {
            get;
            set;
        }

        internal string Itemcount
        {
            get;
            set;
        }

        internal string ObjectName
        {
            get;
            set;
        }

        internal string Pass
        {
            get;
            set;
        }

        internal int ProgressInPercent
        {
            get;
            set;
        }

        internal string RemainingTime
        {
            get;
            set;
        }

        internal bool Result
        {
            get;
            set;
        }

        internal string Status
        {
            get;
            set;
        }

        internal long TotalBytesToDo
        {
            get;
            set;
        }

        internal int DiskId
        {
            get;
            set;
        }

        /// <summary>
        /// Built on each read, e.g. Status "Erasing" and 42 percent give "Erasing ... 42%"; a null
        /// Status yields " ... 42%".
        /// </summary>
        internal string StatusWithPercent
        {
            get
            {
                return $"{Status} ... {ProgressInPercent}%";
            }
        }


        /// <summary>
        /// Only the constructor sets this, so the event keeps the same task for its whole life.
        /// </summary>
        internal BaseTask Task
        {
            get;
            private set;
        }

    }
}
