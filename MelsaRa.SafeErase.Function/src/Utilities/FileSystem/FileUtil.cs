using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MelsaRa.SafeErase.Function.Utilities.FileSystem;

public static class FileUtil
{
  /// <summary>
  /// The processes that hold the file open, found through the Windows Restart Manager. An empty
  /// list when none does, when the query fails, or off Windows.
  /// </summary>
  public static List<Process> WhoIsLocking(string path)
  {
    var processes = new List<Process>();
    if (string.IsNullOrEmpty(path) || !OperatingSystem.IsWindows())
      return processes;

    if (RmStartSession(out uint handle, 0, Guid.NewGuid().ToString()) != 0)
      return processes;
    try
    {
      if (RmRegisterResources(handle, 1, [path], 0, null, 0, null) != 0)
        return processes;

      uint needed = 0;
      uint count = 0;
      uint rebootReasons = 0;
      // The first call asks for the count (ERROR_MORE_DATA); the second fills the array.
      int result = RmGetList(handle, out needed, ref count, null, ref rebootReasons);
      if (result != ErrorMoreData || needed == 0)
        return processes;

      var infos = new RM_PROCESS_INFO[needed];
      count = needed;
      if (RmGetList(handle, out needed, ref count, infos, ref rebootReasons) != 0)
        return processes;

      for (int i = 0; i < count; i++)
      {
        try
        {
          processes.Add(Process.GetProcessById(infos[i].Process.dwProcessId));
        }
        catch (ArgumentException)
        {
          // The process has ended in the meantime.
        }
      }
      return processes;
    }
    finally
    {
      RmEndSession(handle);
    }
  }

  internal const int ErrorMoreData = 234;

  [StructLayout(LayoutKind.Sequential)]
  internal struct RM_UNIQUE_PROCESS
  {
    public int dwProcessId;
    public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  internal struct RM_PROCESS_INFO
  {
    public RM_UNIQUE_PROCESS Process;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string strAppName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string strServiceShortName;
    public int ApplicationType;
    public uint AppStatus;
    public uint TSSessionId;
    [MarshalAs(UnmanagedType.Bool)]
    public bool bRestartable;
  }

  [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
  internal static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

  [DllImport("rstrtmgr.dll")]
  internal static extern int RmEndSession(uint pSessionHandle);

  [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
  internal static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames, uint nApplications, RM_UNIQUE_PROCESS[]? rgApplications, uint nServices, string[]? rgsServiceNames);

  [DllImport("rstrtmgr.dll")]
  internal static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo, [In, Out] RM_PROCESS_INFO[]? rgAffectedApps, ref uint lpdwRebootReasons);
}
