using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Support.Icons;

namespace MelsaRa.Shared.Lib.UI.Dialogs;

/// <summary>
/// The About dialog: name and version, how the program runs, its licence and update state, and
/// the actions the caller offers (home page, update check, licence entry or removal, support text,
/// EULA). <see cref="ShowRegWizard"/> tells the caller the user asked to enter a licence.
/// </summary>
public class AboutDialog : Window
{
    public class Parameters
    {
        public enum AppStatusEnum
        {
            Installed,
            Portable,
            FortressMode,
            BlueConItem
        }

        public enum LicenseValidityEnum
        {
            NotLicensed,
            InvalidState,
            Superseded,
            Ok,
            PartOfBlueCon
        }

        public Parameters(string appName, string version)
        {
            AppName = appName;
            Version = version;
        }

        public string AppName { get; }

        public string Version { get; }

        public string? ApplicationIcon { get; set; }

        public string? InstallPath { get; set; }

        public AppStatusEnum AppStatus { get; set; }

        public LicenseValidityEnum LicenseValidity { get; set; }

        public DateTime? LicenseEndTimeLocal { get; set; }

        public string? LicenseSerialNoWithDashes { get; set; }

        public bool AppUpdateAvailable { get; set; }

        public string? NewVersionAvailable { get; set; }

        /// <summary>Replaces the copyright line.</summary>
        public string? CopyrightText { get; set; }

        public bool ShowEULALink { get; set; }

        public Action? OpenHomePageCallback { get; set; }

        /// <summary>The update check (the argument: forced); no button while null.</summary>
        public Action<bool>? DoUpdateCheckCallback { get; set; }

        /// <summary>Removes the licence; no button while null.</summary>
        public Action? RevokeLicenseCallback { get; set; }

        /// <summary>Builds the text "copy support information" puts on the clipboard.</summary>
        public Func<Parameters, string>? GetSupportTextCallback { get; set; }

        public string AppStatusText => AppStatus switch
        {
            AppStatusEnum.Portable => UIRes.About_Status_Portable,
            AppStatusEnum.FortressMode => UIRes.About_Status_FortressMode,
            AppStatusEnum.BlueConItem => UIRes.About_Status_BlueConItem,
            _ => UIRes.About_Status_Installed,
        } + (string.IsNullOrEmpty(InstallPath) ? string.Empty : " (" + InstallPath + ")");

        public string AppUpdateText => AppUpdateAvailable ? string.Format(UIRes.About_UpdateAvailable, NewVersionAvailable) : string.Empty;

        public string AppLicenseText
        {
            get
            {
                string text = LicenseValidity switch
                {
                    LicenseValidityEnum.Ok => UIRes.About_License_Ok,
                    LicenseValidityEnum.InvalidState => UIRes.About_License_InvalidState,
                    LicenseValidityEnum.Superseded => UIRes.About_License_Superseded,
                    LicenseValidityEnum.PartOfBlueCon => UIRes.About_License_PartOfBlueCon,
                    _ => UIRes.About_License_NotLicensed,
                };
                if (!string.IsNullOrEmpty(LicenseSerialNoWithDashes))
                    text += Environment.NewLine + string.Format(UIRes.About_SerialNo, LicenseSerialNoWithDashes);
                if (LicenseEndTimeLocal is { } end)
                    text += Environment.NewLine + string.Format(UIRes.About_LicenseEnd, end.ToShortDateString());
                return text;
            }
        }
    }

    private readonly Parameters _parameters;

    public AboutDialog(Parameters parameters)
    {
        _parameters = parameters;
        Title = string.Format(UIRes.About_Title, parameters.AppName);
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Owner = Application.Current?.MainWindow is { IsVisible: true } main ? main : null;
        WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        if (parameters.ApplicationIcon != null)
            Icon = ImageConvert.PathToBitmapFrame(parameters.ApplicationIcon);
        SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(Text(parameters.AppName, 20, FontWeights.SemiBold));
        panel.Children.Add(Text(string.Format(UIRes.About_Version, parameters.Version)));
        panel.Children.Add(Text(parameters.AppStatusText));
        panel.Children.Add(Text(UIRes.About_License, 14, FontWeights.SemiBold, top: 16));
        panel.Children.Add(Text(parameters.AppLicenseText));
        if (parameters.AppUpdateAvailable)
            panel.Children.Add(Text(parameters.AppUpdateText, top: 8));
        panel.Children.Add(Text(parameters.CopyrightText ?? UIRes.About_Copyright_Proprietary, 12, top: 16));

        var links = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        if (parameters.OpenHomePageCallback != null)
            links.Children.Add(Link(UIRes.About_HomePage, parameters.OpenHomePageCallback));
        if (parameters.ShowEULALink)
            links.Children.Add(Link(UIRes.About_ShowEULA, ShowEula));
        if (parameters.GetSupportTextCallback != null)
            links.Children.Add(Link(UIRes.About_CopySupportText, () => Clipboard.SetText(parameters.GetSupportTextCallback(parameters))));
        panel.Children.Add(links);

        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        if (parameters.DoUpdateCheckCallback != null)
            buttons.Children.Add(Button(UIRes.About_CheckUpdate, () => parameters.DoUpdateCheckCallback(true)));
        if (parameters.LicenseValidity != Parameters.LicenseValidityEnum.PartOfBlueCon)
            buttons.Children.Add(Button(UIRes.About_EnterLicense, () =>
            {
                ShowRegWizard = true;
                Close();
            }));
        if (parameters.RevokeLicenseCallback != null && parameters.LicenseValidity == Parameters.LicenseValidityEnum.Ok)
            buttons.Children.Add(Button(UIRes.About_RevokeLicense, () =>
            {
                if (MessageBoxEx.Show(UIRes.About_RevokeLicense_Confirm, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    parameters.RevokeLicenseCallback();
                    Close();
                }
            }));
        var close = Button(UIRes.Button_Close, Close);
        close.IsCancel = close.IsDefault = true;
        buttons.Children.Add(close);
        panel.Children.Add(buttons);
        Content = panel;
    }

    /// <summary>True when the dialog was closed to enter a licence.</summary>
    public bool ShowRegWizard { get; private set; }

    private void ShowEula() =>
        new EULADialog(new EULADialog.EULAOptions { AppName = _parameters.AppName, CallingAssembly = Assembly.GetEntryAssembly(), ShowEULAOnly = true }) { Owner = this }.ShowDialog();

    private static TextBlock Text(string text, double size = 13, FontWeight? weight = null, double top = 2)
    {
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0) };
        block.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        return block;
    }

    private static TextBlock Link(string text, Action action)
    {
        var link = new Hyperlink(new Run(text));
        link.Click += (_, _) => action();
        return new TextBlock(link) { Margin = new Thickness(0, 0, 16, 0) };
    }

    private static Button Button(string text, Action action)
    {
        var button = new Button { Content = text, MinWidth = 88, Margin = new Thickness(8, 0, 0, 0) };
        button.SetResourceReference(StyleProperty, "AppSecondaryButtonStyle");
        button.Click += (_, _) => action();
        return button;
    }
}
