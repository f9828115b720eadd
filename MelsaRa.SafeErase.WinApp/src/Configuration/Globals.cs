/*
 * Supplies fixed WPF resources for the app: pack URIs for the splash image and icon, the splash
 * window's layout and text, and default options for the license agreement dialog, which take their
 * application name from the shared function configuration.
 */
using MelsaRa.SafeErase.Function.Configuration;
using System.Windows;
using System.Windows.Media;
using MelsaRa.SafeErase.Resources.Properties;
using static MelsaRa.Shared.Lib.UI.Windows.SplashWindow;
using static MelsaRa.Shared.Lib.UI.Dialogs.EULADialog;

namespace MelsaRa.SafeErase.WinApp.Configuration;

public class Globals
{
    public const string SplashScreenTemplate = "pack://application:,,,/;component/Resources/artwork/splash/splash.png";
    public const string ApplicationIcon = "pack://application:,,,/;component/Resources/appicon.ico";
    public const string CompanyLogoPath = "MelsaRaLogoPath";

    /// <summary>
    /// Builds a new settings object on every read, so a caller's changes never carry over; the
    /// margin puts the text 404 pixels down the 446-pixel-high window.
    /// </summary>
    public static SplashWindowSettings SplashWindowSettings =>
        new SplashWindowSettings
        {
            SplashScreenPath = SplashScreenTemplate,
            Width = 580,
            Height = 446,
            Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
            Text = Strings.SplashScreen_Initializing,
            Margin = new Thickness(128, 404, 0, 0)
        };

    public static void Init()
    {
       
    }

    public static EULAOptions DefaultEULAOptions = new EULAOptions()
        { AppName = SharedGlobals.ApplicationNameFull};
}
