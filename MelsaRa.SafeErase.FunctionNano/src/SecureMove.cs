/*
 * Connects the native move engine to the managed side: StartProcessing registers
 * SecureMoveCallback and passes the file list and target to ServiceInterface.MoveFiles. The engine
 * then calls back with progress, errors and finished items, and these are turned into
 * SecureMoveChangedState and InsertItemsIntoReport events. When the engine reports an existing,
 * read-only or system file, PromptCallback asks the user through MessageChannel and maps the
 * pressed button to an engine answer. The static constructor installs PromptCallback before any
 * member of the class is used. _stopProcessingSent carries the stop state from StartProcessing
 * into the callbacks.
 */
using MelsaRa.SafeErase.FunctionNative;
using MelsaRa.SafeErase.FunctionNative.Logging;
using MelsaRa.SafeErase.FunctionNano.Configuration;
using MelsaRa.SafeErase.FunctionNano.Logging;
using MelsaRa.SafeErase.Resources.Properties;
using System;
using System.Globalization;
using System.Threading;

namespace MelsaRa.SafeErase.FunctionNano
{
    // Secure Move

    internal class SecureMove
    {
        private static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;

        /// <summary>
        /// Set once the callback has answered 0 for a non-immediate stop, so that answer is given
        /// only once per run; StartProcessing clears it again.
        /// </summary>
        private static bool _stopProcessingSent;

        /// <summary>
        /// Statically constructs the <see cref="SecureMove"/> class.
        /// </summary>
        static SecureMove()
        {
            // Runs once, before the class is first used, so the prompt handler is in place before
            // StartProcessing starts any move.
            ServiceInterface._userPrompt = PromptCallback;
        }

        /// <summary>
        /// Eventhandler to inform subscribed subscribers about event.
        /// </summary>
        internal static event EventHandler<ExecutionEventArgs> SecureMoveChangedState;

        /// <summary>
        /// Eventhandler to inform subscribed subscribers about event.
        /// </summary>
        internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

        /// <summary>
        /// PromptCallback.
        /// </summary>
        /// <param name="args">The arguments.</param>
        /// <returns>ESafeErasePromptAnswer.</returns>
        internal static NativeMethods.ESafeErasePromptAnswer PromptCallback(NativeMethods.PROMPT_CALLBACK args)
        {
            // Stays Exception unless a branch below picks another answer, including when a
            // question was shown but the pressed result matches none of the three buttons.
            NativeMethods.ESafeErasePromptAnswer retVal = NativeMethods.ESafeErasePromptAnswer.Exception;

            // The engine may call in from another thread, and that thread's UI culture decides
            // which language the Strings resources come from.
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
            {
                // Set new Thread Culture
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }

            // Only these three prompt reasons lead to a question; any other reason is answered
            // with Exception.
            if (args.iPromptReason == NativeMethods.ESafeErasePrompt.FileExist || args.iPromptReason == NativeMethods.ESafeErasePrompt.ReadOnly || args.iPromptReason == NativeMethods.ESafeErasePrompt.SysFile)
            {
                // With no listener to show the question, the file is answered with SkipItem
                // without asking.
                if (MessageChannel.QuestionEventListenersExist)
                {
                    string message = string.Empty;
                    switch (args.iPromptReason)
                    {
                        case NativeMethods.ESafeErasePrompt.FileExist:
                            // Each message is the reason text with the path filled in, followed by
                            // the shared continue question.
                            message = string.Format(Strings.SecureMoveFileExisting, args.szFilepath) + " " + Strings.SecureMoveContinue;
                            break;

                        case NativeMethods.ESafeErasePrompt.ReadOnly:
                            message = string.Format(Strings.SecureMoveReadonly, args.szFilepath) + " " + Strings.SecureMoveContinue;
                            break;

                        case NativeMethods.ESafeErasePrompt.SysFile:
                            message = string.Format(Strings.SecureMoveSystemFile, args.szFilepath) + " " + Strings.SecureMoveContinue;
                            break;
                    }

                    MessageChannel.QuestionEventArgs qargs = new MessageChannel.QuestionEventArgs();

                    qargs.QuestionParameters.Caption = Strings.SecureMoveFiles;
                    qargs.QuestionParameters.MessageText = message;
                    qargs.QuestionParameters.ButtonLeftText = Strings.Yes;
                    qargs.QuestionParameters.ButtonLeftResult = Strings.Yes;
                    // Each button's shortcut is the first character of its abbreviation resource,
                    // so these resources must not be empty.
                    qargs.QuestionParameters.ButtonLeftResultChar = Strings.YesAbbreviation[0];
                    qargs.QuestionParameters.ButtonMiddleText = Strings.YesAll;
                    qargs.QuestionParameters.ButtonMiddleResult = Strings.OK;
                    qargs.QuestionParameters.ButtonMiddleResultChar = Strings.YesAllAbbreviation[0];
                    qargs.QuestionParameters.ButtonRightText = Strings.No;
                    qargs.QuestionParameters.ButtonRightResult = Strings.No;
                    qargs.QuestionParameters.ButtonRightResultChar = Strings.NoAbbreviation[0];
                    qargs.QuestionParameters.MessageIcon = MessageChannel.EIcon.Question;
                    qargs.QuestionParameters.DefaultDialogResult = Strings.Yes;

                    // The answer is read from MessageChannel.PressedButtonResult right after this
                    // call, not from qargs.
                    MessageChannel.SendQuestionEvent(qargs, true);
                    // Mapping: Yes gives SkipAll, the middle button (whose result is Strings.OK)
                    // gives SkipAllImplicitly, and No gives SkipItem.
                    if (MessageChannel.PressedButtonResult == Strings.Yes)
                    {
                        retVal = NativeMethods.ESafeErasePromptAnswer.SkipAll;
                    }
                    else if (MessageChannel.PressedButtonResult == Strings.OK)
                    {
                        retVal = NativeMethods.ESafeErasePromptAnswer.SkipAllImplicitly;
                    }
                    else if (MessageChannel.PressedButtonResult == Strings.No)
                    {
                        retVal = NativeMethods.ESafeErasePromptAnswer.SkipItem;
                    }
                }
                else
                {
                    retVal = NativeMethods.ESafeErasePromptAnswer.SkipItem;
                }
            }
            else
            {
                retVal = NativeMethods.ESafeErasePromptAnswer.Exception;
            }

            return retVal;
        }

        /// <summary>
        /// Starts the processing.
        /// </summary>
        /// <param name="engineMethod">The engine method.</param>
        /// <param name="fileFoldersSplitted">The file folders splitted.</param>
        /// <param name="targetForMove">The target for move.</param>
        internal static void StartProcessing(NativeMethods.ESafeEraseMethode engineMethod, String fileFoldersSplitted, String targetForMove)
        {
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            // Cleared at every start so that a stop answered in an earlier run does not keep this
            // run from getting its own 0 answer.
            _stopProcessingSent = false;

            // A null or empty list returns before the callback is set, so nothing is moved and no
            // event is raised.
            if (string.IsNullOrEmpty(fileFoldersSplitted))
            {
                return;
            }

            // Set before MoveFiles so that progress from this run reaches SecureMoveCallback.
            ServiceInterface._listMoveCallback = SecureMoveCallback;

            // The last argument is the negation of the UseSolid user setting.
            ServiceInterface.MoveFiles(fileFoldersSplitted, targetForMove, engineMethod, !SharedConfig.UserSettings.UseSolid);
        }

        /// <summary>
        /// SecureMoveCallback.
        /// </summary>
        /// <param name="args">The arguments.</param>
        /// <returns>int (Warning: This is an return value for the native methods, the called Methods awaits an int even though it is used as a boolean)</returns>
        private static int SecureMoveCallback(NativeMethods._LISTMOVE_CALLBACK args)
        {
            // Set the new thread culture, because the callback may run in another thread
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
            {
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }

            // The return value goes back to the engine as a flag: 0 only here, and 1 on every
            // other path. An immediate stop answers 0 on every call. A non-immediate stop answers
            // 0 on the first call after the request; later calls fall through and are handled as
            // usual.
            if (MessageChannel.StopProcessingRequested)
            {
                if (MessageChannel.ImmediateStopRequested)
                {
                    return 0;
                }

                if (!MessageChannel.ImmediateStopRequested && !_stopProcessingSent)
                {
                    _stopProcessingSent = true;
                    return 0;
                }
            }

            // Built before the case is known, so every event below carries the engine's progress,
            // remaining time, item name and total bytes. iTimeRemain is taken as seconds, so 125
            // gives 2 minutes 5 seconds.
            ExecutionEventArgs eargs = new ExecutionEventArgs(SecureMoveTask.Instance)
                {
                    Result = !args.bIsErrorOccurred,
                    RemainingTime = Helper.GetFormatedTimeString(new TimeSpan(0, 0, 0, args.iTimeRemain)),
                    ProgressInPercent = args.iProgress,
                    ObjectName = args.szItemDoneName,
                    TotalBytesToDo = args.llTotalBytesA
                };

            // A pass of 0 of 0 means there is no pass data and leaves the field empty; values of 2
            // and 3 are formatted through Strings.NOfM.
            if ((args.iPassCurr == 0) && (args.iPassTotal == 0))
            {
                eargs.Pass = string.Empty;
            }
            else
            {
                eargs.Pass = string.Format(Strings.NOfM, args.iPassCurr, args.iPassTotal);
            }

            if ((args.iItemCurr == 0) && (args.iItemTotal == 0))
            {
                eargs.Itemcount = string.Empty;
            }
            else
            {
                // The counts get group separators from the current culture, so 12345 becomes
                // "12,345" under an English culture.
                eargs.Itemcount = string.Format(Strings.NOfM, args.iItemCurr.ToString("#,##0"), args.iItemTotal.ToString("#,##0"));
            }

            // These two step changes only raise a status event and return; any other step change
            // falls through to the checks below.
            if (args.bIsStepChange)
            {
                if (args.eProcessStep.HasFlag(NativeMethods.EProcessingStep.CalcRemainingTime))
                {
                    eargs.Status = Strings.CalculatingRemainingTime;
                    SecureMoveChangedState?.Invoke(null, eargs);

                    return 1;
                }

                if (args.eProcessStep.HasFlag(NativeMethods.EProcessingStep.DeletingObjects))
                {
                    eargs.Status = Strings.DeletingObjects;
                    SecureMoveChangedState?.Invoke(null, eargs);

                    return 1;
                }
            }

            if (args.bIsErrorOccurred)
            {
                // Codes with both bits 29 and 30 set are looked up as the program's own messages.
                // For example, 0x60000005 & 0x60000000 gives 0x60000000, while a code such as
                // 0x00000005 goes to the Win32 message text.
                if ((args.dwWin32Error & 0x60000000u) == 0x60000000u)
                {
                    eargs.ErrMsg = ManagedMethods.GetUserDefinedErrorMessage(args.dwWin32Error);
                }
                else
                {
                    eargs.ErrMsg = ManagedMethods.GetWin32ErrMsg(args.dwWin32Error);
                }

                // An error ends the item: the report gets the error text instead of the success
                // text, and the callback returns before the item-done branch.
                eargs.ExecutionFinished = true;
                eargs.DatagridViewLogRowMessage = eargs.ObjectName + " " + eargs.ErrMsg;

                // Log Execution results
                if (InsertItemsIntoReport != null)
                {
                    InsertItemsIntoReportEventArgs insertItemsIntoReportEventArgs = new InsertItemsIntoReportEventArgs(args.szItemDoneName, args.llItemDoneSize, eargs.ErrMsg);
                    InsertItemsIntoReport.Invoke(null, insertItemsIntoReportEventArgs);
                }

                SecureMoveChangedState?.Invoke(null, eargs);

                return 1;
            }

            // There is no return here, so a finished item can raise a second event from a step
            // branch below in the same callback.
            if (args.bIsItemDone)
            {
                eargs.Status = Strings.DeletingObjects;
                SecureMoveChangedState?.Invoke(null, eargs);

                // Log Execution results
                if (InsertItemsIntoReport != null)
                {
                    // A success entry uses Strings.SecureMoved with the finished item's own size.
                    InsertItemsIntoReportEventArgs insertItemsIntoReportEventArgs = new InsertItemsIntoReportEventArgs(args.szItemDoneName, args.llItemDoneSize, Strings.SecureMoved);
                    InsertItemsIntoReport.Invoke(null, insertItemsIntoReportEventArgs);
                }
            }

            // CopyObject is checked before CompletelyDone and CountObjects, so a callback with
            // several of these flags raises only the first one that matches.
            if (args.eProcessStep.HasFlag(NativeMethods.EProcessingStep.CopyObject))
            {
                eargs.DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, args.szItemDoneName);
                SecureMoveChangedState?.Invoke(null, eargs);

                return 1;
            }

            if (args.eProcessStep.HasFlag(NativeMethods.EProcessingStep.CompletelyDone))
            {
                // The final event forces 100 percent and success and clears the remaining time,
                // whatever the engine reported.
                eargs.ProgressInPercent = 100;
                eargs.Result = true;
                eargs.RemainingTime = string.Empty;
                eargs.DatagridViewLogRowMessage = Strings.FilesDeleted;
                SecureMoveChangedState?.Invoke(null, eargs);

                return 1;
            }

            if (args.eProcessStep.HasFlag(NativeMethods.EProcessingStep.CountObjects))
            {
                eargs.Status = Strings.CalculatingObjectCount;
                eargs.DatagridViewLogRowMessage = string.Empty;
                SecureMoveChangedState?.Invoke(null, eargs);

                return 1;
            }

            // If we got till here, then this process does not bother us and we "carry on"
            return 1;
        }
    }
}
