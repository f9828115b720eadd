// Stand-in for RegWizardInfo of the maker's registration wizard library (MelsaRa.License.RegWizardLib),
// which can't be had, nor the licence server behind it. It carries what the wizard shows and the
// callbacks it may call; the stand-in wizard never checks or registers a serial. Only the members
// its callers set.
using System.Windows.Media;
using MelsaRa.License.ClientLib;
using MelsaRa.License.SharedLib;

namespace MelsaRa.License.RegWizardLib.Logic;

/// <summary>
/// What the registration wizard shows and works with.
/// </summary>
public class RegWizardInfo
{
    public RegWizardInfo()
    {
    }

    /// <param name="license">The licence the wizard registers.</param>
    public RegWizardInfo(ClientLicense license)
    {
        License = license;
    }

    /// <summary>
    /// The licence the wizard registers.
    /// </summary>
    public ClientLicense? License { get; }

    public Func<ClientLicense>? GetLicenseCallback { get; set; }

    public Func<string, OOLicenseResult?>? CheckLicenseCallback { get; set; }

    public Action<string, string>? RegisterLicenseCallback { get; set; }

    public Action? BuyNowCallback { get; set; }

    public Action? OpenHomePageCallback { get; set; }

    /// <summary>
    /// Pack URI of the product icon.
    /// </summary>
    public string? ProductIcon { get; set; }

    public ImageSource? ProductImage { get; set; }

    public string? ProductName { get; set; }

    public string? ProductVersion { get; set; }
}
