using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using Strings = MelsaRa.SafeErase.Resources.Properties.Strings;

namespace MelsaRa.SafeErase.Function.Orchestration.Commands
{
  /// <summary>
  /// Closes File Explorer while its image cache files are erased, so that the cache files are not locked.
  ///
  /// File Explorer is closed with the Restart Manager, but only if it is the only process holding the cache files and
  ///  the user agrees. Afterwards it is brought up again with RmRestart or, when running elevated, by starting
  ///  explorer.exe directly.
  /// </summary>
  internal sealed class ExplorerRestartForImageCache
  {
    internal ExplorerRestartForImageCache(IRestartManager restartManager, IExplorerShell shell, Func<bool> askUser, Action<string, bool> log)
    {
      _restartManager = restartManager;
      _shell = shell;
      _askUser = askUser;
      _log = log;
    }

    /// <summary>
    /// Erases the paths. File Explorer is closed during the erase, if one of the paths is an image cache file which
    ///  is locked by File Explorer only, and the user agrees.
    /// </summary>
    internal ExplorerRestartResult Erase(IReadOnlyCollection<string> paths, bool canAskUser, Action erase)
    {
      // Only image cache files are checked. If none are locked by File Explorer alone, the paths
      // are erased without any question.
      IReadOnlyList<string> cacheFiles = paths.Where(ExplorerImageCache.IsCacheFile).ToList();
      IReadOnlyList<string> lockedFiles = ExplorerImageCache.FindFilesLockedOnlyByExplorer(cacheFiles, _restartManager);

      if(lockedFiles.Count == 0)
      {
        erase();
        return ExplorerRestartResult.NotLockedByExplorer;
      }

      Logging.Internals.Log?.Info($"Image cache: {lockedFiles.Count} file(s) in use by File Explorer");

      // The user is asked only when a question can be shown. Every branch still runs the erase.
      if(!canAskUser)
      {
        Logging.Internals.Log?.Info("Image cache: no interactive user, File Explorer is not restarted");
        erase();
        return ExplorerRestartResult.NoInteractiveUser;
      }
      if(!_askUser())
      {
        Logging.Internals.Log?.Info("Image cache: the user does not want File Explorer to be restarted");
        erase();
        return ExplorerRestartResult.Declined;
      }

      IRestartManagerSession session = null;
      bool shutdownStarted = false;
      bool shutdownSent = false;
      try
      {
        // Any exception from here up to Shutdown is caught below, so the session can still be null
        // in the finally block.
        session = _restartManager.StartSession();
        session.RegisterFiles(lockedFiles);

        // File Explorer is closed only, if it is still the only process holding the cache files.
        if(ExplorerImageCache.IsLockedOnlyByExplorer(session.GetLockingProcesses()))
        {
          _log(Strings.ClosingFileExplorer, true);
          // Set before Shutdown is called, so that a Shutdown that throws part-way still brings
          // File Explorer up again in the finally block.
          shutdownStarted = true;
          session.Shutdown();
          // Set only after Shutdown has returned. It decides the final result and whether a
          // successful restart is reported.
          shutdownSent = true;
        }
        else
        {
          Logging.Internals.Log?.Info("Image cache: the files are no longer in use by File Explorer alone, File Explorer is not closed");
        }
      }
      catch(Exception e)
      {
        // If File Explorer can not be closed, the erase runs anyway.
        Logging.Internals.Log?.Error(e, "Image cache: File Explorer could not be closed");
      }

      try
      {
        erase();
      }
      finally
      {
        // Explorer is brought up again even, if the erase was aborted, so that the desktop does not stay closed.
        if(shutdownStarted && session != null)
        {
          bool restarted = RestartExplorer(session);
          // The restart is reported after a completed shutdown, and its failure is always
          // reported. A successful restart after a failed Shutdown stays silent.
          if(shutdownSent || !restarted)
          {
            _log(restarted ? Strings.FileExplorerRestarted : Strings.FileExplorerNotRestarted, restarted);
          }
        }
        // Disposed only after RestartExplorer, because RmRestart needs the open session.
        session?.Dispose();
      }

      // Restarted means that File Explorer was closed, even if it could not be brought up again.
      return shutdownSent ? ExplorerRestartResult.Restarted : ExplorerRestartResult.NotClosed;
    }

    internal static readonly TimeSpan RestartTimeout = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(15);

    #region Internals

    private bool RestartExplorer(IRestartManagerSession session)
    {
      // Without elevation, the worst case is RestartTimeout plus StartTimeout of waiting for the
      // taskbar, 15 s + 15 s = 30 s.
      if(!_shell.IsElevated)
      {
        try
        {
          session.Restart();
        }
        catch(Exception e)
        {
          Logging.Internals.Log?.Error(e, "Image cache: RmRestart failed");
        }
        if(_shell.WaitForTaskbar(RestartTimeout))
        {
          return true;
        }
        Logging.Internals.Log?.Warning("Image cache: no taskbar after RmRestart, starting explorer.exe");
      }
      else
      {
        Logging.Internals.Log?.Info("Image cache: running elevated, starting explorer.exe with the user's token instead of RmRestart");
      }

      // If RmRestart did not bring up the taskbar, or this process is elevated, explorer.exe is started directly.
      try
      {
        _shell.Start();
      }
      catch(Exception e)
      {
        Logging.Internals.Log?.Error(e, "Image cache: explorer.exe could not be started");
        return false;
      }
      if(_shell.WaitForTaskbar(StartTimeout))
      {
        return true;
      }
      Logging.Internals.Log?.Warning("Image cache: no taskbar after starting explorer.exe");
      return false;
    }

    private readonly IRestartManager _restartManager;
    private readonly IExplorerShell _shell;
    private readonly Func<bool> _askUser;
    private readonly Action<string, bool> _log;

    #endregion

  }// End of class ExplorerRestartForImageCache
}// End of namespace MelsaRa.SafeErase.Function.Orchestration.Commands
