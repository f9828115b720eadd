using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace MelsaRa.SafeErase.Function.Platform;

/// <summary>
/// The context menu package's identity and package family name. They are derived from the
/// AppxManifest (name and publisher) instead of hardcoded values, so a build with a different
/// publisher stays consistent.
/// </summary>
public static class ContextMenuPackage
{
  public const string FileName = "ContextMenu.msix";
  public const string AllUsersKey = @"SOFTWARE\ALRITRA\ALRITRA SafeErase\{627F6893-0A43-4018-9CD7-B912EEAAF8F0}";
  public const string AllUsersValueName = "ContextMenuAllUsers";
  /// <summary>
  /// 32 symbols, so any 5-bit group indexes it directly; i, l, o and u are absent.
  /// </summary>
  private const string PublisherIdAlphabet = "0123456789abcdefghjkmnpqrstvwxyz";
  private static readonly XNamespace FoundationNamespace = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";

  /// <summary>
  /// Removal matches installed and provisioned packages by this identity name, so it must equal the
  /// manifest's Identity Name.
  /// </summary>
  public const string DefaultName = "SafeErase";

  /// <summary>
  /// The package family name (package name_publisher id). Returns null when the package file can't
  /// be read.
  /// </summary>
  public static string? GetFamilyName(string packagePath)
  {
    var identity = ReadIdentity(packagePath);
    return identity == null ? null : GetFamilyName(identity.Value.Name, identity.Value.Publisher);
  }

  /// <summary>
  /// The package family name for a package name (identity name) and publisher subject.
  /// </summary>
  public static string GetFamilyName(string name, string publisher)
  {
    return $"{name}_{GetPublisherId(publisher)}";
  }

  /// <summary>
  /// The package's name and publisher, read from the AppxManifest in the package file. Returns null
  /// when the package file doesn't exist or holds no manifest.
  /// </summary>
  public static (string Name, string Publisher)? ReadIdentity(string packagePath)
  {
    if (!System.IO.File.Exists(packagePath))
      return null;
    // A file that isn't a zip archive, or a manifest with malformed XML, throws here instead of
    // returning null; callers catch it.
    using var archive = ZipFile.OpenRead(packagePath);
    var entry = archive.GetEntry("AppxManifest.xml");
    if (entry == null)
      return null;
    using var manifest = entry.Open();
    return ReadIdentity(manifest);
  }

  /// <summary>
  /// The package's name and publisher, read from the AppxManifest's Identity element.
  /// </summary>
  public static (string Name, string Publisher)? ReadIdentity(Stream manifest)
  {
    // An Identity element outside the windows10 foundation namespace isn't found, and the result
    // is null.
    var identity = XDocument.Load(manifest).Root?.Element(FoundationNamespace + "Identity");
    var name = identity?.Attribute("Name")?.Value;
    var publisher = identity?.Attribute("Publisher")?.Value;
    return string.IsNullOrEmpty(name) || string.IsNullOrEmpty(publisher) ? null : (name, publisher);
  }

  /// <summary>
  /// The 13 character publisher ID of a publisher subject name. It takes the first 8 bytes of the
  /// name's SHA256 hash, read MSB first, and encodes them in Crockford base32 without padding.
  /// </summary>
  public static string GetPublisherId(string publisher)
  {
    // The hash covers the UTF-16LE bytes of the subject, so the string must match the manifest's
    // Publisher exactly.
    var hash = SHA256.HashData(Encoding.Unicode.GetBytes(publisher));
    // The first hash byte ends up most significant, e.g. bytes 01 02 03 … give 0x010203….
    var value = hash.Take(8).Aggregate(0UL, (value, b) => (value << 8) | b);
    var id = new StringBuilder(13);
    for (var i = 0; i < 13; i++)
    {
      // 13 characters × 5 bits = 65 bits, from a 64-bit value. For i = 0 the shift is 59 (bits
      // 63–59); for i = 11 it is 4 (bits 8–4).
      var shift = 64 - ((i + 1) * 5);
      // For i = 12 the shift is -1: the low 4 bits move up one place and a zero fills the fifth
      // bit.
      var index = shift >= 0 ? (int)((value >> shift) & 31) : (int)((value << 1) & 31);
      id.Append(PublisherIdAlphabet[index]);
    }
    return id.ToString();
  }
}
