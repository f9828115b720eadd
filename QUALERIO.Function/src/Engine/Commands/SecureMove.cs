/*
 * Moves a list of files and folders to a target through the native service, and turns its
 * callbacks into UI state events, report rows and answers to questions about existing, read-only
 * and system files. StartProcessing resets the stop flag, registers SecureMoveCallback and calls
 * MoveFiles. The service then reports progress through SecureMoveCallback and asks its questions
 * through PromptCallback, which the static constructor registers. All state is static and shared
 * by every move started through this class.
 */
namespace QUALERIO.Function.Engine.Commands
{
	using MelsaRa.SafeErase.FunctionNative;
	using System;
	using System.Globalization;
	using System.Threading;
	using FunctionCore;
	using FunctionCore.StringResources;
	using ServiceInterface = FunctionCore.ServiceInterface;
	using QUALERIO.Function.Properties;
	using QUALERIO.Function.Task;
	using QUALERIO.Function.Engine.CsManagedBridge;

    internal class SecureMove
    {
        /// <summary>
        /// Set once in the static constructor from the configured language.
        /// </summary>
        private static readonly CultureInfo CurrentCulture;
        /// <summary>
        /// Whether the single stop answer has already been given in this move; StartProcessing
        /// resets it.
        /// </summary>
        private static bool _stopProcessingSent;

        internal static event EventHandler<ExecutionEventArgs> SecureMoveChangedState;


        internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;


        /// <summary>
        /// Runs before the class is first used and registers the prompt handler in the shared
        /// ServiceInterface slot. FreeSpaceWiping's constructor assigns the same slot, so whichever
        /// ran last answers the prompts.
        /// </summary>
        static SecureMove()
        {
            CurrentCulture = new CultureInfo(SettingsClass.Language);
            ServiceInterface._userPrompt = PromptCallback;
        }

        /// <summary>
        /// Answers only existing-file, system-file and read-only prompts, and any other reason gets
        /// Error. Without question listeners the answer is Ignore.
        /// </summary>
        internal static NativeMethods.ESafeErasePromptAnswer PromptCallback(NativeMethods.PROMPT_CALLBACK args)
        {
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
            {
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }

            if (args.iPromptReason == NativeMethods.ESafeErasePrompt.AskForFileExisting ||
                args.iPromptReason == NativeMethods.ESafeErasePrompt.AskForSystemFile ||
                args.iPromptReason == NativeMethods.ESafeErasePrompt.AskForReadonlyFile)
            {
                if (MessageChannel.QuestionEventListenersExist)
                {
                    // The message is the reason's text with the file path inserted, followed by
                    // the shared continue question.
                    var message = string.Empty;
                    switch (args.iPromptReason)
                    {
                        case NativeMethods.ESafeErasePrompt.AskForFileExisting:
                            message = string.Format("{0} {1}",
                                                    string.Format(Strings.SecureMoveFileExisting, args.szFilepath),
                                                    Strings.SecureMoveContinue);
                            break;
                        case NativeMethods.ESafeErasePrompt.AskForReadonlyFile:
                            message = string.Format("{0} {1}",
                                                    string.Format(Strings.SecureMoveReadonly, args.szFilepath),
                                                    Strings.SecureMoveContinue);
                            break;
                        case NativeMethods.ESafeErasePrompt.AskForSystemFile:
                            message = string.Format("{0} {1}",
                                                    string.Format(Strings.SecureMoveSystemFile, args.szFilepath),
                                                    Strings.SecureMoveContinue);
                            break;
                    }

                    var newArgs = new MessageChannel.QuestionEventArgs();
                    newArgs.QuestionParameters.Caption = Strings.SecureMoveFiles;
                    newArgs.QuestionParameters.MessageText = message;
                    newArgs.QuestionParameters.ButtonLeftText = Strings.Yes;
                    newArgs.QuestionParameters.ButtonLeftResult = Strings.Yes;
                    newArgs.QuestionParameters.ButtonLeftResultChar = Strings.YesAbbreviation[0];
                    newArgs.QuestionParameters.ButtonMiddleText = Strings.YesAll;
                    // Yes to all reports OK as its result, which is how it is told apart from Yes
                    // below.
                    newArgs.QuestionParameters.ButtonMiddleResult = Strings.OK;
                    newArgs.QuestionParameters.ButtonMiddleResultChar = Strings.YesAllAbbreviation[0];
                    newArgs.QuestionParameters.ButtonRightText = Strings.No;
                    newArgs.QuestionParameters.ButtonRightResult = Strings.No;
                    newArgs.QuestionParameters.ButtonRightResultChar = Strings.NoAbbreviation[0];
                    newArgs.QuestionParameters.MessageIcon = MessageChannel.EIcon.Question;
                    newArgs.QuestionParameters.DefaultDialogResult = Strings.Yes;

                    MessageChannel.SendQuestionEvent(newArgs, showMessageBox: true);

                    // Yes maps to Yes, OK maps to YesAll and No maps to Ignore; any other result
                    // falls through to Error at the end.
                    if (MessageChannel.PressedButtonResult == Strings.Yes)
                    {
                        return NativeMethods.ESafeErasePromptAnswer.Yes;
                    }
                    else if (MessageChannel.PressedButtonResult == Strings.OK)
                    {
                        return NativeMethods.ESafeErasePromptAnswer.YesAll;
                    }
                    else if (MessageChannel.PressedButtonResult == Strings.No)
                    {
                        return NativeMethods.ESafeErasePromptAnswer.Ignore;
                    }
                }
                else
                {
                    return NativeMethods.ESafeErasePromptAnswer.Ignore;
                }
            }


            return NativeMethods.ESafeErasePromptAnswer.Error;
        }

        /// <summary>
        /// fileFoldersSplitted holds all sources in one string and is passed unchanged to
        /// MoveFiles. Empty or null input returns before any callback is registered, and UseSolid
        /// is inverted for the last argument.
        /// </summary>
        internal static void StartProcessing(NativeMethods.ESafeEraseMethode engineMethod, bool analyzeOnly, string fileFoldersSplitted, string targetForMove)
        {
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            // Reset before the empty check, so every run starts with no stop answer given.
            _stopProcessingSent = false;
            if (string.IsNullOrEmpty(fileFoldersSplitted))
            {
                return;
            }
            // Registered right before the call so that progress from this move reaches this class.
            ServiceInterface._listMoveCallback = SecureMoveCallback;
            ServiceInterface.MoveFiles(fileFoldersSplitted, targetForMove, engineMethod, !Settings.Default.UseSolid);

        }

        /// <summary>
        /// Handles each move progress report. It answers stop requests, fills an
        /// ExecutionEventArgs, and raises SecureMoveChangedState for step changes, errors, finished
        /// items and the step flags checked at the end. It returns 0 only as a stop answer and 1
        /// otherwise.
        /// </summary>
        private static int SecureMoveCallback(NativeMethods._LISTMOVE_CALLBACK args)
        {
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
            {
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }

            // An immediate stop answers 0 every time, while a normal stop answers 0 only once for
            // the whole move; after that, callbacks are handled as usual.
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

            var executionEventArgs = new ExecutionEventArgs(SecureMoveTask.Instance)
            {
                Result = !args.bIsErrorOccurred,
                RemainingTime = Helper.GetFormatedTimeString(new TimeSpan(0, 0, 0, args.iTimeRemain)),
                ProgressInPercent = args.iProgress,
                ObjectName = args.szItemDoneName,
                TotalBytesToDo = args.llTotalBytesA
            };

            // When both pass counters or both item counters are zero the text is empty; 1234 of
            // 5000 items is shown as 1,234 and 5,000 under en-US.
            if (args.iPassCurr == 0 && args.iPassTotal == 0)
            {
                executionEventArgs.Pass = string.Empty;
            }
            else
            {
                executionEventArgs.Pass = string.Format(Strings.Of, args.iPassCurr, args.iPassTotal);
            }

            if (args.iItemCurr == 0 && args.iItemTotal == 0)
            {
                executionEventArgs.Itemcount = string.Empty;
            }
            else
            {
                executionEventArgs.Itemcount = string.Format(Strings.Of, args.iItemCurr.ToString("#,##0"), args.iItemTotal.ToString("#,##0"));
            }
            // On a step change, only Step1 and Step3 return early with their status; other step
            // changes go on to the checks below.
            if (args.bIsStepChange)
            {
                if ((args.eProcessStep & NativeMethods.emProcessStepLmove.Step1) == NativeMethods.emProcessStepLmove.Step1)
                {
                    executionEventArgs.Status = Strings.CalculatingRemainingTime;
                    SecureMoveChangedState(null, executionEventArgs);

                    return 1;
                }
                if ((args.eProcessStep & NativeMethods.emProcessStepLmove.Step3) == NativeMethods.emProcessStepLmove.Step3)
                {
                    executionEventArgs.Status = Strings.DeletingObjects;
                    SecureMoveChangedState(null, executionEventArgs);

                    return 1;
                }
            }

            if (args.bIsErrorOccurred)
            {
                // When all bits of the mask 0x60000000 are set, the code is looked up as a
                // user-defined error, otherwise as a Win32 error.
                if ((args.dwWin32Error & 0x60000000) == 0x60000000)
                {
                    executionEventArgs.ErrMsg = ManagedMethods.GetUserDefinedErrorMessage(args.dwWin32Error);
                }
                else
                {
                    executionEventArgs.ErrMsg = ManagedMethods.GetWin32ErrMsg(args.dwWin32Error);
                }
                // An error marks the move finished and returns after one report row and one state
                // event.
                executionEventArgs.ExecutionFinished = true;
                executionEventArgs.DatagridViewLogRowMessage = string.Format("{0} {1}", executionEventArgs.ObjectName, executionEventArgs.ErrMsg);

                if (InsertItemsIntoReport != null)
                {
                    InsertItemsIntoReport(null, new InsertItemsIntoReportEventArgs(args.szItemDoneName, args.llItemDoneSize, DateTime.Now, executionEventArgs.ErrMsg, false));
                }

                SecureMoveChangedState(null, executionEventArgs);
                return 1;

            }
            else if (args.bIsItemDone)
            {
                // A finished item raises a state event and adds a report row, then still falls
                // through to the step checks, which may raise a second event in the same call.
                executionEventArgs.Status = Strings.DeletingObjects;
                SecureMoveChangedState(null, executionEventArgs);

                if (InsertItemsIntoReport != null)
                {
                    InsertItemsIntoReport(null, new InsertItemsIntoReportEventArgs(args.szItemDoneName, args.llItemDoneSize, DateTime.Now, Strings.SecureMoved, false));
                }
            }

            // The final step flags are tested in priority order, and only the first match is
            // handled. FilesS3F logs the item being deleted, FilesS3E forces 100 percent with
            // success and clears the remaining time, and Step2 shows the counting status.
            if ((args.eProcessStep & NativeMethods.emProcessStepLmove.FilesS3F) == NativeMethods.emProcessStepLmove.FilesS3F)
            {
                executionEventArgs.DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, args.szItemDoneName);
                SecureMoveChangedState(null, executionEventArgs);
                return 1;
            }
            else if ((args.eProcessStep & NativeMethods.emProcessStepLmove.FilesS3E) == NativeMethods.emProcessStepLmove.FilesS3E)
            {
                executionEventArgs.ProgressInPercent = 100;
                executionEventArgs.Result = true;
                executionEventArgs.RemainingTime = "";
                executionEventArgs.DatagridViewLogRowMessage = Strings.FilesDeleted;
                SecureMoveChangedState(null, executionEventArgs);
                return 1;
            }
            else if ((args.eProcessStep & NativeMethods.emProcessStepLmove.Step2) == NativeMethods.emProcessStepLmove.Step2)
            {
                executionEventArgs.Status = Strings.CalculatingObjectCount;
                executionEventArgs.DatagridViewLogRowMessage = string.Empty;
                SecureMoveChangedState(null, executionEventArgs);
                return 1;
            }
            return 1;
        }
    }
}
