/*
 * Dialog that lists five risk tips, each pairing a cached shared icon with its localized text, and
 * opens the disk recovery page from a link.
 */
using System.Windows;
using System.Windows.Media;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Tools
{
    /// <summary>
    /// Shows the risk tips, each with its icon, and a link to the disk recovery page.
    /// </summary>
    public partial class RiskInfoDialog : Window
    {
        public RiskInfoDialog()
        {
            InitializeComponent();
            CloseButton.Content = Strings.Tools_Close;
            // Icons come from UiIcons.Get, so overlaid tiles such as the files and total-erase
            // images arrive as composited, cached drawings.
            Items.ItemsSource = new[]
            {
                new Tip(UiIcons.Get(UiIcons.ToolSecurityCheck), Strings.RiskInfo_Tip1),
                new Tip(UiIcons.Get(UiIcons.TileFilesFolders), Strings.RiskInfo_Tip2),
                new Tip(UiIcons.Get(UiIcons.TileBrowserData), Strings.RiskInfo_Tip3),
                new Tip(UiIcons.Get(UiIcons.TileFreeSpace), Strings.RiskInfo_Tip4),
                new Tip(UiIcons.Get(UiIcons.TileTotalErase), Strings.RiskInfo_Tip5)
            };
        }

        private void RecoveryLink_Click(object sender, RoutedEventArgs e) => SharedGlobals.OpenDiskRecoveryPage();

        private sealed record Tip(ImageSource Icon, string Text)
        {
            /// <summary>
            /// Returns only the text, so a tip shown without a template reads as its sentence.
            /// </summary>
            public override string ToString() => Text;
        }
    }
}
