using System;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Licensing;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.SafeErase.WinApp.UI.Controls;

/// <summary>
/// Trial / not-activated notice for the screen, in the same InfoPanelControl
/// look as the warning/error/info panels. Hidden until a state is shown.
/// </summary>
public partial class TrialNoticePanel : UserControl, ITrialNotice
{
    public TrialNoticePanel()
    {
        InitializeComponent();

        // The panel's actions: buy now and enter a license.
        Button buy = new Button { Content = Strings.TrialNotice_BuyNow };
        buy.SetResourceReference(StyleProperty, "AppPrimaryButtonStyle");
        buy.SetResourceReference(MarginProperty, "LayoutInlineGapRight");
        buy.Click += BuyNowButton_Click;

        Button enterLicense = new Button { Content = Strings.TrialNotice_EnterLicense };
        enterLicense.SetResourceReference(StyleProperty, "AppSecondaryButtonStyle");
        enterLicense.Click += EnterLicenseButton_Click;

        StackPanel actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        actions.Children.Add(buy);
        actions.Children.Add(enterLicense);
        // Both actions stay visible in every state, including the days-left warning.
        Panel.TrailingContent = actions;
    }

    /// <summary>Hook that opens the registration wizard.</summary>
    public Action LaunchRegWizardCallback { get; set; }

    /// <summary>Shows the remaining trial days as a warning.</summary>
    public void ShowDaysLeft(int daysLeft)
    {
        // The trial is still running, so this is a warning; expired and not activated are shown as
        // errors.
        Panel.Status = InfoPanelStatus.Warning;
        Panel.Text = string.Format(Strings.TrialNotice_DaysLeft, daysLeft);
        Visibility = Visibility.Visible;
    }

    public void ShowExpired()
    {
        Panel.Status = InfoPanelStatus.Error;
        Panel.Text = Strings.TrialNotice_Expired;
        Visibility = Visibility.Visible;
    }

    public void ShowNotActivated()
    {
        Panel.Status = InfoPanelStatus.Error;
        Panel.Text = Strings.TrialNotice_NotActivated;
        Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only the visibility changes; the status and text stay until the next Show call.
    /// </summary>
    public void HideNotice() => Visibility = Visibility.Collapsed;

    private void BuyNowButton_Click(object sender, RoutedEventArgs e)
    {
        SharedGlobals.OpenBuyNow();
    }

    private void EnterLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        // With no callback set, the license button does nothing.
        LaunchRegWizardCallback?.Invoke();
    }
}
