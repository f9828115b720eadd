using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using static MelsaRa.SafeErase.Function.Utilities.FileSystem.FileUtil;

namespace MelsaRa.SafeErase.Function.Orchestration;

/// <summary>
/// What <see cref="Commands.ExplorerRestartForImageCache"/> did with File Explorer.
/// </summary>
internal enum ExplorerRestartResult
{
  Restarted,
  Declined,
  NotClosed,
  NotLockedByExplorer,
  NoInteractiveUser
}

/// <summary>
/// File Explorer as the image cache erase needs it: whether this process is elevated, starting it, and waiting
/// until its taskbar is back.
/// </summary>
internal interface IExplorerShell
{
  bool IsElevated { get; }
  void Start();
  bool WaitForTaskbar(TimeSpan timeout);
}

/// <summary>
/// The Restart Manager (rstrtmgr.dll), Windows only.
/// </summary>
internal interface IRestartManager
{
  IRestartManagerSession StartSession();
}

/// <summary>
/// One Restart Manager session; disposing it ends the session.
/// </summary>
internal interface IRestartManagerSession : IDisposable
{
  void RegisterFiles(IReadOnlyCollection<string> paths);
  /// <summary>The process names (without ".exe") holding the registered files.</summary>
  IReadOnlyCollection<string> GetLockingProcesses();
  void Shutdown();
  void Restart();
}

/// <summary>
/// File Explorer's thumbnail and icon caches (%LocalAppData%\Microsoft\Windows\Explorer\thumbcache_*.db,
/// iconcache_*.db).
/// </summary>
internal static class ExplorerImageCache
{
  internal static bool IsCacheFile(string path)
  {
    if(string.IsNullOrEmpty(path))
    {
      return false;
    }
    string normalized = path.Replace('/', '\\');
    int cut = normalized.LastIndexOf('\\');
    string name = normalized[(cut + 1)..];
    string folder = cut < 0 ? string.Empty : normalized[..cut];
    return folder.EndsWith(@"\Microsoft\Windows\Explorer", StringComparison.OrdinalIgnoreCase)
           && name.EndsWith(".db", StringComparison.OrdinalIgnoreCase)
           && (name.StartsWith("thumbcache_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("iconcache_", StringComparison.OrdinalIgnoreCase));
  }

  internal static bool IsLockedOnlyByExplorer(IReadOnlyCollection<string> lockingProcessNames)
  {
    return lockingProcessNames.Count > 0
           && lockingProcessNames.All(n => string.Equals(Path.GetFileNameWithoutExtension(n), "explorer", StringComparison.OrdinalIgnoreCase));
  }

  internal static IReadOnlyList<string> FindFilesLockedOnlyByExplorer(IReadOnlyList<string> cacheFiles, IRestartManager restartManager)
  {
    var locked = new List<string>();
    if(cacheFiles.Count == 0)
    {
      return locked;
    }
    foreach(string file in cacheFiles)
    {
      try
      {
        using IRestartManagerSession session = restartManager.StartSession();
        session.RegisterFiles([file]);
        if(IsLockedOnlyByExplorer(session.GetLockingProcesses()))
        {
          locked.Add(file);
        }
      }
      catch(Exception e)
      {
        MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(e, "Image cache: the locking processes of " + file + " are not known");
      }
    }
    return locked;
  }
}

internal sealed class ExplorerShell : IExplorerShell
{
  internal static readonly ExplorerShell Instance = new();

  public bool IsElevated
  {
    get
    {
      using var identity = WindowsIdentity.GetCurrent();
      return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
  }

  public void Start()
  {
    Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe")) { UseShellExecute = true })?.Dispose();
  }

  public bool WaitForTaskbar(TimeSpan timeout)
  {
    var watch = Stopwatch.StartNew();
    while(watch.Elapsed < timeout)
    {
      if(FindWindow("Shell_TrayWnd", null) != IntPtr.Zero)
      {
        return true;
      }
      Thread.Sleep(250);
    }
    return false;
  }

  [DllImport("user32.dll", CharSet = CharSet.Unicode)]
  private static extern IntPtr FindWindow(string lpClassName, string? lpWindowName);
}

internal sealed class RestartManager : IRestartManager
{
  internal static readonly RestartManager Instance = new();

  public IRestartManagerSession StartSession()
  {
    int error = RmStartSession(out uint handle, 0, Guid.NewGuid().ToString());
    if(error != 0)
    {
      throw new System.ComponentModel.Win32Exception(error);
    }
    return new Session(handle);
  }

  private sealed class Session(uint handle) : IRestartManagerSession
  {
    public void RegisterFiles(IReadOnlyCollection<string> paths)
    {
      Check(RmRegisterResources(handle, (uint)paths.Count, paths.ToArray(), 0, null, 0, null));
    }

    public IReadOnlyCollection<string> GetLockingProcesses()
    {
      uint count = 0;
      uint rebootReasons = 0;
      // The first call asks for the count (ERROR_MORE_DATA); the second fills the array.
      int result = RmGetList(handle, out uint needed, ref count, null, ref rebootReasons);
      if(result == 0 || needed == 0)
      {
        return [];
      }
      if(result != ErrorMoreData)
      {
        throw new System.ComponentModel.Win32Exception(result);
      }
      var infos = new RM_PROCESS_INFO[needed];
      count = needed;
      Check(RmGetList(handle, out needed, ref count, infos, ref rebootReasons));
      var names = new List<string>();
      for(int i = 0; i < count; i++)
      {
        try
        {
          using var process = Process.GetProcessById(infos[i].Process.dwProcessId);
          names.Add(process.ProcessName);
        }
        catch(ArgumentException)
        {
          // The process has ended in the meantime.
        }
      }
      return names;
    }

    public void Shutdown() => Check(RmShutdown(handle, 0, IntPtr.Zero));

    public void Restart() => Check(RmRestart(handle, 0, IntPtr.Zero));

    public void Dispose() => RmEndSession(handle);

    private static void Check(int error)
    {
      if(error != 0)
      {
        throw new System.ComponentModel.Win32Exception(error);
      }
    }
  }

  [DllImport("rstrtmgr.dll")]
  private static extern int RmShutdown(uint dwSessionHandle, uint lActionFlags, IntPtr fnStatus);

  [DllImport("rstrtmgr.dll")]
  private static extern int RmRestart(uint dwSessionHandle, int dwRestartFlags, IntPtr fnStatus);
}
