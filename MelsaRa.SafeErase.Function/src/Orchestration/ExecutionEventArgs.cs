using System;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Function.Orchestration;

public class ExecutionEventArgs:EventArgs
{
	/// <summary>
	/// Same -1 sentinel as InsertItemsIntoReportEventArgs, meaning the event is not tied to a disk.
	/// </summary>
	private const int DISKID_NOT_DEFINED=-1;

	/// <summary>
	/// A new instance starts unfinished, with an empty object name and no disk; all other fields
	/// stay at their defaults until set.
	/// </summary>
	public ExecutionEventArgs(BaseTask task)
	{
		ExecutionFinished=false;
		ObjectName=string.Empty;
		DiskId=DISKID_NOT_DEFINED;
		Task=task;
	}

	public string NameOfFileSystemObject { get; set; }
	public bool ExecutionFinished { get; set; }
	public string DatagridViewLogRowMessage { get; set; }
	public bool SuppressFromLog { get; set; }
	public string ErrMsg { get; set; }
	public string Itemcount { get; set; }
	public string ObjectName { get; set; }
	public string Pass { get; set; }
	public int ProgressInPercent { get; set; }
	public string RemainingTime { get; set; }
	public bool Result { get; set; }
	public string Status { get; set; }
	/// <summary>The step finished, but with something the user should look at.</summary>
	public bool IsWarning { get; set; }
	/// <summary>The Win32 error of a failed item; 0 when none.</summary>
	public uint ErrorCode { get; set; }
	public long TotalBytesToDo { get; set; }
	public int DiskId { get; set; }
	public BaseTask Task { get; private set; }
}
