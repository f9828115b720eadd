using System;

namespace MelsaRa.SafeErase.FunctionNano
{
    /// <summary>
    /// One report line per object. Both constructors stamp the local time at construction and
    /// always set IsSubTask to false.
    /// </summary>
    public class InsertItemsIntoReportEventArgs : EventArgs
    {
        readonly DateTime _dt;
        readonly bool _isSubTask;
        readonly string _objectName;
        readonly string _result;
        readonly long _size;
        readonly int _diskId;

        public InsertItemsIntoReportEventArgs(string objectName, long size, string result)
        {
            _objectName = objectName;
            _size = size;
            _dt = DateTime.Now;
            _result = result;
            _isSubTask = false;
            // The second constructor takes a real disk id in place of this -1.
            _diskId = -1; // signifies no disk id
        }
        public InsertItemsIntoReportEventArgs(string objectName, long size, string result, int diskId)
        {
            _objectName = objectName;
            _size = size;
            _dt = DateTime.Now;
            _result = result;
            _isSubTask = false;
            _diskId = diskId;
        }
        public DateTime DateTime
        {
            get { return _dt; }
        }

        public bool IsSubTask
        {
            get { return _isSubTask; }
        }

        public string ObjectName
        {
            get { return _objectName; }
        }

        public int DiskId
        {
            get { return _diskId; }
        }

        public string Result
        {
            get { return _result; }
        }

        public long Size
        {
            get { return _size; }
        }
    }
}
