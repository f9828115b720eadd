using System.Globalization;
using System.Text.RegularExpressions;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Tasks;
using Microsoft.Data.Sqlite;

namespace MelsaRa.SafeErase.Function.Browser.Cookies;

/// <summary>A cookie host found in the browsers' cookie stores: how many cookies and which browsers hold it.</summary>
public sealed record CookieHostInfo(string Host, int CookieCount, IReadOnlyList<string> Browsers);

/// <summary>The hosts found, and the browsers whose cookie store could not be read (e.g. locked while open).</summary>
public sealed record CookieHostScan(IReadOnlyList<CookieHostInfo> Hosts, IReadOnlyList<string> UnreadableBrowsers);

/// <summary>One cookie store: the browser, the database file, and the table and host column its erase script names.</summary>
public sealed record CookieSource(string Browser, string Path, string Table, string HostColumn);

/// <summary>
/// Reads the cookie hosts from the cookie databases the browser cookie tasks erase, so the keep
/// list can be chosen from what is stored.
/// </summary>
public static class CookieHostReader
{
    // The catalog's cookie scripts: DELETE FROM <table> WHERE NOT keep_cookie(<host column>).
    private static readonly Regex KeepScript = new(@"DELETE\s+FROM\s+(\w+)\s+WHERE\s+NOT\s+" + CookieKeepList.KeepFunctionName + @"\((\w+)\)", RegexOptions.IgnoreCase);

    /// <summary>The existing cookie databases of the given (browser) tasks' cookie category.</summary>
    public static IReadOnlyList<CookieSource> FindSources(IEnumerable<BaseTask>? tasks)
    {
        var sources = new List<CookieSource>();
        foreach (var task in tasks ?? [])
        {
            if (task.PrivacyCategory != XmlPrivacyCategory.Cookies || task.SqLiteModifikationObjects == null)
                continue;
            foreach (var sqLite in task.SqLiteModifikationObjects)
            {
                var match = KeepScript.Match(sqLite.Script ?? string.Empty);
                if (match.Success && File.Exists(sqLite.Path))
                    sources.Add(new CookieSource(task.ProgramName ?? task.ProgramKey ?? string.Empty, sqLite.Path, match.Groups[1].Value, match.Groups[2].Value));
            }
        }
        return sources;
    }

    /// <summary>Counts the cookies per host (without its leading dot) over all sources.</summary>
    public static CookieHostScan Read(IEnumerable<CookieSource> sources)
    {
        var counts = new Dictionary<string, (int Count, SortedSet<string> Browsers)>(StringComparer.OrdinalIgnoreCase);
        var unreadable = new SortedSet<string>();
        foreach (var source in sources)
        {
            try
            {
                using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = source.Path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
                connection.Open();
                using var command = connection.CreateCommand();
                // Table and column come from the catalog's own script (word characters only).
                command.CommandText = $"SELECT {source.HostColumn}, COUNT(*) FROM {source.Table} GROUP BY {source.HostColumn}";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var host = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).TrimStart('.');
                    if (host.Length == 0)
                        continue;
                    var entry = counts.TryGetValue(host, out var found) ? found : (Count: 0, Browsers: new SortedSet<string>());
                    entry.Browsers.Add(source.Browser);
                    counts[host] = (entry.Count + reader.GetInt32(1), entry.Browsers);
                }
            }
            catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
            {
                unreadable.Add(source.Browser);
            }
        }
        var hosts = counts.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new CookieHostInfo(pair.Key, pair.Value.Count, pair.Value.Browsers.ToList()))
            .ToList();
        return new CookieHostScan(hosts, unreadable.ToList());
    }
}

/// <summary>Searching the scanned hosts as the keep-list dialog does.</summary>
public static class CookieHostSearch
{
    private static readonly IdnMapping Idn = new();

    /// <summary>The host as a person reads it (punycode labels decoded); the host itself if it can't be decoded.</summary>
    public static string ToUnicode(string host)
    {
        try
        {
            return Idn.GetUnicode(host);
        }
        catch (ArgumentException)
        {
            return host;
        }
    }

    /// <summary>The hosts whose name (either form) contains the text, ignoring case; all for an empty text.</summary>
    public static List<CookieHostInfo> Filter(IEnumerable<CookieHostInfo> hosts, string? text)
    {
        var search = text?.Trim() ?? string.Empty;
        return hosts.Where(host => search.Length == 0
                                   || host.Host.Contains(search, StringComparison.OrdinalIgnoreCase)
                                   || ToUnicode(host.Host).Contains(search, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>How many of the stored cookies the entry would keep.</summary>
    public static int CountKept(IEnumerable<CookieHostInfo> hosts, CookieKeepEntry entry)
        => hosts.Where(host => entry.Keeps(host.Host)).Sum(host => host.CookieCount);
}
