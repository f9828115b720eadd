using System.Collections.ObjectModel;
using System.Globalization;
using MelsaRa.SafeErase.Function.Agent.Executors;
using MelsaRa.SafeErase.Function.Browser;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Browser.Cookies;
using MelsaRa.SafeErase.Function.Browser.Services;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Registry;
using Microsoft.Data.Sqlite;

namespace MelsaRa.SafeErase.Function.Tests;

/// <summary>
/// The browser traces: the supported-programs catalog, a Chromium profile in a temp folder, and its
/// erase through the controller with a cookie on the keep list.
/// </summary>
[Collection("Erase run")]
public sealed class PrivacyTracesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("privacy").FullName;

    public PrivacyTracesTests()
    {
        // The catalog's names are read in the UI language; the catalog holds en, de, fr and ja.
        CultureInfo.CurrentUICulture = new CultureInfo("en");
        ServiceInterface.Initialize(new LocalOperationExecutor());
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static XmlProgram Chrome => TaskConversionService.LoadCatalog().Programs.Single(p => p.Key == "Chrome");

    /// <summary>Runs the tasks through the engine and waits for its end.</summary>
    private static void RunToEnd(Collection<BaseTask> tasks)
    {
        using var done = new ManualResetEventSlim();
        EngineFinished handler = (_, _) => done.Set();
        Controller.EngineFinished += handler;
        try
        {
            Controller.Start(tasks, EraseMethod.Zeros, false, false, null!, false);
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
        }
        finally
        {
            Controller.EngineFinished -= handler;
        }
    }

    private static void Sql(string path, string script)
    {
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = new SqliteCommand(script, connection);
        command.ExecuteNonQuery();
    }

    private static long Count(string path, string query)
    {
        using var connection = new SqliteConnection($"Data Source={path};Mode=ReadOnly;Pooling=False");
        connection.Open();
        using var command = new SqliteCommand(query, connection);
        return (long)command.ExecuteScalar()!;
    }

    [Fact]
    public void Catalog_loads_and_an_installed_browser_converts_to_its_tasks()
    {
        XmlPrograms catalog = TaskConversionService.LoadCatalog();
        Assert.Equal(["Chrome", "Edge", "Firefox"], catalog.Programs.Select(p => p.Key).Order());

        // No uninstall entries here; Chrome's executable is found in its install folder, the other
        // browsers are not installed and are shown only when they are.
        var probe = new ProgramFileProbe(path => path.EndsWith("chrome.exe"), _ => new Version(120, 0, 6099, 71),
            folder => folder.Replace("%ProgramFiles%", _root));
        var service = new TaskConversionService(() => new UninstallRegistry(_ => []), probe);
        List<BaseTask> tasks = service.ConvertProgramsToTasks(catalog);

        Assert.Equal(6, tasks.Count);
        Assert.All(tasks, task =>
        {
            Assert.Equal("Chrome", task.ProgramKey);
            Assert.Equal("Google Chrome 120.0.6099.71", task.ProgramName);
            Assert.True(task.Enabled);
            Assert.Same(task, BaseTask.AllTasks[task.Id]);
        });
        Assert.Equal([XmlPrivacyCategory.History, XmlPrivacyCategory.DownloadHistory, XmlPrivacyCategory.Cookies, XmlPrivacyCategory.Cache,
            XmlPrivacyCategory.Passwords, XmlPrivacyCategory.Bookmarks], tasks.Select(t => t.PrivacyCategory));
        Assert.Equal("History", tasks[0].Name);
    }

    [Fact]
    public void Chromium_profile_is_found_and_erasing_it_removes_cache_and_history_but_keeps_a_kept_cookie()
    {
        string profile = Path.Combine(_root, "Google", "Chrome", "User Data", "Default");
        Directory.CreateDirectory(Path.Combine(profile, "Network"));
        Directory.CreateDirectory(Path.Combine(profile, "Cache", "Cache_Data"));
        string[] cacheFiles = [Path.Combine(profile, "Cache", "Cache_Data", "data_0"), Path.Combine(profile, "Cache", "index")];
        foreach (var file in cacheFiles) File.WriteAllBytes(file, new byte[5000]);
        string history = Path.Combine(profile, "History");
        Sql(history, "CREATE TABLE urls(id INTEGER PRIMARY KEY, url TEXT); CREATE TABLE visits(id INTEGER PRIMARY KEY, url INTEGER);" +
                     "CREATE TABLE keyword_search_terms(term TEXT); INSERT INTO urls(url) VALUES ('https://a.example/'), ('https://b.example/');" +
                     "INSERT INTO visits(url) VALUES (1), (2); INSERT INTO keyword_search_terms VALUES ('secret');");
        string cookies = Path.Combine(profile, "Network", "Cookies");
        Sql(cookies, "CREATE TABLE cookies(host_key TEXT, name TEXT);" +
                     "INSERT INTO cookies VALUES ('.keep.example', 'session'), ('mail.keep.example', 'id'), ('tracker.example', 'uid'), ('.notkeep.example', 'x');");

        // The profile is found through the catalog's placeholders (%GOOGLECHROMEFOLDERS%\User Data\*\…).
        var paths = new PathResolutionService(new Dictionary<string, string> { ["%LOCALAPPDATA%"] = _root });
        XmlProgram chrome = Chrome;
        var tasks = chrome.Tasks.Where(t => t.PrivacyCategory is XmlPrivacyCategory.History or XmlPrivacyCategory.Cookies or XmlPrivacyCategory.Cache)
            .Select(xmlTask =>
            {
                var task = new DeleteInternetFilesTask { Id = new Guid(xmlTask.Id), Name = xmlTask.PrivacyCategory.ToString(), ProgramName = chrome.Name, PrivacyCategory = xmlTask.PrivacyCategory };
                TaskConversionService.ResolveDerivedTargets(task, chrome, xmlTask, paths);
                return task;
            }).ToList();
        Assert.Equal([history], tasks[0].SqLiteModifikationObjects!.Select(o => o.Path));
        Assert.Equal([cookies], tasks[1].SqLiteModifikationObjects!.Select(o => o.Path));
        Assert.Equal([Path.Combine(profile, "Cache")], tasks[2].PredefinedEraseTargets!.Select(t => t.Path));
        Assert.Equal(1, BrowserProfiles.CountProfilesOf("Chrome", paths));

        // The keep-list dialog sees what is stored.
        var scan = CookieHostReader.Read(CookieHostReader.FindSources(tasks));
        Assert.Equal(2, CookieHostSearch.CountKept(scan.Hosts, new CookieKeepEntry("keep.example", true)));

        List<CookieKeepEntry> kept = SharedConfig.UserSettings.CookiesToKeep;
        SharedConfig.UserSettings.CookiesToKeep = [new CookieKeepEntry("keep.example", includeSubdomains: true)];
        try
        {
            RunToEnd([.. tasks]);
        }
        finally
        {
            SharedConfig.UserSettings.CookiesToKeep = kept;
        }

        Assert.All(cacheFiles, file => Assert.False(File.Exists(file)));
        Assert.Equal(0, Count(history, "SELECT COUNT(*) FROM urls") + Count(history, "SELECT COUNT(*) FROM visits") + Count(history, "SELECT COUNT(*) FROM keyword_search_terms"));
        Assert.Equal(2, Count(cookies, "SELECT COUNT(*) FROM cookies WHERE host_key LIKE '%keep.example' AND host_key NOT LIKE '%notkeep%'"));
        Assert.Equal(2, Count(cookies, "SELECT COUNT(*) FROM cookies"));
        Assert.False(File.Exists(history + "_QUALERIO"));
        // The deleted rows are gone from the database's pages too.
        Assert.DoesNotContain("b.example", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(history)));
    }

    [Fact]
    public void A_database_that_fails_does_not_stop_the_next_database_of_the_task()
    {
        string broken = Path.Combine(_root, "Other.sqlite");
        Sql(broken, "CREATE TABLE other(x TEXT);");
        string history = Path.Combine(_root, "History");
        Sql(history, "CREATE TABLE urls(id INTEGER PRIMARY KEY, url TEXT); INSERT INTO urls(url) VALUES ('https://a.example/');");
        var task = new DeleteInternetFilesTask
        {
            Id = Guid.NewGuid(), Name = "History", ProgramName = "Test", PrivacyCategory = XmlPrivacyCategory.History,
            SqLiteModifikationObjects =
            [
                new XmlSqLiteToModifyObject { Path = broken, Script = "DELETE FROM urls;" },
                new XmlSqLiteToModifyObject { Path = history, Script = "DELETE FROM urls;" },
            ],
        };

        RunToEnd([task]);

        Assert.Equal(0, Count(history, "SELECT COUNT(*) FROM urls"));
    }

    [Theory]
    [InlineData("keep.example", false, ".keep.example", true)]
    [InlineData("keep.example", false, "mail.keep.example", false)]
    [InlineData("keep.example", true, "mail.keep.example", true)]
    [InlineData("keep.example", true, "notkeep.example", false)]
    public void Keep_entry_keeps_its_domain_and_its_subdomains_only_when_asked(string domain, bool subdomains, string host, bool keeps)
        => Assert.Equal(keeps, new CookieKeepEntry(domain, subdomains).Keeps(host));

    [Fact]
    public void Typed_domains_are_normalised_and_names_without_a_dot_refused()
    {
        Assert.Equal("xn--bcher-kva.example", CookieDomain.Normalize(" https://Bücher.Example/path?q=1 "));
        Assert.Equal("keep.example", CookieDomain.Normalize(".keep.example:443"));
        Assert.Null(CookieDomain.Normalize("localhost"));
        Assert.Null(CookieDomain.Normalize("bad_name!.example"));
    }

    [Fact]
    public void Wildcards_resolve_to_every_profile_and_a_missing_install_folder_drops_the_path()
    {
        foreach (var p in new[] { "Default", "Profile 1" }) Directory.CreateDirectory(Path.Combine(_root, "Chrome", p, "Cache"));
        var paths = new PathResolutionService(new Dictionary<string, string> { ["%LOCALAPPDATA%"] = _root });
        Assert.Equal(2, paths.ReplaceKnownXMLTags(@"%LOCALAPPDATA%\Chrome\*\Cache", XmlFileSystemObjectType.Folder, null, null, null).Count);
        Assert.Empty(paths.ReplaceKnownXMLTags(@"%PROGRAMINSTALLPATH%\x", XmlFileSystemObjectType.Folder, null, null, null));
    }
}
