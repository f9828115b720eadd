using System.Globalization;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Browser.Cookies;

/// <summary>
/// A domain whose cookies survive the erasing of browser cookies, with or without its subdomains.
/// The domain is kept in its normalised (punycode, lower-case) form.
/// </summary>
public sealed class CookieKeepEntry : IEquatable<CookieKeepEntry>
{
    [JsonConstructor]
    public CookieKeepEntry(string domain, bool includeSubdomains)
    {
        Domain = domain;
        IncludeSubdomains = includeSubdomains;
    }

    /// <summary>For the settings file (the user settings are an XML file).</summary>
    public CookieKeepEntry() : this(string.Empty, false)
    {
    }

    public string Domain { get; set; }
    public bool IncludeSubdomains { get; set; }

    public CookieKeepEntry Clone() => new(Domain, IncludeSubdomains);

    /// <summary>
    /// True when a cookie of <paramref name="host"/> (as the browser stores it, a leading dot
    /// meaning the domain and its subdomains) is kept by this entry.
    /// </summary>
    public bool Keeps(string? host)
    {
        var name = CookieDomain.Normalize(host);
        if (name is null)
            return false;
        return name == Domain || (IncludeSubdomains && name.EndsWith("." + Domain, StringComparison.Ordinal));
    }

    public bool Equals(CookieKeepEntry? other)
        => other is not null && string.Equals(Domain, other.Domain, StringComparison.OrdinalIgnoreCase) && IncludeSubdomains == other.IncludeSubdomains;

    public override bool Equals(object? obj) => Equals(obj as CookieKeepEntry);

    public override int GetHashCode() => HashCode.Combine(Domain.ToLowerInvariant(), IncludeSubdomains);
}

/// <summary>
/// Domain names as the keep list holds them.
/// </summary>
public static class CookieDomain
{
    private static readonly IdnMapping Idn = new() { UseStd3AsciiRules = true };

    /// <summary>
    /// The domain in lower-case punycode form, without a leading dot, a scheme, a path or a port
    /// ("https://Bücher.example/x" gives "xn--bcher-kva.example"); null when the text is no domain
    /// name with at least two labels.
    /// </summary>
    public static string? Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var name = text.Trim();
        var scheme = name.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
            name = name[(scheme + 3)..];
        var end = name.IndexOfAny(['/', '?', '#', ':']);
        if (end >= 0)
            name = name[..end];
        name = name.TrimStart('.').TrimEnd('.');
        if (!name.Contains('.'))
            return null;
        try
        {
            return Idn.GetAscii(name).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
