using System;

namespace MelsaRa.SafeErase.Function.Orchestration;

public class InsertItemsIntoReportEventArgs:EventArgs
{
	/// <summary>
	/// Constant representing that no valid disk id was defined.
	/// Use InsertItemsIntoReportEventArgs constructor with parameter diskId.
	/// </summary>
	private const int DISKID_NOT_DEFINED=-1;
	private readonly DateTime _dt;
	private readonly bool _isSubTask;
	private readonly string _objectName;
	private readonly string _result;
	private readonly long _size;
	private readonly int _diskId;

	/// <summary>
	/// Both constructors stamp local time at creation, so DateTime records when the event was
	/// raised, not when it was handled.
	/// </summary>
	public InsertItemsIntoReportEventArgs(string objectName,long size,string result)
	{
		_objectName=objectName;
		_size=size;
		_dt=DateTime.Now;
		_result=result;
		_isSubTask=false;
		_diskId=DISKID_NOT_DEFINED;
	}

	/// <summary>
	/// Overload for events tied to a disk; the other leaves DiskId at -1.
	/// </summary>
	public InsertItemsIntoReportEventArgs(string objectName,long size,string result,int diskId)
	{
		_objectName=objectName;
		_size=size;
		_dt=DateTime.Now;
		_result=result;
		_isSubTask=false;
		_diskId=diskId;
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
