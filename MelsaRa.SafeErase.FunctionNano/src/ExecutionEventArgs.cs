using System;

namespace MelsaRa.SafeErase.FunctionNano
{
    /// <summary>
    /// Progress and result data for one task. DiskId -1 means no disk id, as in
    /// InsertItemsIntoReportEventArgs, and ObjectName starts empty rather than null.
    /// </summary>
    public class ExecutionEventArgs : EventArgs
    {
        public ExecutionEventArgs(BaseTask task)
        {
            Task = task;
            ObjectName = string.Empty;
            DiskId = -1;
        }

        public string NameOfFileSystemObject { get; set; }

        public bool ExecutionFinished { get; set; }

        public string DatagridViewLogRowMessage { get; set; }

        public string ErrMsg { get; set; }

        public string Itemcount { get; set; }

        public string ObjectName { get; set; }

        public string Pass { get; set; }

        public int ProgressInPercent { get; set; }

        public string RemainingTime { get; set; }

        public bool Result { get; set; }

        public string Status { get; set; }

        public long TotalBytesToDo { get; set; }

        public int DiskId { get; set; }

        public BaseTask Task { get; private set; }
    }
}
