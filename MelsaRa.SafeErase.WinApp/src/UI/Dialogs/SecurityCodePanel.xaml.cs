using System;
using System.CodeDom.Compiler;
using System.Text;
using System.Windows;
using System.Windows.Input;

using MelsaRa.SafeErase.Resources.Properties;

using System.Windows.Controls;

namespace MelsaRa.SafeErase.WinApp.UI.Dialogs;

/// <summary>
/// Wiederverwendbare Sicherheitsmaske mit Anzeige, Neuerzeugung und Eingabeprüfung.
/// </summary>
public partial class SecurityCodePanel : UserControl
    {
    private string _code = string.Empty;

    public SecurityCodePanel()
        {
        InitializeComponent();
        // A fresh code is made for each panel, so every dialog shows a different one.
        NewCode();
        }

    /// <summary>
    /// Die Eingabe oder die Anforderung des Löschcodes hat sich geändert.
    /// </summary>
    public event EventHandler? ValidityChanged;

    /// <summary>
    /// Hinweis oder Warnung, die dem eigentlichen Prüfcode übergeordnet ist.
    /// </summary>
    public string Warning
        {
        get => WarningPanel.Text;
        set => WarningPanel.Text = value;
        }

    /// <summary>
    /// Bei schwerwiegenden, nicht bestätigbaren Hinweisen fehlt der Löschcode ganz.
    /// </summary>
    public bool RequireCode
        {
        get => CodeCard.Visibility == Visibility.Visible;
        set
            {
            CodeCard.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            // Turning the code off makes IsCodeValid true at once, so listeners must hear about it
            // even though the input text did not change.
            ValidityChanged?.Invoke(this, EventArgs.Empty);
            }
        }

    /// <summary>
    /// Darf die übergeordnete Aktion freigegeben werden?
    /// </summary>
    public bool IsCodeValid => !RequireCode || IsValid(_code, CodeInput.Text);

    /// <summary>
    /// Erzeugt neuen Prüfcode und leert die Eingabe.
    /// </summary>
    public void NewCode()
        {
        _code = CreateCode();
        CodeText.Text = _code;
        // Clearing the input makes an earlier entry stop counting for the new code.
        CodeInput.Clear();
        }

    /// <summary>
    /// Setzt den Cursor in die Eingabe.
    /// </summary>
    public void FocusInput() => Keyboard.Focus(CodeInput);

    /// <summary>
    /// Empty or null input never matches. Surrounding spaces are trimmed and case is ignored, so "
    /// 1k2p34 " is accepted for "1K2P34".
    /// </summary>
    public static bool IsValid(string code, string? input) =>
        !string.IsNullOrEmpty(input)
        && string.Equals(code, input.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a six-character code: four digits from Random.Next(1000, 9999), so 1000 to 9998, with
    /// a letter A to Z put in at index 1 and then at index 3. For example "1234" becomes "1K234"
    /// and then "1K2P34". Six characters match the input's MaxLength.
    /// </summary>
    public static string CreateCode()
        {
        var random = new Random();
        var builder = new StringBuilder(random.Next(1000, 9999).ToString());
        builder.Insert(1, (char)('A' + random.Next(26)));
        builder.Insert(3, (char)('A' + random.Next(26)));
        return builder.ToString();
        }

    private void CodeInput_TextChanged(object sender, TextChangedEventArgs e) =>
        ValidityChanged?.Invoke(this, EventArgs.Empty);
    }
