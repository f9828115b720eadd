/*
 * Header bar showing a title and an optional explanation, plus settings, about and back buttons.
 * Settings and about clicks run callbacks the host assigns, and back clicks go to the main
 * window's handler. ShowTools and SetBackButton switch button visibility.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.SafeErase.WinApp.UI.Controls.Main
{
    /// <summary>
    ///     Interaction logic for ToolbarControl.xaml
    /// </summary>
    public partial class ToolbarControl : UserControl
    {
        public bool ShowTools
        {
            get => _ShowTools;

            set
            {
                _ShowTools = value;

                SettingsButton.Visibility = _ShowTools ? Visibility.Visible : Visibility.Collapsed;
                // When tools are off, About is Hidden and keeps its layout space, while Settings
                // is Collapsed and gives its space up.
                AboutButton.Visibility = _ShowTools ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public string Title
        {
            get => TitleText.Text;

            set => TitleText.Text = value;
        }

        public string Explanation
        {
            get => ExplanationText.Text;

            set
            {
                // Null becomes empty before formatting, and the check below uses the raw value, so
                // both null and "" collapse the text.
                ExplanationText.SetFormattedText(value ?? string.Empty);

                ExplanationText.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// With no callback set, ?.Invoke makes the click do nothing.
        /// </summary>
        public Action OpenAboutDialogCallback { get; set; } = null;

        public Action OpenSettingsDialogCallback { get; set; } = null;

        /// <summary>
        /// Visibility changes only when ShowTools is set, so until then the buttons show as the
        /// XAML declares them.
        /// </summary>
        private bool _ShowTools = false;

        public ToolbarControl() => InitializeComponent();

        private void AboutButton_Click(object sender, RoutedEventArgs e) => OpenAboutDialogCallback?.Invoke();

        private void SettingsButton_Click(object sender, RoutedEventArgs e) => OpenSettingsDialogCallback?.Invoke();

        private void BackButton_Click(object sender, RoutedEventArgs e) => MainWindow.Instance?.BackButton_Click(sender, e);

        public void SetBackButton(bool visibile) => BackButton.Visibility = visibile ? Visibility.Visible : Visibility.Collapsed;
    }
}
