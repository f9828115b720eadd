// Stand-in for ClientLicense of the maker's licence client library (MelsaRa.License.ClientLib).
// Neither that library nor its licence server can be had, so this stand-in always refuses: no
// licence is ever held or valid through it, no serial is activated or registered, and it makes,
// reads and checks no key. Only the members its callers use.
using MelsaRa.License.SharedLib;

namespace MelsaRa.License.ClientLib;

/// <summary>
/// The licence of one product on this machine, as the licence server grants it.
/// </summary>
public class ClientLicense
{
    private const string NoServer = "The licence server cannot be reached: this build holds a stand-in for the licence client, which refuses every licence.";

    public ClientLicense(Guid productID, bool isFortressMode, bool isBlueCon)
    {
    }

    /// <summary>
    /// No licence is ever granted, so none is held.
    /// </summary>
    public bool HasLicense => false;

    /// <summary>
    /// No licence is ever valid.
    /// </summary>
    public bool IsLicenseValid => false;

    /// <summary>
    /// No trial is ever granted.
    /// </summary>
    public bool IsTrial => false;

    /// <summary>
    /// The entered serial is never sent anywhere: there is no server to check it.
    /// </summary>
    public void SetLicenseEntered(string serialNumber)
    {
    }

    /// <summary>
    /// The entered email is never sent anywhere: there is no server to register it with.
    /// </summary>
    public void SetEmailEntered(string email)
    {
    }

    /// <summary>
    /// Checks the entered serial; the server's answer is always a refusal, so the licence stays invalid.
    /// </summary>
    public void CheckLicense()
    {
    }

    /// <summary>
    /// Checks a serial entered in the registration wizard; the server's answer is always a
    /// refusal, so the licence stays invalid.
    /// </summary>
    public OOLicenseResult CheckLicenseEntered(string serialNumber) => new();

    /// <summary>
    /// Registering an entered serial needs the licence server.
    /// </summary>
    public void RegisterLicenseEntered(string serialNumber, string email) => throw new InvalidOperationException(NoServer);

    /// <summary>
    /// Validates the stored licence; none is ever held, so the licence stays invalid.
    /// </summary>
    public void ValidateLicense()
    {
    }

    /// <summary>
    /// Registration needs the licence server.
    /// </summary>
    public void RegisterLicense() => throw new InvalidOperationException(NoServer);

    /// <summary>
    /// Revocation needs the licence server.
    /// </summary>
    public void RevokeLicense() => throw new InvalidOperationException(NoServer);

    public string GetSerialNo() => string.Empty;

    public string GetSerialNoWithDashes() => string.Empty;

    public int GetTrialDaysLeft() => 0;

    public OOLicenseResult.LicenseValidityEnum GetLicenseValidity() => OOLicenseResult.LicenseValidityEnum.NotLicensed;

    public DateTime? GetLicenseEndTimeUtc() => null;

    /// <summary>
    /// Stores the licence the server granted; the stand-in is granted none, so it never saves one.
    /// </summary>
    protected virtual void SaveEncryptedLicense(string license)
    {
    }

    /// <summary>
    /// Loads the stored licence; the stand-in reads none, since it could not check it.
    /// </summary>
    protected virtual string LoadEncryptedLicense() => string.Empty;

    /// <summary>
    /// Language code the licence server answers in.
    /// </summary>
    protected virtual string GetLanguage() => string.Empty;
}
