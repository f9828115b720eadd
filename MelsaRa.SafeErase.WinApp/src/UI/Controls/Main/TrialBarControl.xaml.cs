/*
 * Shows a trial notice bar reporting either the days left or that the trial has expired. Hosts
 * call SetDaysLeft to update the count, set HasExpired to show the expired text and collapse
 * RegisterNow, and assign LaunchRegWizardCallback to handle clicks on the bar.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Controls.Main
{
  public partial class TrialBarControl
    : UserControl
  {
    /// <summary>
    /// Invoked on a left mouse press anywhere on the bar; if it is left null, the press does
    /// nothing.
    /// </summary>
    public Action LaunchRegWizardCallback;

    public static readonly DependencyProperty HasExpiredProperty = DependencyProperty.Register("HasExpired", typeof(bool), typeof(TrialBarControl), new PropertyMetadata(false, OnHasExpiredPropertyChanged));

    public bool HasExpired
    {
      get => (bool)GetValue(TrialBarControl.HasExpiredProperty);
      set => SetValue(TrialBarControl.HasExpiredProperty, value);
    }

    /// <summary>
    /// WPF calls this only when the value actually changes, so the default false alone never shows
    /// the expired text.
    /// </summary>
    private static void OnHasExpiredPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((TrialBarControl)d).OnHasExpiredPropertyChanged(e);

    private void OnHasExpiredPropertyChanged(DependencyPropertyChangedEventArgs e) => this.SetTrialIsExpired();

    private void SetTrialIsExpired()
    {
      this.Notification.Text = string.Format(Strings.TrialBarControl_Notification_Expired, Array.Empty<object>());
      this.RegisterNow.Visibility = Visibility.Collapsed;
    }

    public void SetDaysLeft(int daysLeft)
    {
      // Only exactly 1 uses the singular text; any other count, including 0, fills the plural
      // format, so 5 gives the nDays text with 5.
      this.Notification.Text = daysLeft == 1 ? Strings.TrialBarControl_Notification_1Day : string.Format(Strings.TrialBarControl_Notification_nDays, (object)daysLeft);
    }

    private void TrialBarControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => this.LaunchRegWizardCallback?.Invoke();

    public TrialBarControl() { this.InitializeComponent(); }
  }
}
