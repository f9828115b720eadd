/*
 * Decides where each erase run's logs go and tracks whether any session logs are still unsaved.
 * BeginRun creates a per-run folder either on the RAM disk, which marks the logs unsaved, or under
 * a target root, redirecting the app and agent logs there. BeginRunOnShare starts a RAM-disk run
 * and keeps the network session until CopyRunToShareAsync copies the run folder plus the app and
 * agent logs to the share and disconnects. RunFolders, _share and HasUnsavedLogs are static and
 * shared by every call: GetSources and SaveTo collect from RunFolders, and ConfirmLeave asks
 * before leaving in fortress mode while HasUnsavedLogs is set.
 */
using System.Windows;

using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Services.Migration;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.WinApp.UI.Fortress;

/// <summary>
/// Folder is empty when BeginRunInMemory failed. IsOnTarget is true only for runs that got a target
/// root. ShareFolder is set only by BeginRunOnShare.
/// </summary>
public sealed record FortressLogRun(string Folder, bool IsOnTarget, IReadOnlyList<string> Problems)
{
	public string ShareFolder { get; init; }
}

public sealed record ShareCopyOutcome(Function.Reporting.LogCopyResult Result, string Error)
{
	/// <summary>
	/// A null Result counts as failure. That covers both a run without a share and a copy that
	/// threw.
	/// </summary>
	public bool Success => Result?.Success is true;
}

public static class FortressLogs
{
	/// Alle Log-Ordner der Laeufe in dieser Sitzung.
	private static readonly List<string> RunFolders = new();

	/// <summary>
	/// At most one share session is held. Storing a new one first disposes the previous one through
	/// CloseShare.
	/// </summary>
	private static NetworkLogSession _share;
	/// <summary>
	/// Holds the flag from before the share run, because BeginRun(null) always sets HasUnsavedLogs
	/// to true. It is restored after a successful copy.
	/// </summary>
	private static bool _hadUnsavedLogsBeforeShareRun;

	/// Log-Ordner auf der RAM-Disk neben dem Programmstart-Pfad.
	public static string RamDiskRoot => Path.Combine(Path.GetDirectoryName(SharedGlobals.REProductStartPath) ?? "x:\\", "Logs");

	public static bool HasUnsavedLogs { get; private set; }

	public static FortressLogRun BeginRun(string targetRoot)
	{
		DateTime started = DateTime.Now;
		List<string> problems = new();

		if (string.IsNullOrEmpty(targetRoot))
		{
			// Kein Log-Ziel: die Logs bleiben auf der RAM-Disk und gelten als ungesichert.
			string folder = LogFolder.Create(RamDiskRoot, Environment.MachineName, started);
			RunFolders.Add(folder);
			HasUnsavedLogs = true;
			LoggingService.WriteToLog($"TotalErase logs on the RAM disk: {folder}");
			return new FortressLogRun(folder, false, problems);
		}

		// The folder name combines the machine name and the run start time, so each run gets its
		// own folder.
		string target = LogFolder.Create(targetRoot, Environment.MachineName, started);
		RunFolders.Add(target);

		// A failed move counts as a problem only when the app log is actually initialized.
		if (LoggingService.MoveTo(target) is null && Log.Instance?.IsInitialized is true)
			problems.Add(Strings.FortressLogs_AppLogNotMoved);
		// When the agent cannot switch folders, its existing logs are copied so the target still
		// holds them, and a problem is recorded.
		if (ServiceInterface.SetAgentLogFolder(target) is null)
		{
			LogFolder.Copy(AgentLogFiles(), target);
			problems.Add(Strings.FortressLogs_AgentLogNotMoved);
		}

		// The |= keeps the earlier state, so a clean run on a target never clears logs left
		// unsaved by earlier runs.
		HasUnsavedLogs |= problems.Count > 0;
		LoggingService.WriteToLog($"TotalErase logs on the log target: {target}");
		return new FortressLogRun(target, true, problems);
	}

	/// Netzlaufwerk als Log-Ziel: die App-Logs liegen auf der RAM-Disk und gelangen am Laufende auf den Freigabe-Ordner.
	public static FortressLogRun BeginRunOnShare(NetworkLogSession session)
	{
		DateTime started = DateTime.Now;
		string share = session.CreateRunFolder(Environment.MachineName, started);
		// Captured before BeginRun(null), which sets HasUnsavedLogs to true.
		bool hadUnsaved = HasUnsavedLogs;
		FortressLogRun run = BeginRun(null) with { ShareFolder = share };
		CloseShare();
		_share = session;
		_hadUnsavedLogsBeforeShareRun = hadUnsaved;
		LoggingService.WriteToLog($"TotalErase logs on the RAM disk, copied to the network share at the end: {share}");
		return run;
	}

	/// Kopiert die Logs des Laufs auf den verbundenen Freigabe-Ordner und trennt danach die Verbindung.
	public static async Task<ShareCopyOutcome> CopyRunToShareAsync(FortressLogRun run)
	{
		// Returns before the try block, so a run without a share folder does not disconnect the
		// held session.
		if (string.IsNullOrEmpty(run.ShareFolder)) return new ShareCopyOutcome(null, null);
		string shareFolder = run.ShareFolder;
		try
		{
			ShareCopyOutcome outcome = await Task.Run(() =>
			{
				// Bis zu 30 s warten, bis kein Lauf mehr aktiv ist.
				for (int i = 0; i < 300 && Controller.IsBusy; i++) Thread.Sleep(100);
				List<string> sources = new();
				sources.AddRange(SafeEntries(run.Folder));
				sources.AddRange(AppLogFiles());
				sources.AddRange(AgentLogFiles());
				return new ShareCopyOutcome(LogFolder.Copy(sources, shareFolder), null);
			});
			LoggingService.WriteToLog($"Logs copied to the network share: {outcome.Result?.Copied} files, {outcome.Result?.Failed.Count} failed");
			if (outcome.Success) HasUnsavedLogs = _hadUnsavedLogsBeforeShareRun; // Der Lauf hat die Logs am Ziel — uebrig bleibt nur, was davor schon ungesichert war.
			return outcome;
		}
		catch (Exception ex)
		{
			CommonUtilities.LogException(ex);
			return new ShareCopyOutcome(null, ex.Message);
		}
		finally
		{
			// Disconnects after success, partial failure and exceptions alike.
			CloseShare();
		}
	}

	public static void CloseShare()
	{
		// Clears the field before disposing, so repeated calls dispose the session only once.
		NetworkLogSession session = _share;
		_share = null;
		if (session is null) return;
		LoggingService.WriteToLog($"Disconnect the network share {session.RemoteName}");
		session.Dispose();
	}

	// Fehler beim Auflisten werden nur geloggt.
	private static IEnumerable<string> SafeEntries(string folder)
	{
		try
		{
			// A missing or empty folder yields nothing rather than an exception.
			if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return Array.Empty<string>();
			return Directory.GetFileSystemEntries(folder);
		}
		catch (Exception ex)
		{
			CommonUtilities.LogException(ex);
			return Array.Empty<string>();
		}
	}

	/// Logs auf der RAM-Disk, solange noch kein Log-Ziel bekannt ist.
	public static FortressLogRun BeginRunInMemory()
	{
		try
		{
			return BeginRun(null);
		}
		catch (Exception ex)
		{
			CommonUtilities.LogException(ex);
			// The fallback run has an empty folder, and its single problem names the RAM-disk root
			// and the exception message.
			return new FortressLogRun(string.Empty, false, new[] { string.Format(Strings.CompleteLogNotCreated, RamDiskRoot) + " " + ex.Message });
		}
	}

	/// App- und Agenten-Logs samt den Log-Ordnern der Laeufe.
	public static IReadOnlyList<string> GetSources()
	{
		List<string> sources = new();
		sources.AddRange(AppLogFiles());
		sources.AddRange(AgentLogFiles());
		// Drops log files already inside a run folder, because the whole folder is added next. For
		// example, C:\T\PC_1\app.log is removed, and C:\T\PC_1 is copied instead.
		sources.RemoveAll(file => RunFolders.Any(folder => file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)));
		sources.AddRange(RunFolders);
		return sources;
	}

	public static LogCopyResult SaveTo(string root)
	{
		string folder = LogFolder.Create(root, Environment.MachineName, DateTime.Now);
		LoggingService.WriteToLog($"Save logs to {folder}");
		LogCopyResult result = LogFolder.Copy(GetSources(), folder);
		// Only a fully successful copy clears the unsaved flag. A partial copy leaves it set.
		if (result.Success) HasUnsavedLogs = false;
		return result;
	}

	/// Log-Dateien der App samt ihrer Rotationsdateien.
	private static IEnumerable<string> AppLogFiles()
		=> WithRolledFiles(SharedConfig.LoggingFilenamePath).Concat(WithRolledFiles(Log.Instance?.LogFilename));

	private static IEnumerable<string> AgentLogFiles()
		=> WithRolledFiles(SharedGlobals.REAgentLogPath);

	private static IEnumerable<string> WithRolledFiles(string logFile)
	{
		if (string.IsNullOrEmpty(logFile)) return Array.Empty<string>();
		// Zugriffsfehler duerfen das Sammeln nicht abbrechen.
		try
		{
			string folder = Path.GetDirectoryName(logFile);
			if (folder is null || !Directory.Exists(folder)) return Array.Empty<string>();
			string name = Path.GetFileNameWithoutExtension(logFile);
			string ext = Path.GetExtension(logFile);
			// The pattern "app*.log*" for app.log also matches app2.log. The filter keeps only the
			// file itself and names starting with "app.", such as app.log.1.
			return Directory
				.GetFiles(folder, name + "*" + ext + "*")
				.Where(file => file.Equals(logFile, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(file).StartsWith(name + ".", StringComparison.OrdinalIgnoreCase))
				.ToList();
		}
		catch (Exception ex)
		{
			CommonUtilities.LogException(ex);
			return Array.Empty<string>();
		}
	}

	/// Fragt vor dem Verlassen nach, was mit ungesicherten Logs geschehen soll.
	public static bool ConfirmLeave(Window owner)
	{
		// Outside fortress mode, or with nothing unsaved, leaving is allowed without a dialog.
		if (!SharedConfig.IsFortressMode || !HasUnsavedLogs) return true;

		MessageChannel.QuestionParameter question = new()
		{
			Caption = Strings.FortressLogs_Title,
			MessageText = Strings.FortressLogs_UnsavedQuestion,
			ButtonLeftText = Strings.FortressLogs_Save,
			ButtonLeftResult = Strings.FortressLogs_Save,
			ButtonMiddleText = Strings.FortressLogs_DontSave,
			ButtonMiddleResult = Strings.FortressLogs_DontSave,
			ButtonRightText = Strings.Status_Action_Cancel,
			ButtonRightResult = Strings.Status_Action_Cancel,
			MessageIcon = MessageChannel.EIcon.Question,
			DefaultDialogResult = Strings.FortressLogs_Save
		};
		ThreeButtonMessageBox box = new(question);
		// The owner is set only while it is visible. Otherwise the box opens unowned.
		if (owner is not null && owner.IsVisible) box.Owner = owner;
		box.ShowDialog();

		// Each button's result is its own label string, so the answer is compared against those
		// labels.
		string result = MessageChannel.PressedButtonResult;
		if (result == Strings.FortressLogs_DontSave)
		{
			LoggingService.WriteToLog("Leave without saving the logs");
			HasUnsavedLogs = false;
			return true;
		}

		// Speichern ueber den Dialog.
		if (result == Strings.FortressLogs_Save)
		{
			new SaveLogsDialog { Owner = owner is not null && owner.IsVisible ? owner : null }.ShowDialog();
			// Leaving is allowed only if HasUnsavedLogs is false after the save dialog closes.
			return !HasUnsavedLogs; // Nur bei Erfolg weiter
		}

		// Cancel, or any other answer, keeps the user on the current screen.
		return false;
	}

}
