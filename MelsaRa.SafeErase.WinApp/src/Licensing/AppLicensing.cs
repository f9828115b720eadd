using MelsaRa.License.ClientLib;
using MelsaRa.License.LiveUpdateLib.Logic;
using MelsaRa.License.RegWizardLib.Logic;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Windows;

namespace MelsaRa.SafeErase.WinApp.Licensing;

/// <summary>
/// WPF-host-driven license/update lifecycle.
/// </summary>
class AppLicensing
{
    private readonly ITrialNotice _trialNotice;
    private readonly MainWindow _mainWindow;
    /// <summary>
    /// The license is created on first use. The live update object below wraps this same instance.
    /// </summary>
    private readonly Lazy<AppClientLicense> _lazyLicense = new Lazy<AppClientLicense>(() => new AppClientLicense());
    private readonly Lazy<AppLiveUpdate> _lazyLiveUpdate;
    private AppClientLicense _license => _lazyLicense.Value;
    private AppLiveUpdate _liveUpdate => _lazyLiveUpdate.Value;
    private readonly Action _refreshLicenseCallback;

    internal AppLicensing(MainWindow mainWindow, ITrialNotice trialNotice, Action refreshLicenseCallback)
    {
        _mainWindow = mainWindow;
        _trialNotice = trialNotice;
        _refreshLicenseCallback = refreshLicenseCallback;
        _lazyLiveUpdate = new Lazy<AppLiveUpdate>(() => new AppLiveUpdate(_license));
    }

    internal void Init()
    {
        // BlueCon runs without licensing. Trial flags are cleared and no validation or update
        // check happens.
        if (Edition.IsBlueCon)
        {
            SharedConfig.IsTrialExpired = SharedConfig.IsTrial = false;
            _trialNotice.HideNotice();
            _mainWindow.Title = ApplicationTitle;
            return;
        }

        if (App.RunInBackground) // For -background mode, do validation from background bootstrap and skip interactive WPF handling
        {
            Internals.Log?.Info("Background mode detected - skipping interactive license validation and update check");
            // The window is only refreshed when silent validation did not throw. Failures only
            // reach the log here.
            using (new WaitCursor())
            {
                var state = ValidateSilently(_license);
                if (state is not null)
                {
                    UpdateLicenseInMainWindow();
                }

                // Without a usable licence the silent start ends here, as the interactive one does.
                if (state?.IsLocked != false)
                {
                    SharedConfig.IsTrialExpired = SharedConfig.IsTrial = true;
                    ((App)Application.Current).SafeShutdown();
                }

                return;
            }
        }

        // Interactive-only callbacks. Never assign these in -background mode.
        _trialNotice.LaunchRegWizardCallback = () => LicenseUpdate(true, false);
        // The callback must be assigned before the dispatched validation, which can show the trial
        // bar that uses it.
        _trialNotice.HideNotice(); // Hide by default when switching from BlueCon to something with licensing

        // We need to do this last thing in an InvokeAsync call because it causes layout updates
        // if it runs before the Loaded event completes.
        _mainWindow.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            // Runs at Background priority after Loaded. If the license stays invalid the app shuts
            // down before the update check is queued.
            LicenseUpdate(false, true /* This will shut down the app if license wasn't valid */);

            // Do update check in background so it can't block window display or interactive welcome/license handling.
            if (!App.RunInBackground)
                DoUpdateCheck(false);
        }));
    }

    internal static LicenseState ValidateSilently(AppClientLicense license)
    {
        if (Edition.IsBlueCon)
        {
            SharedConfig.IsTrialExpired = SharedConfig.IsTrial = false;
            // BlueCon is reported as licensed, not trial, with 0 days left.
            return new(true, false, 0);
        }

        try
        {
            license.ValidateLicense();
            Internals.Log?.Info($"License validation result: Valid={license.IsLicenseValid}, Trial={license.IsTrial}, HasLicense={license.HasLicense}");

            // It stays 0 for non-trial licenses. When there is neither a license nor a trial, the
            // SharedConfig flags keep their earlier values.
            var trialDaysLeft = 0;
            if (license.IsTrial)
            {
                trialDaysLeft = license.GetTrialDaysLeft();
                Internals.Log?.Info($"Trial license: {trialDaysLeft} days remaining");
                SharedConfig.IsTrial = true;
                SharedConfig.IsTrialExpired = trialDaysLeft <= 0;
            }
            else if (license.HasLicense)
            {
                SharedConfig.IsTrial = false;
                SharedConfig.IsTrialExpired = false;
            }

            return new(license.HasLicense, license.IsTrial, trialDaysLeft);
        }
        catch (Exception ex)
        {
            // In background mode, don't show UI dialogs or internet-required registration filtering.
            Internals.Log?.Warning($"License validation failed in background mode: {ex.Message}");
            // Null means validation threw, as opposed to a state with no license.
            return null;
        }
    }


    public void DoUpdateCheck(bool force)
    {
        if (Edition.IsBlueCon)
            return;

        // Invoke rather than execute the code synchronously. Live update check uses UI Window,
        // and to do it from MainWindow_Load (the Loaded event) we need to execute the check
        // only when the window has fully become available.
        _mainWindow.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => _liveUpdate.DoUpdateCheck(force)));
    }

    public bool CheckForLiveUpdateAfterExit()
    {
        if (Edition.IsBlueCon)
            return false;

        return _liveUpdate.CheckForLiveUpdateAfterExit();
    }

    /// <summary>
    /// Validate the license, showing the registration wizard when needed.
    /// </summary>
    /// <param name="forceShowRegWizard">True to show registration wizard instead of trial bar</param>
    /// <param name="shutDownApp">If the license check fails, this determines whether to shut down the app</param>
    private void LicenseUpdate(bool forceShowRegWizard, bool shutDownApp)
    {
        // The license update always runs first. Shutdown happens only when it fails and
        // shutDownApp is true.
        if (!LicenseUpdateInternal(forceShowRegWizard) & shutDownApp)
        {
            // License failed and we are to shut down - do so
            ((App)Application.Current).SafeShutdown();
        }
    }

    /// <summary>
    /// Returns true when license is valid (possibly as a result of registration), otherwise false.
    /// </summary>
    /// <param name="forceShowRegWizard">True to show registration wizard instead of trial bar</param>
    /// <returns>True when valid license exists, otherwise false.</returns>
    private bool LicenseUpdateInternal(bool forceShowRegWizard)
    {
        try
        {
            using (new WaitCursor())
            {
                _license.ValidateLicense();
            }

            // If no valid license, set it to true
            forceShowRegWizard = forceShowRegWizard || !_license.IsLicenseValid || _license.IsTrial;

            // If to validate, disable main window until completed or failed
            if (forceShowRegWizard)
            {
                // The window stays disabled on the early returns below. UpdateLicenseInMainWindow
                // re-enables it only when the license allows it.
                EnableMainWindow(false);
            }

            if (!App.RunInBackground && forceShowRegWizard)
            {
                if (SharedConfig.IsFortressMode || SharedConfig.IsBlueCon)
                {
                    // Fortress and BlueCon registration needs the internet, so without a
                    // connection it fails at once.
                    if (!InternetConnection.IsConnected)
                    {
                        MessageBoxEx.Show(MelsaRa.License.RegWizardLib.Properties.Resources.Message_InvalidLicenseNoInternet_Text, MelsaRa.License.RegWizardLib.Properties.Resources.Message_InvalidLicenseNoInternet_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
            }

            if (forceShowRegWizard && !App.RunInBackground)
            {
                ShowRegWizard();
                // Validate license again after registration.
                using (new WaitCursor())
                {
                    // Validated again so the checks below see any registration done in the wizard.
                    _license.ValidateLicense();
                }
            }

            if (!_license.HasLicense)
            {
                // Without any license both flags are set, so the rest of the app treats it as an
                // expired trial.
                SharedConfig.IsTrialExpired = SharedConfig.IsTrial = true;
                return false;
            }

            if (_license.IsTrial)
            {
                SharedConfig.IsTrial = true;
                SharedConfig.IsTrialExpired = _license.GetTrialDaysLeft() <= 0;
            }
            else
            {
                SharedConfig.IsTrial = false;
                SharedConfig.IsTrialExpired = false;
            }

            // If no valid license or trial days left, return false.
            if (!_license.IsLicenseValid && _license.GetTrialDaysLeft() <= 0)
            {
                return false;
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug(ex);
            return false;
        }

        if (!UpdateLicenseInMainWindow())
            return false;

        return true;
    }

    private void ShowRegWizard()
    {
        // The wizard gets UpdateLicenseInMainWindow to refresh the window after registering.
        var regWizard = new AppRegWizard(UpdateLicenseInMainWindow, _license);
        regWizard.ShowDialog(hideMainForm: false);
    }

    /// <summary>
    /// Update license information in the Main form.
    /// </summary>
    /// <returns>Returns true if application can continue running, false otherwise.</returns>
    private bool UpdateLicenseInMainWindow()
    {
        try
        {
            using (new WaitCursor())
            {
                _license.ValidateLicense();
            }

            if (!_license.HasLicense)
                return false;

            _refreshLicenseCallback?.Invoke();

            if (_license.IsTrial)
            {
                // Fewer than 1 day left counts as expired: the notice shows expired and the window
                // is disabled.
                if (_license.GetTrialDaysLeft() < 1)
                {
                    _trialNotice.ShowExpired();
                    EnableMainWindow(false);
                }
                else
                {
                    EnableMainWindow(true);
                    _trialNotice.ShowDaysLeft(_license.GetTrialDaysLeft());
                }

                _mainWindow.Title = string.Format(MelsaRa.License.RegWizardLib.Properties.Resources.App_Title_UnregisteredTrial, ApplicationTitle);
            }
            else
            {
                EnableMainWindow(true);
                _trialNotice.HideNotice();
                _mainWindow.Title = ApplicationTitle;
            }

            return true;
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug(ex);
            return false;
        }
    }

    /// <summary>
    /// Fortress mode appends its suffix. Trial titles wrap this text.
    /// </summary>
    public static string ApplicationTitle => SharedGlobals.ApplicationNameFull
        + (SharedConfig.IsFortressMode ? MelsaRa.License.RegWizardLib.Properties.Resources.ApplicationName_FortressMode : string.Empty);

    private void EnableMainWindow(bool value)
    {
        // The window is only written when the value changes, and a null window is skipped.
        if (_mainWindow is not null && _mainWindow.IsEnabled != value)
        {
            _mainWindow.IsEnabled = value;
        }
    }

    /// <summary>
    /// Show registration wizard.
    /// </summary>
    public void ShowRegWizardForced()
    {
        if (Edition.IsBlueCon)
            return;

        // Passes shutDownApp true, so a forced registration that fails closes the app.
        LicenseUpdate(true, true);
    }

    /// <summary>
    /// Revoke the current license.
    /// </summary>
    public void RevokeLicense() => _license.RevokeLicense();

    /// <summary>
    /// <see cref="ClientLicense.GetLicenseValidity()"/>
    /// </summary>
    public MelsaRa.License.SharedLib.OOLicenseResult.LicenseValidityEnum GetLicenseValidity => _license.GetLicenseValidity();

    /// <summary>
    /// <see cref="ClientLicense.GetLicenseEndTimeUtc()"/>.
    /// </summary>
    public DateTime? GetLicenseEndTimeUtc => _license.GetLicenseEndTimeUtc();

    /// <summary>
    /// <see cref="ClientLicense.GetSerialNoWithDashes()"/>
    /// </summary>
    public string GetSerialNoWithDashes => _license.GetSerialNoWithDashes();
}

sealed record LicenseState(bool HasLicense, bool IsTrial, int TrialDaysLeft)
{
    /// <summary>
    /// &amp;&amp; binds tighter than ||. (true, true, 0) is locked, (true, false, 0) is not, and no
    /// license is always locked.
    /// </summary>
    public bool IsLocked => !HasLicense || IsTrial && TrialDaysLeft <= 0;
}
