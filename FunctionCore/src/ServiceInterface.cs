/*
 * Gives callers one static entry point for drive and region queries, erase, unerase, trash, list
 * and move jobs, logging setup and engine pause or continue. Most public methods pass their
 * arguments straight to AgentFunctions and return its result unchanged. Callers that want
 * progress, prompts or error reports assign handlers to the public static delegate fields declared
 * here. The nested enum and argument classes describe what those handlers receive. Apart from
 * those delegate fields, the class holds no state of its own.
 */
using FunctionCore.Properties;
using MelsaRa.SafeErase.FunctionNative;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Security.Cryptography.X509Certificates;
using static FunctionCore.ServiceInterface;

namespace FunctionCore
{
    public static class ServiceInterface
    {
        /// <summary>
        /// Delegate type taking one string and returning bool; this class declares no field of this
        /// type.
        /// </summary>
        public delegate bool _LogFunc(string s);

        /// <summary>
        /// Signature for service-level progress handlers: the current step from ServiceAction, an
        /// int progress value and a data string, with an int returned to the caller.
        /// </summary>
        public delegate int InterfaceCallback(ServiceAction currentAction, int progress, string data);
        /// <summary>
        /// A plain public field, not an event: it stays null until a caller assigns it, and a
        /// second assignment replaces the first handler instead of adding to it. The same holds for
        /// every delegate field below.
        /// </summary>
        public static InterfaceCallback _interfaceCallback;

        public delegate int UneraseCallback(string filename, int progress, UInt64 foundFiles);
        public static UneraseCallback _uneraseCallback;

        /// <summary>
        /// Handlers of this type receive one ListEventArgs object describing the current list step.
        /// </summary>
        public delegate int ListCallback(ListEventArgs args);
        public static ListCallback _listCallback;

        /// <summary>
        /// Handlers of this type receive one FreespaceWipingEventArgs object per report.
        /// </summary>
        public delegate int FreespaceWipingCallback(FreespaceWipingEventArgs args);
        public static FreespaceWipingCallback _freespaceWipingCallback;

        /// <summary>
        /// Unlike the progress delegates, which return int, this one returns a NativeMethods prompt
        /// answer value.
        /// </summary>
        public delegate NativeMethods.ESafeErasePromptAnswer UserPrompt(NativeMethods.PROMPT_CALLBACK args);
        public static UserPrompt _userPrompt;

        /// <summary>
        /// ListMoveCallback and EraseDiskCallback take NativeMethods structures directly instead of
        /// a managed argument class.
        /// </summary>
        public delegate int ListMoveCallback(NativeMethods._LISTMOVE_CALLBACK args);

        public static ListMoveCallback _listMoveCallback;

        public delegate int EraseDiskCallback(NativeMethods._DISKEARSE_CALLBACK args);
        public static EraseDiskCallback _eraseDiskCallback;

        /// <summary>
        /// Returns nothing; it only receives the native invalid-parameter data.
        /// </summary>
        public delegate void ExceptionCallback(NativeTypes.InvalidParameterHandlerData args);
        public static ExceptionCallback _exceptionCallback;

        /// <summary>
        /// Type of InterfaceCallback's first argument. No member has an explicit value, so each
        /// one's integer is its position: EalInit is 0 and MakeSystemConsistent is 14. Inserting a
        /// member shifts every later value.
        /// </summary>
        public enum ServiceAction
        {
            EalInit,
            EalError,
            EalReady,

            PrepareRecoveryWim,
            MountRecoveryWim,
            CopySafeEraseToRecoveryWim,
            UnmountRecoveryWim,
            RecoveryReady,

            ServiceError,

            ExtractNetPackagePass1of3,
            ExtractNetPackagePass2of3,
            ExtractNetPackagePass3of3,
            ImportNetPackage,

            Cleanup,

            MakeSystemConsistent
        }

        /// <summary>
        /// Mutable argument object passed to ListCallback, with public fields only. Until the code
        /// that fills it sets them, fields hold their defaults: false, 0 or null.
        /// </summary>
        public class ListEventArgs
        {
            /// <summary>step change</summary>
            public bool isStepChange;
            /// <summary>current processing step</summary>
            public NativeMethods.EProcessingStep processStep;
            /// <summary>error Occured</summary>
            public bool isErrorOccured;
            /// <summary>time remain in seconds</summary>
            public int timeRemain;
            /// <summary>current pass</summary>
            public int passCurrent;
            /// <summary>total pass</summary>
            public int passTotal;
            /// <summary>current item done</summary>
            public int itemCurrent;
            /// <summary>total item done</summary>
            public int itemTotal;
            /// <summary>progress in percent</summary>
            public int progress;
            /// <summary>name of current item</summary>
            public String itemName;
            /// <summary>total bytes analysed</summary>
            public Int64 totalBytesA;
            /// <summary>win32err if error occured</summary>
            public UInt32 win32Error;
            /// <summary>bytes done of current file</summary>
            public Int64 itemDoneSize;

            /// <summary>is selected item found</summary>
            public bool isItemFound;
            /// <summary>done with selected item</summary>
            public bool isItemDone;
            /// <summary>checkForCancelOnly</summary>
            public bool checkForCancelOnly;
            public bool isItemErase;
        }

        /// <summary>
        /// Argument object for FreespaceWipingCallback. Unlike ListEventArgs, the fields named like
        /// flags (checkForCancelOnly, isStepChange, isErrorOccurred) are Int32 rather than bool, so
        /// they carry an integer.
        /// </summary>
        public class FreespaceWipingEventArgs
        {
            public Int32 diskId;
            public Int32 regionId;
            public Int32 checkForCancelOnly;
            public Int32 isStepChange;
            public NativeMethods.EProcessingStep eProcessStep;
            public String clusterTipFileName;
            public Int64 clusterTipFileCurr;
            public Int64 clusterTipFileTotal;
            public Int64 freeFSRecordCurr;
            public Int64 freeFSRecordTotal;
            public Int64 FSRecordTotal;
            public Int64 freeFSTotalBytesE;
            public Int64 freeSpaceClusterCurr;
            public Int64 freeSpaceClusterTotal;
            public Int64 freeClusterTotalBytesE;
            public Int64 totalBytesA;
            public Int64 totalBytesE;
            public Int32 passCurrent;
            public Int32 passTotal;
            public Int32 timeRemain;
            public Int32 progress;
            public Int32 isErrorOccurred;
            public UInt32 seError;
            public UInt32 win32Error;
        }

        /// <summary>
        /// Pass-through to AgentFunctions, like the drive and region queries that follow.
        /// </summary>
        public static void RefreshDrives()
        {
            AgentFunctions.RefreshDrives();
        }

        public static bool IsEalReady()
        {
            return true;
        }

        private static bool EnsureServiceAvailability()
        {
            return true;
        }

        public static uint GetDriveCount()
        {
            return AgentFunctions.GetDriveCount();
        }

        /// <summary>
        /// Regions are counted per disk id; GetRegionProperty takes that same disk id plus a region
        /// number.
        /// </summary>
        public static uint GetDriveRegionsCount(uint diskId)
        {
            return AgentFunctions.GetDriveRegionsCount(diskId);
        }

        public static NativeMethods.DRIVE_PROPERTY GetDriveProperty(uint driveNumber)
        {
            return AgentFunctions.GetDriveProperty(driveNumber);
        }

        public static NativeMethods.REGION_PROPERTY GetRegionProperty(uint diskId, uint regionNumber)
        {
            return AgentFunctions.GetRegionProperty(diskId, regionNumber);
        }

        public static string[] ListTrashFiles(string userSid, bool getRecycleBinFolderPerDrive)
        {
            return AgentFunctions.ListTrashFiles(userSid, getRecycleBinFolderPerDrive);
        }

        public static bool UneraseAnalyze(uint driveId, uint regionNumber)
        {
            return AgentFunctions.UneraseAnalyze(driveId, regionNumber);
        }

        /// <summary>
        /// The analyzeOnly and ignoreSSD flags are handed on unchanged; the same pair recurs on the
        /// other erase methods below.
        /// </summary>
        public static bool ProcessTrash(string userSid, NativeMethods.ESafeEraseMethode sem, bool analyzeOnly, bool ignoreSSD)
        {
            return AgentFunctions.ProcessTrash(userSid, sem, analyzeOnly, ignoreSSD);
        }

        /// <summary>
        /// The three do flags choose which free-space parts are included. All eight arguments reach
        /// AgentFunctions in the same order.
        /// </summary>
        public static bool EraseFreespace(uint diskId, uint regionNumber, bool analyzeOnly, bool doClusterTips, bool doFsRecords, bool doFreeSpace, NativeMethods.ESafeEraseMethode sem, bool ignoreSSD)
        {
            return AgentFunctions.EraseFreespace(diskId, regionNumber, analyzeOnly, doClusterTips, doFsRecords, doFreeSpace, sem, ignoreSSD);
        }

        public static bool RunList(string  szList, NativeMethods.ESafeEraseMethode sem, bool bAnalyzeOnly, bool ignoreSSD)
        {
            return AgentFunctions.RunList(szList, sem, bAnalyzeOnly, ignoreSSD);
        }

        /// <summary>
        /// The list string and target path are passed along with the erase method and SSD flag.
        /// </summary>
        public static bool MoveFiles(string szList, string szTarget, NativeMethods.ESafeEraseMethode sem, bool ignoreSSD)
        {
            return AgentFunctions.MoveFiles(szList, szTarget, sem, ignoreSSD);
        }

        /// <summary>
        /// Of the erase calls here, only this one carries a report path argument.
        /// </summary>
        public static bool EraseRegion(uint dwDriveId, uint dwRegionNumber, NativeMethods.ESafeEraseMethode sem, bool bAnalyzeOnly, string szReportPath, bool ignoreSSD)
        {
            return AgentFunctions.EraseRegion(dwDriveId, dwRegionNumber, sem, bAnalyzeOnly, szReportPath, ignoreSSD);
        }

        public static bool EraseDisk(uint dwDriveId, NativeMethods.ESafeEraseMethode sem, bool bAnalyzeOnly, bool ignoreSSD)
        {
            return AgentFunctions.EraseDisk(dwDriveId, sem, bAnalyzeOnly, ignoreSSD);
        }

        public static long GetMillisecondsForGigabyteDeletion(string tempfile)
        {
            return AgentFunctions.GetMillisecondsForGigabyteDeletion(tempfile);
        }

        /// <summary>
        /// PauseEngine and ContinueEngine are separate calls, and each returns the bool that
        /// AgentFunctions reports.
        /// </summary>
        public static bool PauseEngine()
        {
            return AgentFunctions.PauseEngine();
        }

        public static bool ContinueEngine()
        {
            return AgentFunctions.ContinueEngine();
        }

        public static bool SetLogging(bool guiLog, string logDirectory, string product)
        {
            return AgentFunctions.SetLogging(guiLog, logDirectory);
        }

        public static bool WriteToLog(String logEntry)
        {
            return AgentFunctions.WriteToLog(logEntry);
        }

        /// <summary>
        /// The Init and DeInit logging calls come in pairs for two logs. The variants ending in 2
        /// take an explicit path instead.
        /// </summary>
        public static bool InitDiskImageBaseLog()
        {
            return AgentFunctions.InitDiskImageBaseLog();
        }

        public static bool InitQUALERIOEngineLog()
        {
            return AgentFunctions.InitQUALERIOEngineLog();
        }

        public static bool InitDiskImageBaseLog2(string path)
        {
            return AgentFunctions.InitDiskImageBaseLog2(path);
        }

        public static bool InitQUALERIOEngineLog2(string path)
        {
            return AgentFunctions.InitQUALERIOEngineLog2(path);
        }

        public static bool DeInitDiskImageBaseLog()
        {
            return AgentFunctions.DeInitDiskImageBaseLog();
        }

        public static bool DeInitQUALERIOEngineLog()
        {
            return AgentFunctions.DeInitQUALERIOEngineLog();
        }

        public static int DelFromWebcacheV01(string path, string toDelete)
        {
            return AgentFunctions.DelFromWebcacheV01(path, toDelete);
        }

        /// <summary>
        /// Returns the list that AgentFunctions builds for the given path.
        /// </summary>
        public static List<String> WhoIsLocking(String path)
        {
            return AgentFunctions.WhoIsLocking(path);
        }

        public static bool CopyTempfileToTarget(String tempfile, String target)
        {
            return AgentFunctions.CopyTempfileToTarget(tempfile, target);
        }

        public static Int32 GetMaxActionsPossible()
        {
            return AgentFunctions.GetMaxActionsPossible();
        }

        /// <summary>
        /// The interval is forwarded unchanged; no range is checked here.
        /// </summary>
        public static bool SetUpdateInterval(int interval)
        {
            return AgentFunctions.SetUpdateInterval(interval);
        }

        /// <summary>
        /// The user name is forwarded unchanged to AgentFunctions.
        /// </summary>
        public static bool IsAdministratorNoCache(string username)
        {
            return AgentFunctions.IsAdministratorNoCache(username);
        }
    }
}
