/*
 * Securely processes the current user's recycle bin through the native erase engine and turns the
 * engine's progress callbacks into status and report events. StartProcessing resets the static run
 * state, registers DelFileCallback with ServiceInterface, and then hands the user's SID to
 * ProcessTrash. During that call the engine calls back repeatedly, and each call gets 1 to
 * continue or 0 to cancel. Afterwards, unless only analysing or a stop was requested, the shell's
 * own recycle-bin emptying runs. The static fields are shared between the two methods, so
 * StartProcessing must run before any callback arrives.
 */
namespace QUALERIO.Function.Engine.Commands
{
    using System;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Threading;

    using FunctionCore;

    using QUALERIO.Function.Properties;
    using QUALERIO.Function.Task;

    using MelsaRa.SafeErase.FunctionNative;
    using QUALERIO.Function.Xml;

    /// <summary>
    /// All members are static, so only one trash run can be tracked at a time.
    /// </summary>
    internal class DeleteTrash
    {
        /// <summary>
        /// Built once from SettingsClass.Language. The callback reapplies it so that resource
        /// strings resolve in this language on whichever thread calls back.
        /// </summary>
        private static readonly CultureInfo CurrentCulture = new CultureInfo(SettingsClass.Language);

        /// <summary>
        /// The step constants are bit masks tested against processStep. For example, a step value
        /// of 80 (16 | 64) raises both the remaining-time and the deleting status events at a step
        /// change.
        /// </summary>
        private const int StepDone = 4;

        private const int StepTotalSize = 16;

        private const int StepCount = 32;

        private const int StepWiping = 64;

        private const int StepFileErase = 512;

        /// <summary>
        /// Both bits must be set to take the user-defined message path. For example, 0x60000005
        /// &amp; mask equals the mask, while 0x20000005 gives 0x20000000 and goes to the Win32
        /// lookup.
        /// </summary>
        private const uint UserDefinedErrorMask = 0x60000000;

        /// <summary>
        ///   Flags of the WinWindows API function SHEmptyRecycleBin
        /// </summary>
        private enum RecycleFlag : int
        {
            SHERB_NOCONFIRMATION = 0x00000001, 
            SHERB_NOPROGRESSUI = 0x00000001, 
            SHERB_NOSOUND = 0x00000004, 
        }

        /// <summary>
        /// These are reset by StartProcessing at the beginning of each run and then read or updated
        /// by DelFileCallback.
        /// </summary>
        private static bool _analyseOnly;
        private static bool _stopProcessingSent;
        private static string _cachedObjectName;

        /// <summary>
        ///   WinWindows API function declaration
        /// </summary>
        /// <param name="hwnd"> The hwnd. </param>
        /// <param name="pszRootPath"> The psz root path. </param>
        /// <param name="dwFlags"> The dw flags. </param>
        /// <returns> The sh empty recycle bin. </returns>
        [DllImport("Shell32.dll")]
        private static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, RecycleFlag dwFlags);

        /// <summary>
        ///   Will be raised when the process changed his state
        /// </summary>
        internal static event EventHandler<ExecutionEventArgs> DeleteTrashChangedState;

        /// <summary>
        /// Raised for each row added to the report, whether the item failed, was found in analysis,
        /// or was deleted. Like DeleteTrashChangedState, it is invoked directly, so handlers must
        /// be attached before processing starts.
        /// </summary>
        internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

        /// <summary>
        ///   This method deletes the recycler of the system
        /// </summary>
        /// <param name="engineMethod"> The engine method to use for overwriting </param>
        /// <param name="analyzeOnly">
        /// True if the process shouldn't overwrite anything and only identify the deletable items
        /// </param>
        internal static void StartProcessing(NativeMethods.ESafeEraseMethode engineMethod, bool analyzeOnly)
        {
            // Sets the culture on the thread that drives the engine, so strings built before the
            // first callback use it as well.
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;

            _analyseOnly = analyzeOnly;
            _cachedObjectName = string.Empty;
            _stopProcessingSent = false;

            // The SID is passed to the engine so that it processes the recycle bin belonging to
            // this user.
            string sidOfCurrentUser = ManagedMethods.GetSIDOfCurrentUser();
            ServiceInterface.WriteToLog(string.Format("SID: {0}", sidOfCurrentUser));

            // ListCallback
            ServiceInterface._listCallback = DelFileCallback;

            // Process Trash
            ServiceInterface.ProcessTrash(sidOfCurrentUser, engineMethod, analyzeOnly, !Settings.Default.UseSolid);

            ServiceInterface.WriteToLog("Successfully processed trash. Use now EmptyRecycleBin function of windows to reset desktop icon.");

            // Call EmpytyRecycleBin
            if (!analyzeOnly && !MessageChannel.StopProcessingRequested)
            {
                // Passing a null root path applies the call to the recycle bins on all drives. Its
                // return value is not checked.
                SHEmptyRecycleBin(IntPtr.Zero, null, RecycleFlag.SHERB_NOCONFIRMATION | RecycleFlag.SHERB_NOPROGRESSUI | RecycleFlag.SHERB_NOSOUND);

                ServiceInterface.WriteToLog("Resetted Desktop icon of recycle bin");
            }
        }

        /// <summary>
        ///   Callback that will be called by the engine, to pass informations about the progress
        /// </summary>
        /// <param name="ptArgs"> The pt args. </param>
        /// <returns> Returns 0 (cancel process) or 1 (continue process) </returns>
        private static int DelFileCallback(ServiceInterface.ListEventArgs ptArgs)
        {
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
            {
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }

            // An immediate stop cancels on every callback. A normal stop returns 0 only once, on
            // the first callback after the request, and later callbacks fall through and keep
            // reporting.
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

            // Cancel-only polls just need the continue answer, so no event is built.
            if (ptArgs.checkForCancelOnly)
            {
                return 1;
            }

            var executionEventArgs = new ExecutionEventArgs(DeleteRecyclerTask.Instance);

            if (ptArgs.isStepChange)
            {
                // Step changes raise status events separately from the progress event built below,
                // and both masks can match in the same callback.
                if (((int)ptArgs.processStep & StepTotalSize) == StepTotalSize)
                {
                    var eventArgs = new ExecutionEventArgs(DeleteRecyclerTask.Instance)
                                        {
                                            Status = FunctionCore.StringResources.Strings.CalculatingRemainingTime, 
                                            Result = true
                                        };
                    DeleteTrashChangedState(null, eventArgs);
                }

                if (((int)ptArgs.processStep & StepWiping) == StepWiping)
                {
                    var eventArgs = new ExecutionEventArgs(DeleteRecyclerTask.Instance)
                                        {
                                            Status = Strings.DeletingObjects, 
                                            Result = true
                                        };
                    DeleteTrashChangedState(null, eventArgs);
                }
            }

            executionEventArgs.Result = !ptArgs.isErrorOccured;

            // Set RemainingTime
            var remainingTimeSpan = new TimeSpan(0, 0, 0, ptArgs.timeRemain);
            executionEventArgs.RemainingTime = Helper.GetFormatedTimeString(remainingTimeSpan);

            // When both counters are zero the engine has no pass information, so an empty string
            // is shown instead of "0 of 0".
            if (ptArgs.passCurrent == 0 && ptArgs.passTotal == 0)
            {
                executionEventArgs.Pass = string.Empty;
            }
            else
            {
                executionEventArgs.Pass = string.Format(Strings.Of, ptArgs.passCurrent, ptArgs.passTotal);
            }

            // Set Object/File
            if (ptArgs.itemCurrent == 0 && ptArgs.itemTotal == 0)
            {
                executionEventArgs.Itemcount = string.Empty;
            }
            else
            {
                // The "#,##0" format groups thousands by the thread's culture. For example,
                // 1234567 is shown as "1,234,567" with a comma separator.
                executionEventArgs.Itemcount = string.Format(Strings.Of, ptArgs.itemCurrent.ToString("#,##0"), ptArgs.itemTotal.ToString("#,##0"));
            }

            executionEventArgs.ProgressInPercent = ptArgs.progress;
            executionEventArgs.ObjectName = ptArgs.itemName;
            executionEventArgs.Status = Strings.DeletingObjects;

            executionEventArgs.TotalBytesToDo = ptArgs.totalBytesA;

            // Remembers the last non-empty name so that file-erase steps arriving without one can
            // reuse it further down.
            if (!string.IsNullOrEmpty(executionEventArgs.ObjectName))
            {
                _cachedObjectName = executionEventArgs.ObjectName;
            }

            // An error ends this item's report entry but still returns 1, so the engine moves on
            // to the next item.
            if (ptArgs.isErrorOccured)
            {
                executionEventArgs.ExecutionFinished = true;

                if ((ptArgs.win32Error & UserDefinedErrorMask) == UserDefinedErrorMask)
                {
                    executionEventArgs.ErrMsg = ManagedMethods.GetUserDefinedErrorMessage(ptArgs.win32Error);
                }
                else
                {
                    executionEventArgs.ErrMsg = ManagedMethods.GetWin32ErrMsg(ptArgs.win32Error);
                }

                executionEventArgs.DatagridViewLogRowMessage = string.Format("{0} {1}", executionEventArgs.ObjectName, ManagedMethods.GetWin32ErrMsg(ptArgs.win32Error));

                InsertItemsIntoReport(null, new InsertItemsIntoReportEventArgs(executionEventArgs.ObjectName, ptArgs.itemDoneSize, DateTime.Now, executionEventArgs.ErrMsg, false));

                DeleteTrashChangedState(null, executionEventArgs);
                return 1;
            }

            // The checks below are ordered, and only the first match raises an event. An error
            // takes precedence over analysis, analysis over erase progress, and item flags over
            // the step flags. In analysis mode, found items are reported as deletable without
            // being touched.
            if (ptArgs.isItemFound && _analyseOnly)
            {
                executionEventArgs.DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, executionEventArgs.ObjectName);
                InsertItemsIntoReport(null, new InsertItemsIntoReportEventArgs(executionEventArgs.ObjectName, ptArgs.itemDoneSize, DateTime.Now, Strings.CanSecurelyDeleted, false));
                DeleteTrashChangedState(null, executionEventArgs);
                return 1;
            }

            if (ptArgs.isItemErase)
            {
                executionEventArgs.DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, executionEventArgs.ObjectName);
                DeleteTrashChangedState(null, executionEventArgs);
                return 1;
            }

            if (ptArgs.isItemDone)
            {
                InsertItemsIntoReport(null, new InsertItemsIntoReportEventArgs(executionEventArgs.ObjectName, ptArgs.itemDoneSize, DateTime.Now, Strings.SecurelyDeleted, false));
                executionEventArgs.DatagridViewLogRowMessage = string.Format(Strings.DeletedObject, executionEventArgs.ObjectName);
                DeleteTrashChangedState(null, executionEventArgs);
                return 1;
            }

            // A processStep that contains both 32 and 4 is reported as counting, because this test
            // comes before the done test.
            if (((int)ptArgs.processStep & StepCount) == StepCount)
            {
                executionEventArgs.Status = Strings.CalculatingObjectCount;
                DeleteTrashChangedState(null, executionEventArgs);
                return 1;
            }

            // A file-erase step may carry an empty name, in which case the cached name from an
            // earlier callback is used.
            if (((int)ptArgs.processStep & StepFileErase) == StepFileErase)
            {
                if (string.IsNullOrEmpty(executionEventArgs.ObjectName))
                {
                    executionEventArgs.ObjectName = _cachedObjectName;
                }

                executionEventArgs.DatagridViewLogRowMessage = string.Format(Strings.DeletingObject, executionEventArgs.ObjectName);
                DeleteTrashChangedState(null, executionEventArgs);
                return 1;
            }

            // The done step forces 100 percent and clears the remaining time, whatever the engine
            // reported.
            if (((int)ptArgs.processStep & StepDone) == StepDone)
            {
                executionEventArgs.ProgressInPercent = 100;
                executionEventArgs.Result = true;
                executionEventArgs.RemainingTime = string.Empty;
                executionEventArgs.DatagridViewLogRowMessage = Strings.FilesDeleted;
                DeleteTrashChangedState(null, executionEventArgs);
                return 1;
            }

            // We reached a end not intentend to reach
            return 1;
        }
    }
}
