namespace MelsaRa.License.ClientLib.Cli;

/// <summary>
/// <see cref="ILicenseOperations"/> over the licence client's <see cref="ClientLicense"/>.
/// </summary>
public class ClientLicenseOperations : ILicenseOperations
{
    private readonly ClientLicense _license;

    public ClientLicenseOperations(ClientLicense license)
    {
        _license = license;
    }

    public bool LicenseExists => _license.HasLicense;
    public bool IsLicenseValid => _license.IsLicenseValid;
    public bool IsTrial => _license.IsTrial;

    public void SetLicenseEntered(string serialNumber) => _license.SetLicenseEntered(serialNumber);
    public void SetEmailEntered(string email) => _license.SetEmailEntered(email);
    public void CheckLicense() => _license.CheckLicense();
    public void ValidateLicense() => _license.ValidateLicense();
    public void RevokeLicense() => _license.RevokeLicense();
    public void RegisterLicense() => _license.RegisterLicense();
    public string GetSerialNumber() => _license.GetSerialNo();
    public string GetSerialNumberWithDashes() => _license.GetSerialNoWithDashes();
    public int GetTrialDaysLeft() => _license.GetTrialDaysLeft();
}
