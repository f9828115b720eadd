using MelsaRa.License.LiveUpdateLib.Logic;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities;
using System.Windows;

namespace MelsaRa.SafeErase.WinApp.Licensing;

/// <summary>
/// Live update.
/// </summary>
class AppLiveUpdate : LiveUpdate
{
	public AppLiveUpdate(AppClientLicense license) : base(license)
	{
	}

	/// <inheritdoc />
	/// <returns>True if update check is done, otherwise false.</returns>
	internal bool DoUpdateCheck(bool force)
	{
		// Returns false without calling the base check in Fortress or BlueCon mode, or while an
		// erase runs.
		if (SharedConfig.IsFortressMode || SharedConfig.IsBlueCon)
			return false;

		// Don't perform update check if running erase.
		if (MelsaRa.SafeErase.Function.Orchestration.Controller.IsBusy)
			return false;

		base.DoUpdateCheck(force);

		return true;
	}

	/// <inheritdoc />
	/// <returns>True if update check is done, otherwise false.</returns>
	internal bool CheckForLiveUpdateAfterExit()
	{
		// Same guards as DoUpdateCheck. No update runs after exit in these modes or during an
		// erase.
		if (SharedConfig.IsFortressMode || SharedConfig.IsBlueCon)
			return false;

		// Don't perform update check if running erase.
		if (MelsaRa.SafeErase.Function.Orchestration.Controller.IsBusy)
			return false;

		base.CheckForLiveUpdateAfterExit();

		return true;
	}

	/// <summary>
	/// Handle download request from the UI.
	/// </summary>
	/// <param name="downloadRequest">The download request message.</param>
	private static void DownloadRequestCallback(LiveUpdateInfo.DownloadRequestEnum downloadRequest)
	{
		switch (downloadRequest)
		{
			case LiveUpdateInfo.DownloadRequestEnum.Launch:
				Application.Current.MainWindow!.Hide();
				break;
			case LiveUpdateInfo.DownloadRequestEnum.UpdateAndShutdown:
				Application.Current.MainWindow!.Show();
				break;
			case LiveUpdateInfo.DownloadRequestEnum.Shutdown:
				((App)Application.Current).SafeShutdown();
				break;
		}
	}
}
