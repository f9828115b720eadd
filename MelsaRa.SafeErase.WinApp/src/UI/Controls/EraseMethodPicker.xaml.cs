using System;
using System.Windows.Automation;
using System.Windows.Controls;
using MelsaRa.SafeErase.Function.Core;
using static MelsaRa.SafeErase.Function.Utilities.Constants;
using MelsaRa.SafeErase.WinApp.UI.Operation;

namespace MelsaRa.SafeErase.WinApp.UI.Controls;

/// <summary>
/// Erase method dropdown with the security level segments
/// underneath, so a user can see what a method is worth without knowing
/// its name.
/// </summary>
public partial class EraseMethodPicker : UserControl
{
    private long _dataSize;
    private bool _includeSolidErase = true;

    public EraseMethodPicker()
    {
        InitializeComponent();
        FillMethods();
    }

    /// <summary>Raised when the selection changes.</summary>
    public event EventHandler MethodChanged;

    /// <summary>
    /// Size of the data being erased; drives the time estimate.
    /// </summary>
    public long DataSize
    {
        get => _dataSize;
        set
        {
            _dataSize = value;
            UpdateInfo();
        }
    }

    /// <summary>
    /// Whether the solid erase methods are offered in the dropdown.
    /// </summary>
    public bool IncludeSolidErase
    {
        get => _includeSolidErase;
        set
        {
            _includeSolidErase = value;
            // Filling the list clears the selection, so the previous method is read before the
            // refill and put back after it.
            EraseMethod current = SelectedMethod;
            FillMethods();
            // If the previous method was a solid erase that is no longer offered, the setter falls
            // back to the first entry.
            SelectedMethod = current;
        }
    }

    /// <summary>The method currently selected.</summary>
    public EraseMethod SelectedMethod
    {
        get
        {
            // TMethod is the type the catalogue hands out, so anything else in the list reads as
            // no selection.
            TMethod selectedItem = MethodList.SelectedItem as TMethod;

            if (selectedItem is null)
            {
                // The getter never returns null; an empty or unselected list reports Nsa3.
                return EraseMethod.Nsa3; // default method
            }

            return selectedItem.Method;
        }
        set
        {
            // The items are matched by method value, not by reference, so a refilled list with new
            // instances still matches.
            foreach (TMethod item in MethodList.Items)
            {
                if (item.Method == value)
                {
                    MethodList.SelectedItem = item;
                    return;
                }
            }

            // A method that is not in the list selects the first entry rather than leaving the
            // selection empty.
            if (MethodList.Items.Count > 0)
            {
                MethodList.SelectedIndex = 0;
            }
        }
    }

    /// <summary>AutomationProperties.Name on the dropdown.</summary>
    public string AccessibleName
    {
        get => AutomationProperties.GetName(MethodList);
        set => AutomationProperties.SetName(MethodList, value);
    }

    /// <summary>
    /// Show the method description under the dropdown instead of the
    /// info glyph.
    /// </summary>
    public bool ShowDescription
    {
        get => DescriptionText.Visibility == System.Windows.Visibility.Visible;
        set
        {
            DescriptionText.Visibility = value
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            DescriptionGlyph.Visibility = value
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
        }
    }

    /// <summary>
    /// The currently selected method's name.
    /// </summary>
    public string SelectedMethodName
    {
        get
        {
            TMethod selectedItem = MethodList.SelectedItem as TMethod;
            return selectedItem is null ? string.Empty : selectedItem.Name;
        }
    }

    /// <summary>Keep the catalogue's own order.</summary>
    private void FillMethods()
    {
        MethodList.Items.Clear();

        // Items are added in catalogue order, and solid erase entries are skipped unless they are
        // switched on.
        foreach (TMethod method in EraseJobInfo.AllMethods)
        {
            if (!method.IsSolidErase || _includeSolidErase)
            {
                MethodList.Items.Add(method);
            }
        }
    }

    /// <summary>
    /// Selection also changes when FillMethods clears the list, so listeners can see MethodChanged
    /// while the list is being rebuilt.
    /// </summary>
    private void MethodList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateInfo();
        MethodChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateInfo()
    {
        // With nothing selected the previous level, text and tooltip stay as they were.
        if (MethodList.SelectedItem is not TMethod method)
        {
            return;
        }

        int level = EraseJobInfo.SecurityLevel(method.Method);

        // Segment i is lit when i is below the level; for example, level 3 lights the first three
        // of the five borders.
        for (int i = 0; i < LevelSegments.Children.Count; i++)
        {
            if (LevelSegments.Children[i] is Border segment)
            {
                // A resource reference, not a fixed brush, so the segments follow a theme change.
                segment.SetResourceReference(
                    Border.BackgroundProperty,
                    i < level ? "AccentBrush" : "CardStrokeBrush");
            }
        }

        LevelSegments.Visibility = System.Windows.Visibility.Visible;
        LevelText.Text = EraseJobInfo.LevelLine(method.Method, _dataSize);
        DescriptionText.Text = method.Description;
        // The description also lives in a tooltip on the info glyph.
        DescriptionGlyph.ToolTip = new TextBlock
        {
            Text = method.Description,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            MaxWidth = 400
        };
        // Screen readers get the level line and the description, which the visual layout spreads
        // over a glyph tooltip.
        AutomationProperties.SetHelpText(MethodList, $"{LevelText.Text}. {method.Description}");
    }
}
