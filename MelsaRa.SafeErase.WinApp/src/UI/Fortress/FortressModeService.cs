using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Configuration.Settings;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.Shared.FortressMode.Logic;
using MelsaRa.SafeErase.WinApp.Licensing;
using MelsaRa.SafeErase.WinApp.Services.Migration;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.FortressMode.Properties;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.Shared.WinRE;

namespace MelsaRa.SafeErase.WinApp.UI.Fortress
{
	/// <summary>
	/// Connects the Fortress Mode integration to the main application. Detection runs once
	/// at startup (<see cref="Refresh"/>) and otherwise only on demand: before opening the
	/// Fortress Mode dialog (<see cref="ShowDialog"/>) and before scheduling an erase
	/// (<see cref="RefreshIfStale"/>). The last result is kept in global settings so the UI
	/// never has to wait for <c>bcdedit</c>/<c>reagentc</c>, which can take seconds on hardware
	/// with a TPM.
	/// </summary>
	internal static class FortressModeService
	{
		/// <summary>
		/// Time a detection result is considered fresh. Changes made by the user are applied
		/// immediately without running bcdedit again.
		/// </summary>
		private static readonly TimeSpan DetectionMaxAge = TimeSpan.FromSeconds(30);

		/// <summary>
		/// MinValue makes the first RefreshIfStale always run detection.
		/// </summary>
		private static DateTime _lastDetectionUtc = DateTime.MinValue;
		private static readonly object _detectionLock = new();


		/// <summary>
		/// Read on every access so changes to the shared settings object show up at once.
		/// </summary>
		private static FortressModeState State => SharedConfig.GlobalSettings.FortressMode;


		/// <summary>
		/// <c>true</c> when the process is running from the offline environment, either Fortress Mode itself or Blue Screen of Eraser — there is no Fortress Mode to offer then.
		/// </summary>
        public static bool IsOffline => SharedConfig.IsFortressMode || SharedConfig.IsBlueCon;

		/// <summary>
		/// <c>true</c> when detection can run at all: a live Windows installation with administrative rights. False offline and without elevation.
		/// </summary>
		public static bool CanDetect => !IsOffline && CommonUtilities.UserIsAdministrator;


		/// <returns>The current Fortress Mode state, including the reason for the last change.</returns>
		public static FortressModeState GetState() => State;


		/// <summary>
		/// Version of the running product, used to detect that an integration has to be rebuilt after an upgrade.
		/// </summary>
		public static string ProductVersion
			=> Assembly.GetEntryAssembly()?.GetName().ToString() ?? string.Empty;

		/// <summary>
		/// Directory that OpenPacker would use as <c>payloadDirectory</c>. OpenPacker appends
		/// <c>.WIM</c> to the product name and requires <c>reagent.xml</c> <i>and</i>
		/// <c>boot.sdi</c> inside it. The app normally runs elevated, so the check uses the same
		/// location for every administrator — checking the user's <c>Local AppData</c> path
		/// instead would report a false negative after an elevation happens in a different
		/// profile.
		/// </summary>
		public static string PayloadDirectory
			=> WinRE.GetProductPayloadDirectory(SharedGlobals.ProductShort);


		/// <summary>
		/// Runs detection without applying it. <c>null</c> when detection cannot run.
		/// </summary>
		public static FortressModeProbe? Probe()
		{
			// Returning null rather than a negative probe keeps callers from wiping a stored state
			// they could not verify.
			if (!CanDetect)
				return null;

			// The timestamp is set before the slow checks, so concurrent RefreshIfStale callers
			// within 30 s skip detection instead of running bcdedit in parallel.
			lock (_detectionLock)
				_lastDetectionUtc = DateTime.UtcNow;

			var productShort = SharedGlobals.ProductShort;
			var payloadDirectory = PayloadDirectory;
			var registration = FortressRegistration.ForThisComputer();

			// One-time migration from the registration stored in the machine-wide
			// global settings to this computer's settings — a second computer must
			// never inherit it. The identifier itself always comes from the current
			// registration: a record still on the machine-wide settings belongs to a
			// different computer and must not be replayed here.
			if (registration.MigrateFrom(SharedConfig.GlobalSettings))
				SharedConfig.GlobalSettings.Save();

			var identifier = registration.Identifier;
			var recordedVersion = registration.Version;

			bool payloadExists;
			// Only the WIM image is checked here, not reagent.xml or boot.sdi.
			try { payloadExists = Directory.Exists(payloadDirectory) && File.Exists(Path.Combine(payloadDirectory, productShort + ".WIM")); }
			catch (Exception ex)
			{
				Internals.Log?.Warning("FortressMode: payload check failed — " + ex.Message);
				payloadExists = false;
			}

			bool bootEntryExists;
			try { bootEntryExists = WinRE.BootObjectExists(identifier); }
			catch (Exception ex)
			{
				// A failed check must not tear down the registration.
				Internals.Log?.Warning("FortressMode: boot entry check failed — " + ex.Message);
				// Assumes the entry exists: reporting it as missing would let Apply forget a
				// registration that is still valid.
				bootEntryExists = true;
			}

			ulong reValue = 0;
			Guid reGuid = Guid.Empty;
			uint reIndex = 0;
			string? reText = null;
			bool windowsReEnabled;
			try { windowsReEnabled = WinRE.GetReParameter(ref reValue, ref reGuid, ref reIndex, ref reText); }
			catch (Exception ex)
			{
				Internals.Log?.Warning("FortressMode: Windows RE check failed — " + ex.Message);
				// An error counts as Windows RE disabled, which is the cautious answer for restart
				// decisions.
				windowsReEnabled = false;
			}

			return new FortressModeProbe(
				PayloadExists: payloadExists,
				BootEntryExists: bootEntryExists,
				Registered: !string.IsNullOrWhiteSpace(identifier),
				NeedsRebuild: IntegrationVersion.IsRebuildRecommended(recordedVersion, ProductVersion) || registration.PayloadHashes == null,
				RecordedVersionKnown: IntegrationVersion.TryGetVersion(recordedVersion, out _),
				RecordedVersion: IntegrationVersion.GetVersionText(recordedVersion),
				PayloadDirectory: payloadDirectory,
				WindowsReEnabled: windowsReEnabled);
		}

		/// <summary>
		/// Applies a detection result.
		/// </summary>
		public static void Apply(FortressModeProbe probe)
		{
			// Saves only when Apply reports a change, so repeated identical probes do not rewrite
			// the settings file.
			if (MelsaRa.SafeErase.Function.Configuration.FortressModeDetection.Apply(State, probe))
			{
				Internals.Log?.Info($"FortressMode: state is now {State.Status} (reason {State.UpdateReason}, version {State.Version ?? "-"}, Windows RE enabled: {State.WindowsReEnabled}).");
				SharedConfig.GlobalSettings.Save();
			}
		}

		/// <summary>
		/// Detects the real state and stores it. Used at application startup and before
		/// scheduling an erase, because the settings can be stale or tampered with.
		/// </summary>
		public static void Refresh()
		{
			// No administrative rights or no Windows installation reachable —
			// keep the stored state, never destroy the registration.
			if (Probe() is { } probe)
				Apply(probe);
		}

		/// <summary>
		/// Runs detection unless the last result is still fresh. Called before an erase is
		/// scheduled: the settings can be stale or tampered with and must never authorise a
		/// destructive offline erasure, but the dialog already refreshes immediately before
		/// enabling that action.
		/// </summary>
		public static void RefreshIfStale()
		{
			lock (_detectionLock)
			{
				// Example: a detection at 12:00:00 makes calls until 12:00:29.999 return at once;
				// from 12:00:30 detection runs again.
				if (DateTime.UtcNow - _lastDetectionUtc < DetectionMaxAge)
					return;
			}

			Refresh();
		}

		/// <summary>
		/// Records that the settings reflect an actual change.
		/// </summary>
		private static void MarkUpdatedNow()
		{
			State.LastUpdatedUtc = DateTime.UtcNow;
			SharedConfig.GlobalSettings.Save();
		}

		/// <summary>
		/// Forgets the integration after it has been removed externally.
		/// </summary>
		public static void Forget()
		{
			MelsaRa.SafeErase.Function.Configuration.FortressModeDetection.Forget(SharedConfig.GlobalSettings);
			SharedConfig.GlobalSettings.Save();

			// Resetting to MinValue forces the next RefreshIfStale to detect again instead of
			// trusting a result taken before the removal.
			lock (_detectionLock)
				_lastDetectionUtc = DateTime.MinValue;
		}


		/// <summary>
		/// Opens the Fortress Mode dialog and records the user's decision.
		/// </summary>
		public static void ShowDialog()
		{
            try
            {
                if (!MayUse())
                    return;

                LoggingService.WriteToLog("Open Fortress Mode dialog");

                // Armed only while the modal dialog is open, and Disarm in finally clears it even
                // if the dialog throws, so restart clicks elsewhere are never blocked.
                FortressModeRestartGuard.Arm(() => MayRestartNow());
                try
                {
                    FortressModeControl.ShowDialog(CreateParameters());
                }
                finally
                {
                    FortressModeRestartGuard.Disarm();
                }
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
            }
        }

        private static FortressModeParameters CreateParameters()
        {
            // The user ID is stored before the parameters are built, presumably because the dialog
            // uses the saved settings.
            RememberLicenseUserID();
            return CreateParametersCore();
        }

        /// <summary>
        /// Records the license user ID in the global settings when it is not known yet.
        /// </summary>
        private static void RememberLicenseUserID()
        {
            if (!string.IsNullOrEmpty(SharedConfig.GlobalSettings.LicenseUserID))
                return;

            AppClientLicense.RememberUserID();
            SharedConfig.GlobalSettings.Save();
        }

        private static FortressModeParameters CreateParametersCore()
        {
            var parameters = new FortressModeParameters
            {
                SaveSettingsCallback = SaveSettingsCallback,
                ExclusiveModeIdentifier = FortressRegistration.ForThisComputer().Identifier,
                ExclusiveModeVersion = FortressRegistration.ForThisComputer().Version,
                PayloadHashes = FortressRegistration.ForThisComputer().PayloadHashes,
                RequirePayloadIntegrity = true,
                ProductVersion = ProductVersion,
                CopyDotNet = true,
                ProductName = MelsaRa.SafeErase.Resources.Properties.Strings.ApplicationName,
                FortressMode = MelsaRa.SafeErase.Resources.Properties.Strings.FortressMode,
                BootEntryDescription = SharedGlobals.ApplicationNameFull,
                ProductShort = SharedGlobals.ProductShort,
                REProductStartPath = SharedGlobals.REProductStartPath,
                ProductGlobalDataDirectory = SharedGlobals.ProductGlobalDataDirectory,
                RecoveryMenuOnAbnormalExit = true,
                ExitHint = ExitHint,
                LogPathsToSave = [LogFilePath, SharedGlobals.REAgentLogPath, FortressLogs.RamDiskRoot],
                LogsFolderName = SharedGlobals.LogsFolderName,
                HelpID = 213,
                AdditionalProgramFiles = SharedConfig.GetSettingsFiles(),
            };

            return parameters;
        }

        private static string ExitHint => "Log file: " + LogFilePath + " - copy the logs to a USB drive before restarting.";

        private static string LogFilePath
            => Path.Combine(Path.GetDirectoryName(SharedGlobals.REProductStartPath) ?? string.Empty, SharedGlobals.LogFilename);

        private static void SaveSettingsCallback(FortressModeParameters parameters)
        {
            // The dialog passes back the new registration, which is stored per computer and then
            // marked with a fresh update time.
            FortressRegistration.ForThisComputer().Save(parameters.ExclusiveModeIdentifier, parameters.ExclusiveModeVersion, parameters.PayloadHashes);
            MarkUpdatedNow();
        }

		/// <summary>
		/// Restarts into Fortress Mode. Only possible when the integration is activated and registered on this computer.
		/// </summary>
		public static bool CanRestartIntoFortressMode()
		{
			// Uses a cached result up to 30 s old, so the check stays fast while an external
			// removal in that window can go unnoticed.
			RefreshIfStale();

			return State.Status == FortressModeStatus.Activated
                && !string.IsNullOrWhiteSpace(FortressRegistration.ForThisComputer().Identifier);
		}

		/// <summary>
		/// Restarts the computer into the offline environment after a confirmation. On failure the normal restart is restored.
		/// </summary>
		/// <returns><c>true</c> if the computer is about to restart into Fortress Mode.</returns>
		public static bool RestartIntoFortressMode()
		{
			try
			{
				if (!MayUse())
					return false;

				if (!CanRestartIntoFortressMode())
				{
					MessageBoxEx.Show(Strings.Fortress_Restart_NotReady, Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
					return false;
				}

				// Checked before building parameters so no settings are written when an erase is
				// running.
				if (!MayRestartNow())
					return false;

				LoggingService.WriteToLog("Restart into Fortress Mode");

				var parameters = CreateParameters();

				return FortressModeLifecycle.ActivateFortressMode(
					parameters,
					Strings.Fortress_Restart_Confirm,
					skipMigration: null,
					onSkipMigrationChanged: null,
					messages: new FortressModeLifecycle.Messages
					{
						ArmFailed = Strings.Fortress_Restart_ArmFailed,
						RestartFailed = Strings.Fortress_Restart_Failed,
						IncompatibleBitLocker = Strings.Fortress_Restart_BitLocker,
						RestartReason = string.Format(Strings.Fortress_Restart_Reason, Strings.ApplicationName),
					},
					confirm: information => ConfirmRestart(information) && MayRestartNow());
			}
			catch (Exception ex)
			{
				CommonUtilities.LogException(ex);
				return false;
			}
		}

		private static bool ConfirmRestart(string message)
		{
			var buttons = new MessageBoxEx.MessageBoxButtonOverride
			{
				Button2 = MelsaRa.Shared.Lib.UI.Properties.Resources.Button_Yes,
				Button3 = MelsaRa.Shared.Lib.UI.Properties.Resources.Button_No,
				DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button3,
				CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button3,
			};

			var result = MessageBoxEx.Show(message, Strings.ApplicationName, buttons, MessageBoxImage.Question);
			return result.Item1 == MessageBoxResult.Yes;
		}


		/// <summary>
		/// Re-checks immediately before the restart, because an erase can be scheduled while
		/// the dialog is open. Shutting down while an erase runs would leave it incomplete.
		/// </summary>
		public static bool MayRestartNow()
		{
			// All three sources are checked because an erase can be tracked by the controller, the
			// main window or the emergency activity alone.
			if (!Controller.IsBusy
				&& MainWindow.Instance?.IsEraseOperationRunning != true
				&& !MelsaRa.SafeErase.Function.Orchestration.Controller.IsBusy)
			{
				return true;
			}

			Internals.Log?.Info("FortressMode: restart refused, an erase operation is running.");
			MessageBoxEx.Show(Strings.Fortress_Restart_OperationRunning, Strings.ApplicationName,
				MessageBoxButton.OK, MessageBoxImage.Warning);
			return false;
		}

		private static bool MayUse()
		{
			// The trial check comes first, so trial users never get the elevation prompt.
			if (SharedConfig.IsTrial)
			{
				new NotAvailableInTrialDialog(SharedGlobals.OpenBuyNow).ShowDialog();
				return false;
			}

			if (!CommonUtilities.UserIsAdministrator)
			{
				if (MessageBoxEx.Show(Strings.Msg_RestartAsAdmin, Strings.Msg_RestartAsAdmin_Title,
						MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
				{
					((App)System.Windows.Application.Current).RestartApp(restartAsAdmin: true);
				}

				return false;
			}

			return true;
		}
	}
}
