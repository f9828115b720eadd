// Stand-in for CryptoClient of the maker's licence client library (MelsaRa.License.ClientLib),
// which can't be had. It holds the public key licences are checked with; the stand-in checks no
// licence, so the key is only kept. Only the members its callers use.
namespace MelsaRa.License.ClientLib.Crypto;

/// <summary>
/// Key settings for licence checks.
/// </summary>
public static class CryptoClient
{
    /// <summary>
    /// The product's public key (RSA, .NET XML key format).
    /// </summary>
    public static string PK { get; set; } = string.Empty;
}
