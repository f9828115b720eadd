/*
 * Builds, on first access, the single task that erases Windows crash dumps, reading the full dump
 * file path and the minidump folder from the CrashControl registry key and adding each non-empty
 * one as a predefined erase target. The task is hung under the Windows-and-application-files
 * parent and registered in AllTasks once, and a failure on either path is logged while the other
 * is still tried.
 */
using Microsoft.Win32;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Utilities.Common;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.SafeErase.Function.Tasks;

[Serializable]
public class DeleteDumpsTask : BaseTask
{
    public static readonly Guid TaskGuid = new Guid("{A6494044-D4CB-4214-8DAE-7862C230143B}");
    private static DeleteDumpsTask _instance;

    public static DeleteDumpsTask Instance
    {
        get
        {
            if (_instance != null) return _instance;

            _instance = new DeleteDumpsTask
            {
                Id = TaskGuid,
                Name = Resources.Properties.Strings.DeleteDumpsTaskName,
                NameForAnalyser = Resources.Properties.Strings.DeleteDumpsTaskNameForAnalyser,
                Description = Resources.Properties.Strings.DeleteDumpsTaskName
            };
            // _instance is assigned before this line, so when the parent's getter calls back into
            // DeleteDumpsTask.Instance while building its child list, it gets this half-built
            // object instead of recursing.
            _instance.Parent = DeleteWindowsAndAppFilesTask.Instance;

            // Registry.LocalMachine formats as its key name, giving
            // HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\CrashControl.
            var crashControlReg =
                $"{Registry.LocalMachine}\\SYSTEM\\CurrentControlSet\\Control\\CrashControl";
            var dumpFileReg = Configuration.Legacy.SettingClass_Legacy.ReadFromRegistry(crashControlReg, "DumpFile", false);
            var minidumpDir = Configuration.Legacy.SettingClass_Legacy.ReadFromRegistry(crashControlReg, "MinidumpDir", false);
            var dirSize = 0L;
            try
            {
                if (!string.IsNullOrEmpty(minidumpDir))
                {
                    dirSize = CommonUtilities.GetDirectorySize(minidumpDir, true);
                    _instance.PredefinedEraseTargets?.Add(new FolderTarget(minidumpDir, dirSize, true));
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex, "Failed to add minidump directory: " + minidumpDir);
            }

            // dirSize is reused for the dump file length; if the file is absent or its size can't
            // be read it stays 0, and the target below is still added with size 0 as long as the
            // path is non-empty.
            dirSize = 0L;
            try
            {
                if (!string.IsNullOrEmpty(dumpFileReg) && File.Exists(dumpFileReg))
                {
                    dirSize = new FileInfo(dumpFileReg).Length;
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex, "Failed to get dump file size: " + dumpFileReg);
            }

            try
            {
                if (!string.IsNullOrEmpty(dumpFileReg))
                {
                    _instance.PredefinedEraseTargets?.Add(new FileTarget(dumpFileReg, dirSize));
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex, "Failed to add dump file: " + dumpFileReg);
            }

            AllTasks.Add(TaskGuid, _instance);
            return _instance;
        }
    }
}
