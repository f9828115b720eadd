// Stand-in for TrialBar2Control of the maker's registration wizard library
// (MelsaRa.License.RegWizardLib), which can't be had. It is the bar that tells how many trial days
// are left, or that the trial has expired, and opens the registration wizard when clicked. Only
// the members its callers use.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Res = MelsaRa.License.RegWizardLib.Properties.Resources;

namespace MelsaRa.License.RegWizardLib.UI.Controls;

/// <summary>
/// Trial notification bar.
/// </summary>
public class TrialBar2Control : UserControl
{
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private int _daysLeft;
    private bool _hasExpired;

    public TrialBar2Control()
    {
        Cursor = Cursors.Hand;
        Content = new Border
        {
            Background = Brushes.LightGoldenrodYellow,
            BorderBrush = Brushes.Goldenrod,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8, 4, 8, 4),
            Child = _text
        };
        MouseLeftButtonUp += (_, _) => LaunchRegWizardCallback?.Invoke();
        UpdateText();
    }

    /// <summary>
    /// Opens the registration wizard; called when the bar is clicked.
    /// </summary>
    public Action? LaunchRegWizardCallback { get; set; }

    /// <summary>
    /// True once the trial has run out.
    /// </summary>
    public bool HasExpired
    {
        get => _hasExpired;
        set
        {
            _hasExpired = value;
            UpdateText();
        }
    }

    /// <summary>
    /// Shows the days of the trial that are left.
    /// </summary>
    public void SetDaysLeft(int daysLeft)
    {
        _daysLeft = daysLeft;
        _hasExpired = daysLeft <= 0;
        UpdateText();
    }

    private void UpdateText()
    {
        _text.Text = _hasExpired ? Res.TrialBar_Expired
            : _daysLeft == 1 ? Res.TrialBar_1Day
            : string.Format(Res.TrialBar_nDays, _daysLeft);
    }
}
