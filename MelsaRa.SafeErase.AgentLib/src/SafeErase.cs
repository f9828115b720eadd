/*
 * Exposes secure-erase, trash, undelete-analysis and boot-image preparation operations as a
 * per-session service, mostly as thin wrappers over native routines. Each long-running method
 * stores the caller's callback channel in the static SafeEraseAgent.Callback and then passes the
 * native routine one of the private callbacks. Native code calls that callback with a pointer to a
 * progress struct, which is copied into managed form and forwarded to the client. Named object
 * lists and the trash-file list are kept per session, so they must be filled by earlier calls
 * (CreateObjectList/AddToObjectList, EnumerateTrashFiles) before RunList or GetTrashFile reads
 * them.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using MelsaRa.SafeErase.FunctionNative;
using MelsaRa.SafeErase.FunctionNano.ServiceInterface;
using static MelsaRa.SafeErase.FunctionNative.NativeMethods;
using static MelsaRa.SafeErase.FunctionNano.AgentFunctions;
using static MelsaRa.SafeErase.FunctionNano.LogClass;

namespace MelsaRa.SafeErase.AgentLib
{

    /// <summary>
    /// Per-session instancing gives each client session its own objectDictionary, TrashFiles and
    /// cancel flag. The callback channel is static, so whichever session most recently started an
    /// operation receives progress from all running operations.
    /// </summary>
    [ServiceBehaviorAttribute(IncludeExceptionDetailInFaults = false,
                              InstanceContextMode = InstanceContextMode.PerSession,
                              ConcurrencyMode = ConcurrencyMode.Reentrant,
                              AddressFilterMode = AddressFilterMode.Any)]
    public class SafeErase : ISafeErase
    {
        /// <summary>
        /// Maps a list name to its entries. CreateObjectList makes a key, AddToObjectList appends
        /// entries, and RunList joins the entries with "|" before the native call. Because
        /// Dictionary.Add throws on a duplicate key, creating an existing name fails and returns
        /// false.
        /// </summary>
        Dictionary<string, List<String>> objectDictionary = new Dictionary<string, List<String>>();
        /// <summary>
        /// Cleared at the start of every EnumerateTrashFiles call, so the indices GetTrashFile
        /// accepts refer only to the latest enumeration.
        /// </summary>
        List<string> TrashFiles = new List<string>();

        /// <summary>
        /// Has no side effects; a client can call it only to check that the channel answers.
        /// </summary>
        public bool Ping()
        {
            return true;
        }

        /// <summary>
        /// Read between the steps of PrepareBootEnvironment. It is reset only in that method's
        /// finally block, so a cancel requested while no preparation is running stays set until the
        /// next run reads it.
        /// </summary>
        private bool CancelPePrepare = false;

        /// <summary>
        /// Prepares and mounts the recovery WIM, copies extra DLLs, the local dotnet folder and the
        /// product directory into it, and exports and fixes up registry files. It then writes the
        /// startup files, unmounts the image and runs PrepareWinRE. Progress strings go out through
        /// the callback. A step that reports failure returns false, and any exception, including
        /// cancellation, is logged and also returns false.
        /// </summary>
        public bool PrepareBootEnvironment(string productDirectory)
        {
            // Filled through ref by PrepareRecoveryWim. The finally block unmounts only when this
            // is non-blank, so a failure before a mount path exists skips the unmount.
            var wimMountPath = "";
            var srcWim = "";

            try
            {
                SafeEraseAgent.Callback = OperationContext.Current.GetCallbackChannel<ISafeEraseCallback>();
                SafeEraseAgent.Callback.Callback(ServiceAction.None, 0, "PrepareBootEnvironment2");

                // The cancel flag is passed by reference, so the helper sees a cancel that is set
                // while it runs. A false result is turned into an exception so that it takes the
                // logging path in the catch block.
                if (!PrepareRecoveryWim(ref wimMountPath, ref srcWim, ref CancelPePrepare))
                    throw new Exception();

                if (CancelPePrepare)
                    throw new OperationCanceledException();

                SafeEraseAgent.Callback.Callback(ServiceAction.None, 0, "PrepareBootEnvironment4");
                // Returning here still runs the finally block, which unmounts if a mount path was
                // already set.
                if (!MountRecoveryWim(wimMountPath, srcWim))
                    return false;

                if (CancelPePrepare)
                    throw new OperationCanceledException();

                // Missing extra DLLs are only logged; preparation goes on without them.
                if (!CopyAdditionalSystemDlls(wimMountPath))
                    WriteToLog("Can not copy additional system dlls");

                if (CancelPePrepare)
                    throw new OperationCanceledException();

                SafeEraseAgent.Callback.Callback(ServiceAction.None, 0, "PrepareBootEnvironment6");
                // Copies the local dotnet folder and the product directory into the mounted image.
                // The product lands under QUALERIO, the same folder name FixupRegFiles receives
                // below, so the two names must stay equal.
                CopyFolder(@"c:\Program Files\dotnet",
                    Path.Combine(wimMountPath, "program files", "dotnet"));
                CopyFolder(productDirectory, Path.Combine(wimMountPath, "QUALERIO"));

                if (CancelPePrepare)
                    throw new OperationCanceledException();

                var productName = "Contoso " + new DirectoryInfo(productDirectory).Name;

                // These steps report failure by returning false rather than by throwing. The
                // finally block then unmounts the still-mounted image.
                if (!ExportSafeEraseRegistry(wimMountPath))
                    return false;
                if (!ExportProductRegistry(wimMountPath))
                    return false;

                if (!FixupRegFiles(wimMountPath, productDirectory, "QUALERIO"))
                    return false;

                if (!WriteStartCMD(wimMountPath))
                    return false;
                if (!WriteWinpeshlINI(wimMountPath))
                    return false;

                if (CancelPePrepare)
                    throw new OperationCanceledException();

                SafeEraseAgent.Callback.Callback(ServiceAction.None, 0, "PrepareBootEnvironment7");
                if (!UnmountRecoveryWim(wimMountPath))
                    return false;

                if (CancelPePrepare)
                    throw new OperationCanceledException();

                // Runs only after the image has been unmounted; its outcome does not change the
                // return value.
                PrepareWinRE();

                SafeEraseAgent.Callback.Callback(ServiceAction.None, 0, "PrepareBootEnvironment9");
                return true;
            }
            catch (Exception ex)
            {
                // An OperationCanceledException from any cancel check also ends up here, so a
                // cancelled run reports false just like a failed one.
                WriteToLog(ex.ToString());
                return false;
            }
            finally
            {
                // Reset before the unmount, so a cancel cannot carry over into the next
                // preparation.
                CancelPePrepare = false;
                if (!string.IsNullOrWhiteSpace(wimMountPath)) UnmountRecoveryWim(wimMountPath);
            }
        }

        /// <summary>
        /// Found files are reported through UneraseCallback; the native return value is passed
        /// straight to the client.
        /// </summary>
        public bool UneraseAnalyze(uint dwDriveId, uint dwRegionNumber)
        {
            SafeEraseAgent.Callback = OperationContext.Current.GetCallbackChannel<ISafeEraseCallback>();

            return NativeMethods.UneraseAnalyze( dwDriveId, dwRegionNumber, UneraseCallback);
        }

        /// <summary>
        /// The native call returns a block of tmp2 pointers to UTF-16 strings. Each string is
        /// copied into TrashFiles, and the block is then handed back to FreeTrashFiles. For
        /// example, tmp2 = 3 copies three pointers, adds three strings and returns 3. The method
        /// returns 0 when nothing is returned or when any step throws.
        /// </summary>
        public int EnumerateTrashFiles(string szUserSid, bool bgetRecycleBinFolderPerDrive)
        {
            try
            {
                TrashFiles.Clear();
                IntPtr tmp1 = IntPtr.Zero;
                UInt32 tmp2 = 0;
                WriteToLog("try List NativeMethods.ListTrashFiles");
                IntPtr res = NativeMethods.ListTrashFiles(szUserSid, ref tmp1, ref tmp2, bgetRecycleBinFolderPerDrive);
                WriteToLog("successfully listed Trashfiles");
                // The list was already cleared above, so after a null result GetTrashFile finds no
                // entries.
                if (res == IntPtr.Zero)
                {
                    return 0;
                }
                WriteToLog("res contains trashfiles");
                var pointers = new IntPtr[(int)tmp2];

                WriteToLog("try Marshal.copy");
                Marshal.Copy(res, pointers, 0, (int)tmp2);
                WriteToLog("successfully copied from unmanaged pointer to managed pointer");
                for (int i = 0; i < tmp2; i++)
                {
                    TrashFiles.Add(Marshal.PtrToStringUni(pointers[i]));
                }
                WriteToLog("successfully added all trashfiles to list");
                WriteToLog("try NativeMethods.FreeTrashFiles");
                // Called only after every string has been copied into managed memory, because
                // PtrToStringUni reads the native buffer.
                NativeMethods.FreeTrashFiles(res, tmp2);
                WriteToLog("successfully freed Trashfiles");

                return TrashFiles.Count;
            }
            catch (Exception ex)
            {
                WriteToLog(ex.ToString());
                return 0;
            }
        }

        /// <summary>
        /// An out-of-range index is caught, logged and returned as an empty string rather than a
        /// fault.
        /// </summary>
        public string GetTrashFile(int index)
        {
            try
            {
                return TrashFiles[index];
            }
            catch (Exception ex)
            {
                WriteToLog(ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Progress is reported through ListCallback, the same callback RunList uses.
        /// </summary>
        public bool ProcessTrash(string szUserSid, NativeMethods.ESafeEraseMethode sem, bool bAnalyzeOnly, bool ignoreSSD)
        {
            SafeEraseAgent.Callback = OperationContext.Current.GetCallbackChannel<ISafeEraseCallback>();

            return NativeMethods.ProcessTrash(szUserSid, sem, bAnalyzeOnly, ListCallback, ignoreSSD);
        }

        /// <summary>
        /// Bundles the options and the EraseFreespaceCallback delegate into one struct that is
        /// passed by reference to the native call.
        /// </summary>
        public bool EraseFreespace(uint diskId, uint regionNumber, bool analyzeOnly, bool doClusterTips, bool doFsRecords, bool doFreeSpace, NativeMethods.ESafeEraseMethode sem, bool ignoreSSD)
        {
            SafeEraseAgent.Callback = OperationContext.Current.GetCallbackChannel<ISafeEraseCallback>();

            var freeSpace = new NativeMethods._ERASEFREESPACE_PARAM
            {
                sem = sem,
                dwRegionNumber = regionNumber,
                bAnalyzeOnly = analyzeOnly,
                bIsDoClusterTips = doClusterTips,
                bIsDoFreeSpace = doFreeSpace,
                bIsDoFsRecords = doFsRecords,
                cb = EraseFreespaceCallback,
                dwDiskId = diskId
            };

            return NativeMethods.EraseFreespace(ref freeSpace, ignoreSSD);
        }

        /// <summary>
        /// An unknown list name is logged and returns false without calling native code. For
        /// example, a list holding "C:\a" and "D:\b" is sent as "C:\a|D:\b".
        /// </summary>
        public bool RunList(string objectList, NativeMethods.ESafeEraseMethode sem, bool bAnalyzeOnly, bool ignoreSSD)
        {
            SafeEraseAgent.Callback = OperationContext.Current.GetCallbackChannel<ISafeEraseCallback>();
            if (!objectDictionary.ContainsKey(objectList))
            {
                WriteToLog("List not found: " + objectList);
                return false;
            }
            return NativeMethods.RunList(String.Join("|", objectDictionary[objectList]), sem, bAnalyzeOnly, ListCallback, ignoreSSD);
        }

        public bool MoveFiles(string szList, string szTarget, NativeMethods.ESafeEraseMethode sem, bool ignoreSSD)
        {
            SafeEraseAgent.Callback = OperationContext.Current.GetCallbackChannel<ISafeEraseCallback>();

            // szList is passed through unchanged, unlike RunList, which builds its list from
            // objectDictionary.
            return NativeMethods.MoveFiles(szList, szTarget, sem, MoveFilesCallback, ignoreSSD);
        }

        public bool EraseRegion(uint dwDriveId, uint dwRegionNumber, NativeMethods.ESafeEraseMethode sem,
            bool bAnalyzeOnly, string szReportPath, bool ignoreSSD)
        {
            SafeEraseAgent.Callback = OperationContext.Current.GetCallbackChannel<ISafeEraseCallback>();

            // EraseRegion and EraseDisk share EraseRegionCallback, so the client gets both kinds
            // of progress through EraseDiskCallback.
            return NativeMethods.EraseRegion(dwDriveId, dwRegionNumber, sem, bAnalyzeOnly,
                szReportPath, EraseRegionCallback, ignoreSSD);
        }

        public bool EraseDisk(uint dwDriveId, NativeMethods.ESafeEraseMethode sem, bool analyzeOnly, bool ignoreSSD)
        {
            SafeEraseAgent.Callback = OperationContext.Current.GetCallbackChannel<ISafeEraseCallback>();

            return NativeMethods.EraseDisk(dwDriveId, sem, analyzeOnly, EraseRegionCallback, ignoreSSD);
        }

        /// <summary>
        /// Times the filling of a 1 GiB buffer with random bytes together with writing it
        /// write-through to tempFile. The stopwatch stops before File.Delete, so deletion is not
        /// counted. Any failure returns -1.
        /// </summary>
        public long GetMillisecondsForGigabyteDeletion(string tempFile)
        {
            try
            {
                // 1024 * 1024 * 1024 = 1,073,741,824 bytes, allocated in one array.
                var buffer = new byte[1024 * 1024 * 1024];
                var watch = new System.Diagnostics.Stopwatch();
                watch.Start();
                new Random(DateTime.Now.GetHashCode()).NextBytes(buffer);
                var fs = File.Create(tempFile, 1024 * 1024 * 1024, FileOptions.WriteThrough);
                fs.Write(buffer, 0, 1024 * 1024 * 1024);
                fs.Close();
                watch.Stop();
                File.Delete(tempFile);
                return watch.ElapsedMilliseconds;
            }
            catch
            {
                return -1;
            }
            finally
            {
                // Forces a collection so the 1 GiB buffer is released right away instead of
                // waiting for a later collection.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Blocks the native worker, polling every 500 ms, while the engine is paused. It then
        /// copies the progress struct and returns 0 only when the client's callback returns 0. With
        /// no channel, null == 0 is false, so it returns 1; a null pointer also returns 1.
        /// </summary>
        private int EraseRegionCallback(IntPtr param0)
        {
            if (SafeEraseAgent.PauseEngine)
                while (SafeEraseAgent.PauseEngine)
                    Thread.Sleep(500);

            if (param0 == IntPtr.Zero)
                return 1;
            var progress = (NativeMethods._DISKEARSE_CALLBACK) Marshal.PtrToStructure(param0,
                typeof(NativeMethods._DISKEARSE_CALLBACK));

            if (SafeEraseAgent.Callback?.EraseDiskCallback(progress) == 0)
                return 0;
            return 1;
        }

        /// <summary>
        /// Follows the same pause and return rules as EraseRegionCallback, but forwards move
        /// progress to ListMoveCallback.
        /// </summary>
        private int MoveFilesCallback(IntPtr param0)
        {
            if (SafeEraseAgent.PauseEngine)
                while (SafeEraseAgent.PauseEngine)
                    Thread.Sleep(500);

            if (param0 == IntPtr.Zero)
                return 1;
            var progress = (NativeMethods._LISTMOVE_CALLBACK) Marshal.PtrToStructure(param0,
                typeof(NativeMethods._LISTMOVE_CALLBACK));
            if (SafeEraseAgent.Callback?.ListMoveCallback(progress) == 0)
                return 0;
            return 1;
        }

        private int EraseFreespaceCallback(IntPtr param0)
        {
            if (SafeEraseAgent.PauseEngine)
                while (SafeEraseAgent.PauseEngine)
                    Thread.Sleep(500);

            if (param0 == IntPtr.Zero)
                return 1;
            // Copies the native struct field by field into FreespaceWipingEventArgs before sending
            // it to the client.
            var progress = (NativeMethods.FREESPACEWIPING_CALLBACK) Marshal.PtrToStructure(param0,
                typeof(NativeMethods.FREESPACEWIPING_CALLBACK));

            FreespaceWipingEventArgs freespaceWipingEventArgs =
                new FreespaceWipingEventArgs()
                {
                    win32Error = progress.dwWin32Error,
                    progress = progress.iProgress,
                    passCurrent = progress.iPassCurr,
                    diskId = progress.iDiskId,
                    eProcessStep = progress.eProcessStep,
                    isStepChange = progress.bIsStepChange,
                    timeRemain = progress.iTimeRemain,
                    checkForCancelOnly = progress.bCheckForCancelOnly,
                    passTotal = progress.iPassTotal,
                    FSRecordTotal = progress.llFSRecordTotal,
                    clusterTipFileCurr = progress.llClusterTipFileCurr,
                    clusterTipFileName = progress.szClusterTipFileName,
                    clusterTipFileTotal = progress.llClusterTipFileTotal,
                    freeClusterTotalBytesE = progress.llFreeClsuterTotalBytesE,
                    freeFSRecordCurr = progress.llFreeFSRecordCurr,
                    freeFSRecordTotal = progress.llFreeFSRecordTotal,
                    freeFSTotalBytesE = progress.llFreeFSTotalBytesE,
                    freeSpaceClusterCurr = progress.llFreeSpaceClusterCurr,
                    freeSpaceClusterTotal = progress.llFreeSpaceClusterTotal,
                    isErrorOccurred = progress.bIsErrorOccurred,
                    regionId = progress.iRegionId,
                    seError = progress.dwSeError,
                    totalBytesA = progress.llTotalBytesA,
                    totalBytesE = progress.llTotalBytesE
                };
            if (SafeEraseAgent.Callback?.FreespaceWipingCallback(freespaceWipingEventArgs) == 0)
                return 0;
            return 1;
        }

        /// <summary>
        /// Serves both ProcessTrash and RunList, reporting through the client's
        /// ProcessTrashCallback.
        /// </summary>
        private int ListCallback(IntPtr param0)
        {
            if (SafeEraseAgent.PauseEngine)
                while (SafeEraseAgent.PauseEngine)
                    Thread.Sleep(500);

            if (param0 == IntPtr.Zero)
                return 1;
            var progress = (NativeMethods.LISTEARSE_CALLBACK) Marshal.PtrToStructure(param0,
                typeof(NativeMethods.LISTEARSE_CALLBACK));

            // Only the fields listed here reach the client.
            ListEventArgs listEventArgs = new ListEventArgs()
            {
                itemDoneSize = progress.llItemDoneSize,
                processStep = progress.eProcessStep,
                win32Error = progress.dwWin32Error,
                passCurrent = progress.iPassCurr,
                itemCurrent = progress.iItemCurr,
                progress = progress.iProgress,
                isItemFound = progress.bIsItemFound,
                isItemDone = progress.bIsItemDone,
                isErrorOccured = progress.bIsErrorOccurred,
                checkForCancelOnly = progress.bCheckForCancelOnly,
                isItemErase = progress.bIsItemErase,
                isStepChange = progress.bIsStepChange,
                itemName = progress.szItemName,
                itemTotal = progress.iItemTotal,
                passTotal = progress.iPassTotal,
                timeRemain = progress.iTimeRemain,
                totalBytesA = progress.llTotalBytesA,
            };

            if (SafeEraseAgent.Callback?.ProcessTrashCallback(listEventArgs) == 0)
                return 0;
            return 1;
        }

        /// <summary>
        /// When sending the raw file name throws, it retries with the HTML-encoded name, and then
        /// with "N/A". HtmlEncode returns null for a null name, which the ?? turns into "N/A".
        /// </summary>
        private int UneraseCallback(IntPtr param0)
        {
            if (SafeEraseAgent.PauseEngine)
                while (SafeEraseAgent.PauseEngine)
                    Thread.Sleep(500);

            if (param0 == IntPtr.Zero)
                return 1;
            var progress =
                (NativeMethods.ANALYZE_CALLBACK)Marshal.PtrToStructure(param0, typeof(NativeMethods.ANALYZE_CALLBACK));

            try
            {
                if (SafeEraseAgent.Callback?.UneraseCallback(progress.szFilename, progress.iProgress, progress.ullFoundCount) == 0)
                    return 0;
            }
            catch
            {
                try
                {
                    if (SafeEraseAgent.Callback?.UneraseCallback(System.Net.WebUtility.HtmlEncode(progress.szFilename) ?? "N/A", progress.iProgress, progress.ullFoundCount) == 0)
                        return 0;
                }
                catch
                {
                    if (SafeEraseAgent.Callback?.UneraseCallback("N/A", progress.iProgress, progress.ullFoundCount) == 0)
                        return 0;
                }
            }
            return 1;
        }

        public int GetMaxActionsPossible()
        {
            return NativeMethods.GetMaxActionPossible();
        }
        public bool SetUpdateInterval(int interval)
        {
            // Returns true without checking any result from the native setter.
            NativeMethods.SetUpdateInterval(interval);
            return true;
        }

        /// <summary>
        /// Uses a domain context when the machine belongs to a reachable domain. It falls back to
        /// the local machine context when there is no domain or the domain server is down. It then
        /// reports whether any of the user's authorization groups is one of four well-known
        /// administrator SIDs. An unknown user or any exception yields false.
        /// </summary>
        public bool IsAdministratorNoCache(string username)
        {
            try
            {
                PrincipalContext userPrincipalContext;
                try
                {
                    // The result is discarded; the call only serves to throw when the computer is
                    // not in a domain.
                    Domain.GetComputerDomain();
                    try
                    {
                        userPrincipalContext = new PrincipalContext(ContextType.Domain);
                    }
                    catch (PrincipalServerDownException)
                    {
                        userPrincipalContext = new PrincipalContext(ContextType.Machine);
                    }
                }
                catch (ActiveDirectoryObjectNotFoundException)
                {
                    userPrincipalContext = new PrincipalContext(ContextType.Machine);
                }

                var userPrincipal = UserPrincipal.FindByIdentity(userPrincipalContext, username);
                if (userPrincipal != null)
                {
                    return userPrincipal.GetAuthorizationGroups().Any(
                        principal =>
                            principal.Sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) ||
                            principal.Sid.IsWellKnown(WellKnownSidType.AccountDomainAdminsSid) ||
                            principal.Sid.IsWellKnown(WellKnownSidType.AccountAdministratorSid) ||
                            principal.Sid.IsWellKnown(WellKnownSidType.AccountEnterpriseAdminsSid));
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return false;
        }

        public bool CreateObjectList(string listName)
        {
            try
            {
                // A duplicate or null name makes Add throw; the exception is logged and false is
                // returned.
                objectDictionary.Add(listName, new List<String>());
                return true;
            }
            catch (Exception ex)
            {
                WriteToLog(ex.Message);
                return false;
            }
        }
        public bool AddToObjectList(string listName, string objectName)
        {
            try
            {
                // An unknown list name throws KeyNotFoundException, which is logged and returns
                // false.
                objectDictionary[listName].Add(objectName);
                return true;
            }
            catch (Exception ex)
            {
                WriteToLog(ex.Message);
                return false;
            }
        }
        public bool DeleteObjectList(string listName)
        {
            try
            {
                // Removing a name that is not present does not throw, so this returns true.
                objectDictionary.Remove(listName);
                return true;
            }
            catch (Exception ex)
            {
                WriteToLog(ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Takes effect only at the next cancel check inside PrepareBootEnvironment; a step already
        /// under way finishes first.
        /// </summary>
        public bool CancelBootEnvironmentPrepare()
        {
            CancelPePrepare = true;
            return true;
        }
    }
}
