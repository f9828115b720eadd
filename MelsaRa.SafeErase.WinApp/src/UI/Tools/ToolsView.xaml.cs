/*
 * Navigation page for tools that currently presents none: the analysis section is hidden at
 * construction and HasTools reports false.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.SafeErase.WinApp.UI.Tools
{
    public partial class ToolsView : UserControl, INavigationPage
    {
        public ToolsView()
        {
            InitializeComponent();
            AnalysisSection.Visibility = Visibility.Collapsed;
        }

        /// <summary>Whether the Tools page offers any tools; false in this build.</summary>
        public static bool HasTools => false;

        public int HelpTopicId => 210;

        /// <summary>
        /// Takes no parameter and never blocks leaving the page.
        /// </summary>
        public void OnNavigatedTo(object? parameter) {}
        public bool CanNavigateAway() => true;

        /// <summary>
        /// Builds one action card whose command runs the given action; the icon path goes through
        /// UiIcons.Get and is cached there.
        /// </summary>
        private static ActionCardViewModel Tile(string icon, string title, string description, Action action)
            => new()
            {
                Icon = UiIcons.Get(icon),
                Title = title,
                Description = description,
                Command = new RelayCommand(action)
            };

    }
}
