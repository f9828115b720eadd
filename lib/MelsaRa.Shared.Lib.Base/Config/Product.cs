using System.Globalization;
using System.Reflection;

namespace MelsaRa.Shared.Lib.Base.Config;

/// <summary>
/// The running product: its version and executable, and the web links it opens. A link is the
/// link server's address with the link's id, the product version and the user's language, e.g.
/// <c>https://go.melsara.example/?id=91571&amp;version=1.2.3&amp;lang=en</c>.
/// </summary>
public static class Product
{
    /// <summary>Address of the link server that forwards an id to its current page.</summary>
    public static string LinkServerURI { get; set; } = "https://go.melsara.example/";

    private static Version Version =>
        (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>Major.Minor.Build, e.g. "1.2.3".</summary>
    public static string VersionString => Version.ToString(3);

    /// <summary>Major.Minor.Build.Revision, e.g. "1.2.3.4".</summary>
    public static string VersionStringComplete => Version.ToString(4);

    public static string VersionWithoutRevision => VersionString;

    public static string MajorString => Version.Major.ToString(CultureInfo.InvariantCulture);

    /// <summary>Full path of the running program, or null when it is not known.</summary>
    public static string? ExecutablePath => Environment.ProcessPath;

    /// <summary>The link for <paramref name="id"/> (a <see cref="LinkID"/> or another link id) with the product version.</summary>
    public static string GetURI(int id) => GetURIWithoutVersion(id) + "&version=" + Uri.EscapeDataString(VersionString);

    /// <summary>The link for <paramref name="id"/>, without the product version.</summary>
    public static string GetURIWithoutVersion(int id) =>
        LinkServerURI + "?id=" + id.ToString(CultureInfo.InvariantCulture)
        + "&lang=" + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
}
