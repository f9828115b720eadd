using MelsaRa.SafeErase.Function.Configuration;
using Microsoft.Data.Sqlite;

namespace MelsaRa.SafeErase.Function.Browser.Cookies;

/// <summary>
/// The user's cookies to keep (SharedConfig.UserSettings.CookiesToKeep) as the catalog's cookie
/// scripts see them: the SQL function keep_cookie(host), true for a host on the list, so a script
/// "DELETE FROM cookies WHERE NOT keep_cookie(host_key)" spares those cookies.
/// </summary>
public static class CookieKeepList
{
    public const string KeepFunctionName = "keep_cookie";

    /// <summary>
    /// True when one of the entries keeps cookies of <paramref name="host"/>.
    /// </summary>
    public static bool Keeps(IEnumerable<CookieKeepEntry>? entries, string? host)
        => entries?.Any(entry => entry.Keeps(host)) ?? false;

    /// <summary>
    /// Makes keep_cookie(host) known to the connection, answering from the user's list as it stands
    /// when the script runs.
    /// </summary>
    public static void Register(SqliteConnection connection)
        => connection.CreateFunction<string?, bool>(KeepFunctionName, host => Keeps(SharedConfig.UserSettings.CookiesToKeep, host), isDeterministic: true);
}
