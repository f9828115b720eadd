/*
 * A modal confirmation window that wraps a SecurityCodePanel. The panel's ValidityChanged keeps
 * the confirm button enabled only while IsCodeValid is true, and the click handler checks validity
 * again before setting DialogResult. Focus goes to the code input when a code is required,
 * otherwise to Cancel.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Input;

using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Dialogs;

/// <summary>
/// Modales Fenster mit der zufälligen Löschcode-Kontrolle als Freigabebarriere.
/// </summary>
public partial class SecurityCodeDialog : Window
    {
    public SecurityCodeDialog(string title, string warning, string confirmText, bool requireCode = true)
        {
        InitializeComponent();
        Title = title;
        CodePanel.Warning = warning;
        // The RequireCode setter raises ValidityChanged on the panel.
        CodePanel.RequireCode = requireCode;
        CancelButton.Content = Strings.Status_Action_Cancel;
        ConfirmButton.Content = confirmText;
        // The warning is set as help text on both buttons, so it is announced on whichever button
        // receives focus.
        System.Windows.Automation.AutomationProperties.SetHelpText(CancelButton, warning);
        System.Windows.Automation.AutomationProperties.SetHelpText(ConfirmButton, warning);
        // Keyboard focus is set only after Loaded, once the window's elements exist in the visual
        // tree.
        Loaded += (_, _) =>
            {
            if (requireCode)
                {
                CodePanel.FocusInput();
                }
            else
                {
                Keyboard.Focus(CancelButton);
                }
            };
        }

    /// <summary>
    /// Zeigt unter dem Warnhinweis und der Löschcode-Kontrolle weiteren Inhalt an und
    /// verbreitert das Fenster dafür auf mindestens 680 Einheiten.
    /// </summary>
    public void ShowDetails(FrameworkElement details)
        {
        DetailsHost.Content = details;
        DetailsHost.Visibility = Visibility.Visible;
        // For example, a width of 520 becomes 680, and a width of 800 stays at 800.
        Width = Math.Max(Width, 680);
        }

    private void CodePanel_ValidityChanged(object? sender, EventArgs e) =>
        ConfirmButton.IsEnabled = CodePanel.IsCodeValid;

    private void ConfirmButton_Click(object? sender, RoutedEventArgs e)
        {
        // An invalid code leaves the window open, and setting DialogResult closes the modal dialog
        // with true.
        if (CodePanel.IsCodeValid)
            {
            DialogResult = true;
            }
        }
    }
