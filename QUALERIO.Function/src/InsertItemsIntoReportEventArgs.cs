/*
 * Holds one item to be added to a report, either as an XmlFileSystemObject or as loose values
 * (name, size, time, result, subtask flag). All fields are readonly and set only by one of four
 * constructors, so the properties just return them. The object-based constructors take the disk id
 * from the object and leave size, time and the subtask flag at their defaults. The value-based
 * constructors leave ObjectToInsert null and take the disk id from the caller or use -1.
 */
using System;
using FunctionCore;

namespace QUALERIO.Function
{
    internal class InsertItemsIntoReportEventArgs : EventArgs
    {
        #region Fields

        private readonly DateTime _dt;

        private readonly bool _isSubTask;

        private readonly string _objectName;

        private readonly XmlFileSystemObject _objectToInsert;

        private readonly string _result;

        private readonly long _size;

        private readonly int _diskId;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Reads objectToInsert.DiskId, so objectToInsert must not be null; the result stays an
        /// empty string.
        /// </summary>
        internal InsertItemsIntoReportEventArgs(XmlFileSystemObject objectToInsert)
        {
            _objectToInsert = objectToInsert;
            _objectName = string.Empty;
            _result = string.Empty;
            _diskId = objectToInsert.DiskId;
        }

        internal InsertItemsIntoReportEventArgs(XmlFileSystemObject objectToInsert, string result)
        {
            _objectToInsert = objectToInsert;
            _objectName = string.Empty;
            _result = string.Empty;
            // Replaces the empty default assigned just above with the caller's result.
            _result = result;
            _diskId = objectToInsert.DiskId;
        }

        internal InsertItemsIntoReportEventArgs(string objectName, long size, DateTime dt, string result, bool isSubtask)
        {
            _objectName = objectName;
            _size = size;
            _dt = dt;
            _result = result;
            _isSubTask = isSubtask;
            // -1 means no disk was given; the overload below takes an explicit id instead.
            _diskId = -1;
        }

        internal InsertItemsIntoReportEventArgs(string objectName, long size, DateTime dt, string result, bool isSubtask, int diskId)
        {
            _objectName = objectName;
            _size = size;
            _dt = dt;
            _result = result;
            _isSubTask = isSubtask;
            _diskId = diskId;
        }

        #endregion Constructors

        #region Internal Properties

        internal DateTime DateTime
        {
            get
            {
                return _dt;
            }
        }

        internal bool IsSubTask
        {
            get
            {
                return _isSubTask;
            }
        }

        internal string ObjectName
        {
            get
            {
                return _objectName;
            }
        }

        internal int DiskId
        {
            get
            {
                return _diskId;
            }
        }

        /// <summary>
        /// Null when one of the two value-based constructors was used.
        /// </summary>
        internal XmlFileSystemObject ObjectToInsert
        {
            get
            {
                return _objectToInsert;
            }
        }

        internal string Result
        {
            get
            {
                return _result;
            }
        }

        /// <summary>
        /// Zero when built from an XmlFileSystemObject, since those constructors never assign it.
        /// </summary>
        internal long Size
        {
            get
            {
                return _size;
            }
        }

        #endregion Internal Properties
    }
}
