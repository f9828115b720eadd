/*
 * Declares the licensing members that LicenseCliService calls, so its command logic can run
 * against a real client or against a test fake implementing these members.
 */
namespace MelsaRa.License.ClientLib.Cli;

/// <summary>
/// Abstraction over LicenseClient operations for testability.
/// </summary>
public interface ILicenseOperations
{
    bool LicenseExists { get; }
    bool IsLicenseValid { get; }
    bool IsTrial { get; }

    void SetLicenseEntered(string serialNumber);
    void SetEmailEntered(string email);
    void CheckLicense();
    void ValidateLicense();
    void RevokeLicense();
    void RegisterLicense();
    string GetSerialNumber();
    string GetSerialNumberWithDashes();
    int GetTrialDaysLeft();
}
