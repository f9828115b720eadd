using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Platform;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using static MelsaRa.SafeErase.Function.Platform.NativeTypes;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Orchestration.Commands;

internal class DeleteTrash
{
	private static bool _analyseOnly;

	private static readonly CultureInfo CurrentCulture=SharedConfig.CurrentCulture;
	private static bool _stopProcessingSent;

	// Last non-empty object name reported by the engine; used when an erase step carries none.
	private static string _cachedObjectName;

	/// <summary>
	/// The shell call is used only to reset the recycle bin icon once the native engine has wiped
	/// its contents.
	/// </summary>
	[DllImport("shell32.dll",CharSet=CharSet.Unicode)] // SHEmptyRecycleBin Win32 API
	private static extern uint SHEmptyRecycleBin(
		nint hwnd,
		string pszRootPath,
		RecycleFlag dwFlags);

	internal static event EventHandler<ExecutionEventArgs> DeleteTrashChangedState;

	internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

	internal static void StartProcessing(EraseMethod engineMethod,bool analyzeOnly)
	{
		Thread.CurrentThread.CurrentUICulture=CurrentCulture;

		_analyseOnly=analyzeOnly;
		_cachedObjectName=string.Empty;
		_stopProcessingSent=false;

		string sidCurrentUser=ManagedMethods.GetSIDOfCurrentUser();
		ServiceInterface.WriteToLog("SID: "+sidCurrentUser);

		// The callback must be set before ProcessTrash, since the engine reports every step
		// through it.
		ServiceInterface._listCallback=DelFileCallback;

		ServiceInterface.ProcessTrash(sidCurrentUser,(int)engineMethod,analyzeOnly);

		ServiceInterface.WriteToLog("Successfully processed trash. Use now EmptyRecycleBin function of windows to reset desktop icon.");

		if(!analyzeOnly&&!MessageChannel.StopProcessingRequested)
		{
			SHEmptyRecycleBin(0,null,RecycleFlag.NoConfirmation|RecycleFlag.NoSound);

			ServiceInterface.WriteToLog("Resetted Desktop icon of recycle bin");
		}
	}

	/// <summary>
	/// Returning false asks the native engine to stop; true lets it continue.
	/// </summary>
	private static bool DelFileCallback(ListEraseCallbackData ptArgs)
	{
		// Callbacks can come in on engine threads, so the UI culture is set again to keep the
		// localized strings in the chosen language.
		if(Thread.CurrentThread.CurrentUICulture!=CurrentCulture)
			Thread.CurrentThread.CurrentUICulture=CurrentCulture;

		if(MessageChannel.StopProcessingRequested)
		{
			// Hard-stop: abort native wipe right away.
			if(MessageChannel.ImmediateStopRequested)
				return false;

			// Soft stop: signal the engine only once.
			if(!MessageChannel.ImmediateStopRequested&&!_stopProcessingSent)
			{
				_stopProcessingSent=true;
				return false;
			}
		}

		if(ptArgs.CheckForCancelOnly)
			return true;

		if(ptArgs.IsStepChange)
		{
			if(ptArgs.ProcessStep.HasFlag(ListEraseProcessingStep.EnumStart))
			{
				var args=new ExecutionEventArgs(DeleteRecyclerTask.Instance)
				{
					Status=Strings.CalculatingRemainingTime,
					Result=true
				};

				DeleteTrashChangedState?.Invoke(null,args);
			}

			if(ptArgs.ProcessStep.HasFlag(ListEraseProcessingStep.EnumComplete))
			{
				var args=new ExecutionEventArgs(DeleteRecyclerTask.Instance)
				{
					Status=Strings.DeletingObjects,
					Result=true
				};

				DeleteTrashChangedState?.Invoke(null,args);
			}
		}

		var eventArgs=new ExecutionEventArgs(DeleteRecyclerTask.Instance)
		{
			Result=!ptArgs.IsErrorOccurred
		};

		// TimeRemaining is taken as seconds.
		var timeRemaining=new TimeSpan(0,0,0,ptArgs.TimeRemaining);
		eventArgs.RemainingTime=Helper.GetFormatedTimeString(timeRemaining);

		// When both counts are zero there is no pass or item info, so the field is left blank
		// instead of showing "0 of 0".
		if(ptArgs.PassCurrent==0&&ptArgs.PassTotal==0)
			eventArgs.Pass=string.Empty;
		else
			eventArgs.Pass=string.Format(Strings.NOfM,ptArgs.PassCurrent,ptArgs.PassTotal);

		if(ptArgs.ItemCurrent==0&&ptArgs.ItemTotal==0)
			eventArgs.Itemcount=string.Empty;
		else
			eventArgs.Itemcount=string.Format(Strings.NOfM,ptArgs.ItemCurrent.ToString("#,##0"),
				ptArgs.ItemTotal.ToString("#,##0"));

		eventArgs.ProgressInPercent=ptArgs.Progress;
		eventArgs.ObjectName=ptArgs.ItemName;
		eventArgs.Status=Strings.DeletingObjects;
		eventArgs.TotalBytesToDo=ptArgs.TotalBytesAnalyze;

		if(!string.IsNullOrEmpty(eventArgs.ObjectName))
			_cachedObjectName=eventArgs.ObjectName;

		if(ptArgs.IsErrorOccurred)
		{
			eventArgs.ExecutionFinished=true;

			// Check if error msg is actually a custom message
			if((ptArgs.Win32Error&ManagedMethods.userDefinedErrorMessageFlag)==ManagedMethods.userDefinedErrorMessageFlag)
				eventArgs.ErrMsg=ManagedMethods.GetUserDefinedErrorMessage(ptArgs.Win32Error);
			else
				eventArgs.ErrMsg=ManagedMethods.GetWin32ErrMsg(ptArgs.Win32Error);

			eventArgs.DatagridViewLogRowMessage=eventArgs.ObjectName+" "+ManagedMethods.GetWin32ErrMsg(ptArgs.Win32Error);

			var insertItemsIntoReportEventArgs=new InsertItemsIntoReportEventArgs(eventArgs.ObjectName,ptArgs.ItemDoneSize,eventArgs.ErrMsg);
			InsertItemsIntoReport?.Invoke(null,insertItemsIntoReportEventArgs);

			DeleteTrashChangedState?.Invoke(null,eventArgs);

			return true;
		}

		// In analyze-only mode a found item is reported as erasable but is not erased.
		if(ptArgs.IsItemFound&&_analyseOnly)
		{
			eventArgs.DatagridViewLogRowMessage=string.Format(Strings.DeletingObject,eventArgs.ObjectName);
			var insertItemsIntoReportEventArgs=new InsertItemsIntoReportEventArgs(eventArgs.ObjectName,ptArgs.ItemDoneSize,Strings.CanSecurelyDeleted);
			InsertItemsIntoReport?.Invoke(null,insertItemsIntoReportEventArgs);

			DeleteTrashChangedState?.Invoke(null,eventArgs);

			return true;
		}

		if(ptArgs.IsItemErase)
		{
			// Per-item progress updates are kept out of the log; only finished items and errors
			// are written as rows.
			eventArgs.SuppressFromLog=true;
			eventArgs.DatagridViewLogRowMessage=string.Format(Strings.DeletingObject,eventArgs.ObjectName);
			DeleteTrashChangedState?.Invoke(null,eventArgs);

			return true;
		}

		if(ptArgs.IsItemDone)
		{
			var insertItemsIntoReportEventArgs=new InsertItemsIntoReportEventArgs(eventArgs.ObjectName,ptArgs.ItemDoneSize,Strings.SecurelyDeleted);
			eventArgs.DatagridViewLogRowMessage=string.Format(Strings.DeletedObject,eventArgs.ObjectName);
			InsertItemsIntoReport?.Invoke(null,insertItemsIntoReportEventArgs);

			DeleteTrashChangedState?.Invoke(null,eventArgs);

			return true;
		}

		if(ptArgs.ProcessStep.HasFlag(ListEraseProcessingStep.Enum))
		{
			eventArgs.Status=Strings.CalculatingObjectCount;
			DeleteTrashChangedState?.Invoke(null,eventArgs);
			return true;
		}

		if(ptArgs.ProcessStep.HasFlag(ListEraseProcessingStep.Erase))
		{
			// Erase steps may arrive without a name, so the last name reported is shown instead.
			if(string.IsNullOrEmpty(eventArgs.ObjectName))
				eventArgs.ObjectName=_cachedObjectName;

			eventArgs.SuppressFromLog=true;
			eventArgs.DatagridViewLogRowMessage=string.Format(Strings.DeletingObject,eventArgs.ObjectName);
			DeleteTrashChangedState?.Invoke(null,eventArgs);
			return true;
		}

		if(ptArgs.ProcessStep.HasFlag(ListEraseProcessingStep.RunComplete))
		{
			eventArgs.ProgressInPercent=100;
			eventArgs.Result=true;
			eventArgs.RemainingTime="";
			eventArgs.DatagridViewLogRowMessage=Strings.FilesDeleted;

			DeleteTrashChangedState?.Invoke(null,eventArgs);

			return true;
		}

		return true;
	}
}
