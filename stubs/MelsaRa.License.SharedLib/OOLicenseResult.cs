// Stand-in for OOLicenseResult of the maker's licence shared library (MelsaRa.License.SharedLib),
// which can't be had, nor the licence server whose answers it carries. Only what callers use.
namespace MelsaRa.License.SharedLib;

/// <summary>
/// Result of a licence check.
/// </summary>
public class OOLicenseResult
{
    /// <summary>
    /// How valid the stored licence is.
    /// </summary>
    public enum LicenseValidityEnum
    {
        NotLicensed,
        InvalidState,
        Superseded,
        Ok
    }
}
