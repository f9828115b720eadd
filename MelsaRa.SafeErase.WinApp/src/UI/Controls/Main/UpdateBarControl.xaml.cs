/*
 * Shows an update notice bar driven by the shared update-check settings. The constructor only
 * builds the XAML, so Init must run before the bar shows the right visibility and text. Clicking
 * the bar opens the update page, and the close button hides it and flags the update as ignored.
 */
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.Web;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Resources.Config;
using MelsaRa.SafeErase.Resources.Properties;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.SafeErase.WinApp.UI.Controls.Main
{
    /// <summary>
    /// Interaction logic for UpdateBarControl.xaml
    /// </summary>
    public partial class UpdateBarControl : UserControl
    {
        private void UpdateBarControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Browser.OpenBrowser(ProductURI.UpdateURI);
            // Marking the event handled keeps the click from bubbling to parent elements.
            e.Handled = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Visibility = Visibility.Collapsed;
            // The ignore flag is set on the shared global settings object, so other code reading
            // UpdateCheck sees it.
            SharedConfig.GlobalSettings.UpdateCheck.IgnoreThisUpdate = true;
            e.Handled = true;
        }

        public UpdateBarControl()
        {
            InitializeComponent();
        }

        public void Init()
        {
            if(SharedConfig.GlobalSettings.UpdateCheck.ShowUpdateToUser)
            {
                Visibility = Visibility.Visible;
                // When no version is known, the general message is used instead of the formatted
                // one.
                if(SharedConfig.GlobalSettings.UpdateCheck.NewVersionAvailable != null)
                    UpdateText.Text = string.Format(Strings.UpdateBarControl_NewVersionAvailable_Version, SharedConfig.GlobalSettings.UpdateCheck.NewVersionAvailable.ToString());
                else
                    UpdateText.Text = Strings.UpdateBarControl_NewVersionAvailable_General;
            }
            else
                Visibility = Visibility.Collapsed;
        }
    }
}
