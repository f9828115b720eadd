/*
 * Securely erases the current user's recycle bin through the native engine and turns the engine's
 * progress callbacks into state events and report rows. StartProcessing resets the static run
 * state, registers DelFileCallback with ServiceInterface and then calls ProcessTrash, which calls
 * that callback while it works. After ProcessTrash returns, the Windows recycle bin is emptied so
 * its desktop icon resets, but only for a real erase that was not stopped. The callback answers 0
 * to make the engine stop and 1 to let it continue, and the static fields it reads are set again
 * at every start.
 */
using System;
using System.Threading;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.FunctionNano.Configuration;
using MelsaRa.SafeErase.FunctionNative;
using System.Globalization;

namespace MelsaRa.SafeErase.FunctionNano
{
    internal class DeleteTrash
    {
        /// <summary>
        /// Read once when the type is initialised and applied to each thread that runs this code,
        /// so resource strings resolve in the configured language.
        /// </summary>
        private static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;

        internal static event EventHandler<ExecutionEventArgs> DeleteTrashChangedState;

        internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

        /// <summary>
        /// Set per run; when true, found items are reported as deletable instead of being erased.
        /// </summary>
        private static bool _analyseOnly;

        /// <summary>
        /// Makes sure a normal (non-immediate) stop request is answered with 0 only once per run;
        /// later callbacks carry on and answer 1.
        /// </summary>
        private static bool _stopProcessingSent;

        /// <summary>
        /// Last non-empty item name seen in this run; used when a verify callback arrives without a
        /// name.
        /// </summary>
        private static string _cachedObjectName;

        internal static void StartProcessing(NativeMethods.ESafeEraseMethode engineMethod, bool analyzeOnly)
        {
            // Resource string lookups use CurrentUICulture, so it is set before any status text is
            // built.
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;

            _analyseOnly = analyzeOnly;
            _cachedObjectName = string.Empty;
            _stopProcessingSent = false;

            string sidOfCurrentUser = ManagedMethods.GetSIDOfCurrentUser();
            ServiceInterface.WriteToLog(@"SID: " + sidOfCurrentUser);

            // Has to be assigned before ProcessTrash, because the engine reports progress through
            // this delegate during that call.
            ServiceInterface._listCallback = DelFileCallback;
            // The last argument is the inverse of the UseSolid user setting.
            ServiceInterface.ProcessTrash(sidOfCurrentUser, engineMethod, analyzeOnly, !SharedConfig.UserSettings.UseSolid);

            ServiceInterface.WriteToLog("Successfully processed trash. Use now EmptyRecycleBin function of windows to reset desktop icon.");

            // Only a real erase that was not stopped empties the bin, with no confirmation dialog;
            // an analysis run leaves it as it is.
            if (!analyzeOnly && !MessageChannel.StopProcessingRequested)
            {
                NativeMethods.SHEmptyRecycleBin(IntPtr.Zero, null, NativeTypes.RecycleFlag.FlagNoConfirmation);
                ServiceInterface.WriteToLog("Resetted Desktop icon of recycle bin");
            }
        }

        /// <summary>
        /// Checks run in a fixed order: stop handling, cancel-only polls, step-change status, and
        /// then the first matching case out of error, analysis find, item erasing, item done, count
        /// step, verify step and finished step. Every path that does not stop the engine returns 1.
        /// </summary>
        private static int DelFileCallback(ServiceInterface.ListEventArgs ptArgs)
        {
            // The engine may call back on a thread other than the one that started the run, so the
            // culture is checked on every call.
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
            {
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }

            // An immediate stop answers 0 on every call. A normal stop answers 0 only on the first
            // call after the request; later calls fall through and are handled as usual.
            if (MessageChannel.StopProcessingRequested)
            {
                if (MessageChannel.ImmediateStopRequested)
                {
                    return 0;
                }
                else if (!MessageChannel.ImmediateStopRequested)
                {
                    if (_stopProcessingSent == false)
                    {
                        _stopProcessingSent = true;
                        return 0;
                    }
                }
            }

            // A plain cancel poll carries no progress data, so no event is raised.
            if (ptArgs.checkForCancelOnly)
            {
                return 1;
            }

            // A step change raises its status event(s) and then goes on through the usual progress
            // handling below; the two flags are checked on their own, so both events can be
            // raised.
            if (ptArgs.isStepChange)
            {
                if (ptArgs.processStep.HasFlag(NativeMethods.EProcessingStep.EProcessingStepCalcRemainingtime))
                {
                    ExecutionEventArgs eventCalcRemainingTimeArgs = new ExecutionEventArgs(DeleteRecyclerTask.Instance)
                    {
                        Status = Resources.Properties.Strings.CalculatingRemainingTime,
                        Result = true
                    };
                    DeleteTrashChangedState?.Invoke(null, eventCalcRemainingTimeArgs);
                }

                if (ptArgs.processStep.HasFlag(NativeMethods.EProcessingStep.EProcessingStepUndelete))
                {
                    ExecutionEventArgs eventDeleteArgs = new ExecutionEventArgs(DeleteRecyclerTask.Instance)
                    {
                        Status = Resources.Properties.Strings.DeletingObjects,
                        Result = true
                    };
                    DeleteTrashChangedState?.Invoke(null, eventDeleteArgs);
                }
            }

            ExecutionEventArgs eArgs = new ExecutionEventArgs(DeleteRecyclerTask.Instance)
            {
                Result = ptArgs.isErrorOccured == false
            };


            // timeRemain is a number of seconds; 125, for example, gives a TimeSpan of 2 minutes 5
            // seconds.
            TimeSpan timeRemain = new TimeSpan(0, 0, 0, ptArgs.timeRemain);
            eArgs.RemainingTime = Helper.GetFormatedTimeString(timeRemain);

            // When both values are zero the engine sent no pass data, so the field stays blank
            // rather than showing "0 of 0".
            if (ptArgs.passCurrent == 0 && ptArgs.passTotal == 0)
            {
                eArgs.Pass = string.Empty;
            }
            else
            {
                eArgs.Pass = string.Format(Resources.Properties.Strings.NOfM, ptArgs.passCurrent, ptArgs.passTotal);
            }

            if (ptArgs.itemCurrent == 0 && ptArgs.itemTotal == 0)
            {
                eArgs.Itemcount = string.Empty;
            }
            else
            {
                // The counts are formatted with group separators, so 1234 of 5000 is shown as
                // "1,234" and "5,000" in a culture that uses commas.
                eArgs.Itemcount = string.Format(Resources.Properties.Strings.NOfM, ptArgs.itemCurrent.ToString("#,##0"), ptArgs.itemTotal.ToString("#,##0"));
            }

            eArgs.ProgressInPercent = ptArgs.progress;
            eArgs.ObjectName = ptArgs.itemName;
            eArgs.Status = Resources.Properties.Strings.DeletingObjects;
            eArgs.TotalBytesToDo = ptArgs.totalBytesA;

            // Only non-empty names are cached, so a following callback without a name can still
            // show the last item.
            if (!string.IsNullOrEmpty(eArgs.ObjectName))
            {
                _cachedObjectName = eArgs.ObjectName;
            }

            // An error marks the item as finished and writes it both to the report and to the
            // state event.
            if (ptArgs.isErrorOccured)
            {
                eArgs.ExecutionFinished = true;

                // When both bits of the 0x60000000 mask are set, the code is looked up as a
                // user-defined error; otherwise it is read as a Win32 error.
                if ((ptArgs.win32Error & 0X60000000) == 0X60000000)
                {
                    eArgs.ErrMsg = ManagedMethods.GetUserDefinedErrorMessage(ptArgs.win32Error);
                }
                else
                {
                    eArgs.ErrMsg = ManagedMethods.GetWin32ErrMsg(ptArgs.win32Error);
                }

                // The log row always uses the Win32 message text for the code, even when ErrMsg
                // came from the user-defined lookup.
                eArgs.DatagridViewLogRowMessage = eArgs.ObjectName + " " + ManagedMethods.GetWin32ErrMsg(ptArgs.win32Error);

                InsertItemsIntoReportEventArgs eventArgsReport = new InsertItemsIntoReportEventArgs(eArgs.ObjectName, ptArgs.itemDoneSize, eArgs.ErrMsg);
                InsertItemsIntoReport?.Invoke(null, eventArgsReport);

                DeleteTrashChangedState?.Invoke(null, eArgs);

                return 1;
            }

            // In analysis mode each found item becomes a report row saying it can be securely
            // deleted, and nothing is erased.
            if (ptArgs.isItemFound && _analyseOnly)
            {
                eArgs.DatagridViewLogRowMessage = string.Format(Resources.Properties.Strings.DeletingObject, eArgs.ObjectName);
                InsertItemsIntoReportEventArgs eventArgsReport = new InsertItemsIntoReportEventArgs(eArgs.ObjectName, ptArgs.itemDoneSize, Resources.Properties.Strings.CanSecurelyDeleted);
                InsertItemsIntoReport?.Invoke(null, eventArgsReport);
                DeleteTrashChangedState?.Invoke(null, eArgs);
                return 1;
            }

            // While an item is being erased only the state is updated; a report row is added once
            // the item is done.
            if (ptArgs.isItemErase)
            {
                eArgs.DatagridViewLogRowMessage = string.Format(Resources.Properties.Strings.DeletingObject, eArgs.ObjectName);
                DeleteTrashChangedState?.Invoke(null, eArgs);
                return 1;
            }

            if (ptArgs.isItemDone)
            {
                InsertItemsIntoReportEventArgs eventArgsReport = new InsertItemsIntoReportEventArgs(eArgs.ObjectName, ptArgs.itemDoneSize, Resources.Properties.Strings.SecurelyDeleted);
                eArgs.DatagridViewLogRowMessage = string.Format(Resources.Properties.Strings.DeletedObject, eArgs.ObjectName);
                InsertItemsIntoReport?.Invoke(null, eventArgsReport);
                DeleteTrashChangedState?.Invoke(null, eArgs);
                return 1;
            }

            // These step flags are looked at only when none of the item cases above matched.
            if (ptArgs.processStep.HasFlag(NativeMethods.EProcessingStep.EProcessingStepCalcCount))
            {
                eArgs.Status = Resources.Properties.Strings.CalculatingObjectCount;
                DeleteTrashChangedState?.Invoke(null, eArgs);
                return 1;
            }

            if (ptArgs.processStep.HasFlag(NativeMethods.EProcessingStep.EProcessingStepUndeleteVerify))
            {
                // Verify callbacks can arrive without an item name, so the cached name from an
                // earlier callback is used instead.
                if (string.IsNullOrEmpty(eArgs.ObjectName))
                {
                    // It could be that the object Name is empty, due to the verify step.
                    eArgs.ObjectName = _cachedObjectName;
                }

                eArgs.DatagridViewLogRowMessage = string.Format(Resources.Properties.Strings.DeletingObject, eArgs.ObjectName);
                DeleteTrashChangedState?.Invoke(null, eArgs);
                return 1;
            }

            // The finished step forces 100 percent, success and an empty remaining time, whatever
            // the engine sent.
            if (ptArgs.processStep.HasFlag(NativeMethods.EProcessingStep.EProcessingStepFinsihed))
            {
                eArgs.ProgressInPercent = 100;
                eArgs.Result = true;
                eArgs.RemainingTime = "";
                eArgs.DatagridViewLogRowMessage = Resources.Properties.Strings.FilesDeleted;
                DeleteTrashChangedState?.Invoke(null, eArgs);
                return 1;
            }

            // Any other callback builds the event arguments but raises no event, and the engine
            // continues.
            return 1;
        }
    }
}
