/*
 * Status bar that, once built, points its hyperlink at the configured home page and applies the
 * logo template from resources.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using MelsaRa.SafeErase.Function.Configuration;

namespace MelsaRa.SafeErase.WinApp.UI.Controls.Support
{
    /// <summary>
    ///     Interaction logic for StatusBarControl.xaml
    /// </summary>
    public partial class StatusBarControl : UserControl
    {
        public StatusBarControl()
        {
            InitializeComponent();

            HomeURIHyperlink.NavigateUri = new Uri(SharedGlobals.HomePageURI);

            // FindResource throws when the key is missing, so the null check below only skips a
            // resource stored as null.
            DataTemplate LogoTemplate = (DataTemplate)FindResource("MelsaRaLogoPath");

            if (LogoTemplate != null) CompanyLogo.ContentTemplate = LogoTemplate;
        }

        private void Hyperlink_RequestNavigate_Homepage(object sender, RequestNavigateEventArgs e)
        {
            SharedGlobals.OpenHomePage();

            // Marking the request handled stops it routing further after OpenHomePage has run.
            e.Handled = true;
        }
    }
}
