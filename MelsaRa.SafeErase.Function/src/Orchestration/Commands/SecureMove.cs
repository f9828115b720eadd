/*
 * Runs a secure move of files and folders through the native service layer and turns its callbacks
 * into UI events. StartProcessing installs SecureMoveCallback as the progress handler and
 * PromptCallback as the prompt handler, then passes the list to ServiceInterface.MoveFiles.
 * Progress callbacks become ExecutionEventArgs raised on SecureMoveChangedState, and finished or
 * failed items also become rows raised on InsertItemsIntoReport. Prompts about existing, read-only
 * or system targets are put to the user through MessageChannel. The static _stopProcessingSent
 * flag is shared by all runs and is reset at each start.
 */
using System;
using System.Globalization;
using System.Threading;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Platform;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Orchestration.Commands;

internal class SecureMove
{
    /// <summary>
    /// Captured once in the static constructor. Each callback compares the thread's UI culture with
    /// it and reapplies it before reading localized Strings.
    /// </summary>
    private static readonly CultureInfo CurrentCulture;
    /// <summary>
    /// Set when a non-immediate stop has been answered with false, so later callbacks in the same
    /// run carry on reporting.
    /// </summary>
    private static bool _stopProcessingSent;

    /// <summary>
    /// Installs PromptCallback as soon as the class is first used, so prompts have a handler even
    /// before StartProcessing runs.
    /// </summary>
    static SecureMove() 
    {
        CurrentCulture = SharedConfig.CurrentCulture;
        ServiceInterface._userPrompt = new ServiceInterface._UserPrompt(PromptCallback);
    }

    /// <summary>
    /// Only three prompt reasons are handled; any other reason answers sepaUnknown. With no
    /// question listeners, those three answer sepaIgnore without asking anyone.
    /// </summary>
    internal static NativeMethods.ESafeErasePromptAnswer PromptCallback(NativeMethods.PROMPT_CALLBACK args)
    {
        if (!(Thread.CurrentThread.CurrentUICulture == CurrentCulture))
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;

        if (args.iPromptReason == NativeMethods.ESafeErasePrompt.sepSecuremoveFileExisting || args.iPromptReason == NativeMethods.ESafeErasePrompt.sepSecuremoveReadonly || args.iPromptReason == NativeMethods.ESafeErasePrompt.sepSecuremoveSystemfile)
        {
            if (MessageChannel.QuestionEventListenersExist)
            {
                var questionText = string.Empty;
                switch(args.iPromptReason)
                {
                    case NativeMethods.ESafeErasePrompt.sepSecuremoveFileExisting:
                        // Each message formats the path into the reason text and then appends the
                        // shared continue question.
                        questionText = string.Format(Strings.SecureMoveFileExisting, args.szFilepath) + " " + Strings.SecureMoveContinue;
                        break;
                    case NativeMethods.ESafeErasePrompt.sepSecuremoveReadonly:
                        questionText = string.Format(Strings.SecureMoveReadonly, args.szFilepath) + " " + Strings.SecureMoveContinue;
                        break;
                    case NativeMethods.ESafeErasePrompt.sepSecuremoveSystemfile:
                        questionText = string.Format(Strings.SecureMoveSystemFile, args.szFilepath) + " " + Strings.SecureMoveContinue;
                        break;
                }
                
                // The middle "Yes to all" button reports Strings.OK as its result, and that result
                // is what tells it apart from plain Yes below. Each shortcut key is the first
                // character of its abbreviation string.
                MessageChannel.QuestionEventArgs p = new MessageChannel.QuestionEventArgs
                {
                    QuestionParameters =
                    {
                        Caption = Strings.SecureMoveFiles,
                        MessageText = questionText,
                        ButtonLeftText = Strings.Yes,
                        ButtonLeftResult = Strings.Yes,
                        ButtonLeftResultChar = Strings.YesAbbreviation.ToCharArray()[0],
                        ButtonMiddleText = Strings.YesAll,
                        ButtonMiddleResult = Strings.OK,
                        ButtonMiddleResultChar = Strings.YesAllAbbreviation.ToCharArray()[0],
                        ButtonRightText = Strings.No,
                        ButtonRightResult = Strings.No,
                        ButtonRightResultChar = Strings.NoAbbreviation.ToCharArray()[0],
                        MessageIcon = MessageChannel.EIcon.Question,
                        DefaultDialogResult = Strings.Yes
                    }
                };

                // PressedButtonResult is read straight after this call, so the answer has to be in
                // place by the time the call returns.
                MessageChannel.SendQuestionEvent(p, true);

                if (MessageChannel.PressedButtonResult == Strings.Yes)
                    return NativeMethods.ESafeErasePromptAnswer.sepaAllow;
                if (MessageChannel.PressedButtonResult == Strings.OK)
                    return NativeMethods.ESafeErasePromptAnswer.sepaAllowAllways;
                // A result that matches none of the three buttons falls through to sepaUnknown.
                if (MessageChannel.PressedButtonResult == Strings.No)
                    return NativeMethods.ESafeErasePromptAnswer.sepaIgnore;
            }
            else
            {
                return NativeMethods.ESafeErasePromptAnswer.sepaIgnore;
            }
        }

        return NativeMethods.ESafeErasePromptAnswer.sepaUnknown;
    }

    internal static event EventHandler<ExecutionEventArgs>? SecureMoveChangedState;
    internal static event EventHandler<InsertItemsIntoReportEventArgs>? InsertItemsIntoReport;

    /// <summary>
    /// An empty list returns before the handlers are installed and MoveFiles is called, although
    /// the stop flag is still reset. The erase method is passed as its integer value.
    /// </summary>
    internal static void StartProcessing(EraseMethod engineMethod, string[] filesFolders, string targetForMove)
    {
        Thread.CurrentThread.CurrentUICulture = CurrentCulture;
        _stopProcessingSent = false;

        if (filesFolders.Length == 0)
            return;

        ServiceInterface._listMoveCallback = SecureMoveCallback;
        // Other commands put their own prompt handler in place; the move's questions are answered here.
        ServiceInterface._userPrompt = PromptCallback;
        ServiceInterface.MoveFiles(filesFolders, targetForMove, (int)engineMethod);
    }

    /// <summary>
    /// Returns false only on the stop paths; every other path returns true.
    /// </summary>
    private static bool SecureMoveCallback(ListMoveCallbackData args)
    {
        if (!(Thread.CurrentThread.CurrentUICulture == CurrentCulture))
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;

        if (MessageChannel.StopProcessingRequested)
        {
            // An immediate stop answers false on every callback, whereas a plain stop answers
            // false once and later callbacks run normally.
            if (MessageChannel.ImmediateStopRequested)
            {
                return false;
            }

            if (!MessageChannel.ImmediateStopRequested && !_stopProcessingSent)
            {
                _stopProcessingSent = true;
                return false;
            }
        }

        // TimeRemaining is taken as seconds. For example, 90 becomes a 1:30 TimeSpan before it is
        // formatted.
        ExecutionEventArgs e = new(SecureMoveTask.Instance)
        {
            Result = !args.IsErrorOccurred,
            RemainingTime = Helper.GetFormatedTimeString(new TimeSpan(0, 0, 0, args.TimeRemaining)),
            ProgressInPercent = args.Progress,
            ObjectName = args.ItemDoneName,
            TotalBytesToDo = args.TotalBytesAnalyze
        };

        // A count of zero of zero means there is no pass information, so the field is left blank
        // rather than showing "0 of 0". Item counts get group separators, for example 12345
        // becomes "12,345".
        if (args.PassCurrent == 0 && args.PassTotal == 0)
            e.Pass = string.Empty;
        else
            e.Pass = string.Format(Strings.NOfM, args.PassCurrent, args.PassTotal);

        if (args.ItemCurrent == 0 && args.ItemTotal == 0)
            e.Itemcount = string.Empty;
        else
            e.Itemcount = string.Format(Strings.NOfM, args.ItemCurrent.ToString("#,##0"), args.ItemTotal.ToString("#,##0"));

        // Step changes for the start or end of enumeration only update the status and return
        // before the error or item handling runs.
        if (args.IsStepChange)
        {
            if (args.ProcessStep.HasFlag(ListMoveProcessingStep.EnumStart))
            {
                e.Status = Strings.CalculatingRemainingTime;
                SecureMoveChangedState?.Invoke(null, e);
                return true;
            }

            if (args.ProcessStep.HasFlag(ListMoveProcessingStep.EnumComplete))
            {
                e.Status = Strings.DeletingObjects;
                SecureMoveChangedState?.Invoke(null, e);
                return true;
            }
        }

        if  (args.IsErrorOccurred)
        {
            // Codes that carry userDefinedErrorMessageFlag are looked up as application-defined
            // messages. All other codes are looked up as system messages.
            if ((args.Win32Error & ManagedMethods.userDefinedErrorMessageFlag) == ManagedMethods.userDefinedErrorMessageFlag)
                e.ErrMsg = ManagedMethods.GetUserDefinedErrorMessage(args.Win32Error);
            else
                e.ErrMsg = ManagedMethods.GetWin32ErrMsg(args.Win32Error);

            e.ExecutionFinished = true;
            e.DatagridViewLogRowMessage = e.ObjectName + " " + e.ErrMsg;

            // The report row carries the error text in place of the SecureMoved status.
            InsertItemsIntoReportEventArgs de = new(args.ItemDoneName, args.ItemDoneSize, e.ErrMsg);
            InsertItemsIntoReport?.Invoke(null, de);
            SecureMoveChangedState?.Invoke(null, e);

            return true;
        }
        
        // Item completion is checked before the Move step, so a finished item is always reported
        // rather than shown as still moving.
        if (args.IsItemDone)
        {
            InsertItemsIntoReportEventArgs de = new(args.ItemDoneName, args.ItemDoneSize, Strings.SecureMoved);
            e.Status = Strings.DeletingObjects;
            e.DatagridViewLogRowMessage = string.Format(Strings.DeletedObject, args.ItemDoneName);
            InsertItemsIntoReport?.Invoke(null, de);
            SecureMoveChangedState?.Invoke(null, e);

            return true;
        }

        if (args.ProcessStep.HasFlag(ListMoveProcessingStep.Move))
        {
            // Ongoing per-item move progress updates the display but is kept out of the log.
            e.SuppressFromLog = true;
            e.DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, args.ItemDoneName);
            SecureMoveChangedState?.Invoke(null, e);

            return true;
        }

        if (args.ProcessStep.HasFlag(ListMoveProcessingStep.RunComplete))
        {
            // Forces full progress and success whatever the final callback reported.
            e.ProgressInPercent = 100;

            e.Result = true;
            e.RemainingTime = string.Empty;
            e.DatagridViewLogRowMessage = Strings.FilesDeleted;

            SecureMoveChangedState?.Invoke(null, e);
            return true;
        }

        if (args.ProcessStep.HasFlag(ListMoveProcessingStep.Enum))
        {
            e.Status = Strings.CalculatingObjectCount;
            e.DatagridViewLogRowMessage = string.Empty;
            SecureMoveChangedState?.Invoke(null, e);
            return true;
        }

        // Callbacks that match no branch raise no event.
        return true;
    }
}
