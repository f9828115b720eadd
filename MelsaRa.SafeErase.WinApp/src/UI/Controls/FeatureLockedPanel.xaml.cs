/*
 * Shows why a device erase is blocked and offers one button to resolve it. The constructor builds
 * that button in code, places it as the inner panel's trailing content and hides the control.
 * Assigning Lock picks the message and button caption for that lock and shows the control for any
 * value except None. The click handler acts on the last assigned lock, so Lock must be set before
 * the button is of any use. GetEraseLock works out which lock applies, and a caller can assign its
 * result to Lock.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Controls;

/// <summary>
/// Shown when a feature is not available at the moment, and says WHY
/// with one button that fixes it.
/// </summary>
public partial class FeatureLockedPanel : UserControl
{
    private FeatureLock _lock;
    /// <summary>
    /// The button is built in code rather than in markup, so this field is the only way to reach
    /// it.
    /// </summary>
    private readonly Button ActionButton;

    public FeatureLockedPanel()
    {
        InitializeComponent();

        ActionButton = new Button();
        ActionButton.SetResourceReference(FrameworkElement.StyleProperty, "AppSecondaryButtonStyle");
        ActionButton.Click += ActionButton_Click;
        Panel.TrailingContent = ActionButton;

        // The control stays hidden until Lock is given a value other than None.
        Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>Opens the Settings screen on the right tab when needed.</summary>
    public Action OpenSettingsCallback { get; set; }

    public FeatureLock Lock
    {
        get => _lock;
        set
        {
            _lock = value;

            // None, and any value without a case, leave the previous text and caption in place;
            // only the visibility below changes.
            switch (value)
            {
                case FeatureLock.Trial:
                    Panel.Text = Strings.FeatureLocked_Trial;
                    ActionButton.Content = Strings.TrialNotice_BuyNow;
                    break;

                case FeatureLock.NotAdministrator:
                    Panel.Text = Strings.FeatureLocked_Admin;
                    ActionButton.Content = Strings.FeatureLocked_RestartAsAdmin;
                    break;

                case FeatureLock.FreeSpaceSwitchedOff:
                    Panel.Text = Strings.FeatureLocked_NothingSelected;
                    ActionButton.Content = Strings.FeatureLocked_OpenSettings;
                    break;
            }

            Visibility = value == FeatureLock.None
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
        }
    }

    /// <summary>
    /// What is blocking a device erase right now, checked in priority order
    /// (trial, then admin, then free space off).
    /// </summary>
    public static FeatureLock GetEraseLock(bool freeSpace)
    {
        // The trial lock applies only to whole-device erases. With freeSpace true a trial user
        // goes on to the administrator check instead.
        if (SharedConfig.IsTrial && !freeSpace)
        {
            return FeatureLock.Trial;
        }

        if (!CommonUtilities.UserIsAdministrator)
        {
            return FeatureLock.NotAdministrator;
        }

        // A free-space erase is blocked only when all three settings are off. Any one of them
        // being on returns None, for example EraseMFT on with the other two off.
        if (freeSpace
            && !SharedConfig.UserSettings.EraseFreeSpace
            && !SharedConfig.UserSettings.EraseClusterTips
            && !SharedConfig.UserSettings.EraseMFT)
        {
            return FeatureLock.FreeSpaceSwitchedOff;
        }

        return FeatureLock.None;
    }

    private void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        // This reads the stored lock at click time, so the button does nothing while the lock is
        // None.
        switch (_lock)
        {
            case FeatureLock.Trial:
                SharedGlobals.OpenBuyNow();
                break;

            case FeatureLock.NotAdministrator:
                ((App)Application.Current).RestartApp(true);
                break;

            case FeatureLock.FreeSpaceSwitchedOff:
                OpenSettingsCallback?.Invoke();
                break;
        }
    }
}
