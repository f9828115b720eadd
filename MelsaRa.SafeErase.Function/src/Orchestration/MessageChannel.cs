using System;
using System.Threading;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Orchestration;

/// <summary>
/// Process-wide static state shared between the engine threads and the interface; the stop flags
/// are read and written under a single lock.
/// </summary>
public class MessageChannel
{
	private static readonly object LockObject=new object();

	private static bool _stopProcessing;
	private static bool _immediateStop;
	private static bool _pausedEngine;

	public static bool StopProcessingRequested
	{
		get
		{
			lock(LockObject)
			{
				return _stopProcessing;
			}
		}
		set
		{
			lock(LockObject)
			{
				_stopProcessing=value;
			}
		}
	}

	public static bool ImmediateStopRequested
	{
		get
		{
			lock(LockObject)
			{
				return _immediateStop;
			}
		}
		set
		{
			lock(LockObject)
			{
				_immediateStop=value;
			}
		}
	}

	public static EventHandler<PathNessaryEventArgs> PathNessaryEvent;
	public static event QuestionEvent QuestionEvent;

	public class QuestionEventArgs:EventArgs
	{
		public QuestionParameter QuestionParameters;

		public QuestionEventArgs()
		{
		}

		public QuestionEventArgs(QuestionParameter parameter)
		{
			QuestionParameters=parameter;
		}
	}

	public class PathNessaryEventArgs:EventArgs
	{
		public PathNessaryEventArgs()
		{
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

	public static bool QuestionEventListenersExist
	{
		get
		{
			return QuestionEvent!=null;
		}
	}

	/// <summary>
	/// Manual reset: once SendAnswer sets it, it stays signalled until the next question resets it.
	/// </summary>
	public static EventWaitHandle WaitHandle=new EventWaitHandle(false,EventResetMode.ManualReset);

	private static string _pressedButtonResult=string.Empty;
	private static void ResetQuestionAnswer()
	{
		_pressedButtonResult=string.Empty;
		WaitHandle.Reset();
	}

	/// <summary>
	/// The answer is cleared before raising, so PressedButtonResult never shows the reply to an
	/// earlier question. With no listener it returns at once even when waitForAnswer is true,
	/// rather than blocking forever.
	/// </summary>
	public static void SendQuestionEvent(QuestionEventArgs e,bool waitForAnswer)
	{
		ResetQuestionAnswer();
		if(QuestionEvent!=null)
		{
			QuestionEvent(null,e);
			if(waitForAnswer)
				WaitHandle.WaitOne();
		}
	}

	/// <summary>
	/// A null answer is stored as an empty string before the waiting thread is released.
	/// </summary>
	public static void SendAnswer(string res)
	{
		_pressedButtonResult=res??string.Empty;
		WaitHandle.Set();
	}

	/// <summary>
	/// The answer a question closed without a button (Escape, the close button) counts as: the
	/// result of its No button, or no answer (empty) when it has none.
	/// </summary>
	public static string CancelResult(QuestionParameter parameter) =>
		new[] { parameter.ButtonRightResult, parameter.ButtonMiddleResult, parameter.ButtonLeftResult }
			.FirstOrDefault(result => result == Strings.No) ?? string.Empty;

	public static string PressedButtonResult
	{
		get { return _pressedButtonResult; }
	}

	public static string PathResult=string.Empty;

	public static bool CheckIfWaitForContinue()
	{
		return _pausedEngine;
	}
}
