/*
 * Builds the settings dialog and shows it. Every control on its pages reads and writes a single
 * SettingsDraft, or, for record signing, fields of this class, so nothing is stored while the
 * dialog is open. The constructor adds the pages to one SettingsModel in the App, Erase and
 * Analysis order and subscribes to the model's Changed, Committing and Cancelled events. The view
 * mode is the one exception: it is previewed live while the dialog is open and restored on cancel.
 * On confirm, ShowDialog writes the draft back, then sends changed signing values to the service.
 * ShowDialogAsync also reads the Windows integration state before showing and applies it
 * afterwards.
 */
using Microsoft.Win32;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Configuration.Settings;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Settings;
using MelsaRa.SafeErase.WinApp.EldaDor;
using MelsaRa.SafeErase.WinApp.UI.Controls;
using MelsaRa.SafeErase.WinApp.UI.Privacy;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace MelsaRa.SafeErase.WinApp.UI.Settings;

/// <summary>
/// Die Einstellungsseite der Anwendung, gruppiert in die Bereiche App, Löschung und Analyse.
/// </summary>
/// <remarks>
/// Die Übernahme läuft über einen Entwurf: die Schalter ändern nur den Entwurf, nicht den
/// gespeicherten Zustand. Bestätigen übergibt den Entwurf gesammelt. Die Seite
/// implementiert [IGeneralSettings] nicht selbst, sondern hält dafür ein einzelnes
/// [SettingsDraft].
/// </remarks>
public sealed class AppSettingsDialog
{
    /// <summary>Die Einstiegsansichten je Bereich.</summary>
    public const string PageGeneral        = "general";
    /// <summary>
    /// Each key names one page, and the SettingsPage constructors below receive them. The model
    /// compares InitialPageKey against these keys, so a caller can pass one to the constructor to
    /// open the dialog on that page.
    /// </summary>
    public const string PageLiveUpdate     = "liveupdate";
    public const string PageAdvanced       = "advanced";
    public const string PageMethod         = "method";
    public const string PageFilesFolders   = "filesfolders";
    public const string PageFreeSpace      = "freespace";
    public const string PageSsd            = "ssd";
    public const string PageSecurityCheck  = "securitycheck";
    public const string PageRecommendation = "recommendation";
    public const string PageBrowsers       = "browsers";
    public const string PageCookies        = "cookies";
    public const string PageReports        = "reports";
    // Die Glyphen, die sich die Bereiche geben.
    private const string GlyphLiveUpdate="\uE895", GlyphAdvanced="\uE90F", GlyphMethod="\uE74D", GlyphFilesFolders="\uE8B7", GlyphFreeSpace="\uEDA2", GlyphSsd="\uE945", GlyphSecurityCheck="\uE721", GlyphRecommendation="\uE823", GlyphBrowsers="\uE774", GlyphCookies="\uE718", GlyphReports="\uE9F9";

    // Im Blue-Con- und im Fortress-Modus fehlen die Dienste, die einige Bereiche
    // versorgen; diese Bereiche und Bedienelemente blenden sich dann aus.
    private static bool IsOffline => SharedConfig.IsBlueCon || SharedConfig.IsFortressMode;

    /// <summary>
    /// The single model that holds all pages and groups; its events drive preview, commit and
    /// cancel, and its Refresh re-evaluates every Getter, EnabledWhen and Explain delegate.
    /// </summary>
    private readonly SettingsModel _model;
    // Der Entwurf trägt jede Einstellung, die der Dialog mit einem Schalter
    // anfasst, und nimmt den gespeicherten Zustand dafür in sich auf - das Modell spiegelt
    // keinen Wert, der gerade geändert, aber noch nicht bestätigt ist.
    private readonly SettingsDraft _draft = SettingsDraft.FromCurrent();
    /// <summary>
    /// Kept after construction because LanguageChanged and AppViewModeChanged read its flags once
    /// the dialog has closed.
    /// </summary>
    private readonly GeneralSettingsPage _general;
    /// <summary>
    /// Holds the Windows integration check boxes outside the draft; its values are read and written
    /// only by ShowDialogAsync, so a plain ShowDialog call never applies them.
    /// </summary>
    private readonly WindowsIntegrationSettings _integration = new();

    // Der eine Fall, in dem etwas zurückgesetzt statt gemerkt wird: die Vorschau der
    // Anzeigeart überlebt den Dialog nicht, wenn er mit „Abbrechen" geschlossen wird.
    private readonly SettingsBase.AppViewModeEnum _originalViewMode = SharedConfig.UserSettings.AppViewMode;

    /// <summary>
    /// Starts as true, so the confirm button is enabled for the folder already in the draft; only a
    /// folder picked through BrowseReportsFolder is tested and can set it to false.
    /// </summary>
    private bool _reportsFolderWritable = true;
    /// <summary>
    /// Snapshot of the service's signing state, taken once when the reports page is built; it may
    /// be null, and every use below goes through ?. or a null check.
    /// </summary>
    private RecordSigningStatus _signing;
    private string _companyCertificate = string.Empty;
    // Ob ein Zeitstempelserver (RFC 3161) die Signatur mit dem Datum versieht.
    private bool _timestampEnabled;
    /// <summary>
    /// Edited by the timestamp URL text box and stored trimmed; sent to the service together with
    /// _timestampEnabled.
    /// </summary>
    private string _timestampUrl = string.Empty;
    // Die Werte beim Öffnen; die Übernahme schreibt nur, was davon abweicht.
    private string _originalCompanyCertificate = string.Empty;
    /// <summary>
    /// Compared with _timestampEnabled in ApplyRecordSigning; when both the flag and the URL equal
    /// their originals, no service call is made.
    /// </summary>
    private bool _originalTimestampEnabled;
    private string _originalTimestampUrl = string.Empty;

    /// <summary>
    /// With initialPage null the model picks its own start page; otherwise it should be one of the
    /// Page constants.
    /// </summary>
    public AppSettingsDialog(string? initialPage = null)
    {
        // The confirm button is enabled through ConfirmEnabledWhen, which the model evaluates
        // again on each Refresh, for example after BrowseReportsFolder.
        _model = new SettingsModel
        {
            Title = Strings.SettingsDialog_Title,
            HelpID = 207,
            InitialPageKey = initialPage,

            Width = 940,
            Height = 700,

            MinWidth = 820,
            MinHeight = 640,

            // Ohne beschreibbaren Berichtsordner ist keine Übernahme möglich.
            ConfirmEnabledWhen = () => _reportsFolderWritable
        };

        // _general must be assigned here, because LanguageChanged and AppViewModeChanged read it;
        // the following calls append the remaining pages to _model.Pages in navigation order.
        _general = AddGeneralPage();
        AddLiveUpdatePage();
        AddAdvancedPage();

        AddMethodPage();
        AddFilesFoldersPage();
        AddFreeSpacePage();
        AddSsdPage();

        AddRecommendationPage();
        AddBrowsersPage();
        AddCookiesPage();
        AddReportsPage();

        // Changed fires for each edited key, but only "general.viewmode" acts on it, as a live
        // preview.
        _model.Changed += Model_Changed;
        // Committed is set as the model commits; ShowDialog sets it back to false whenever
        // SettingsDialog.Show reports no success.
        _model.Committing += (_, _) => Committed = true;
        // Cancel restores the view mode captured when the dialog was constructed, which undoes any
        // preview made through Model_Changed.
        _model.Cancelled += (_, _) => PreviewViewMode(_originalViewMode);
    }

    /// <summary>
    /// Ob der Dialog mit „Übernehmen" geschlossen wurde.
    /// </summary>
    public bool Committed
    {
        // Set by the Committing handler and reset by ShowDialog, so LanguageChanged,
        // AppViewModeChanged and RestartAsAdminRequested are false after a cancel.
        get;
        private set;
    }

    /// <summary>
    /// Ob bei der Übernahme eine andere Sprache gewählt war - damit die Trägerseite die
    /// Übersetzungen neu lädt, ohne die offene Analyse zu schließen.
    /// </summary>
    public bool LanguageChanged => Committed && _general.LanguageChanged;

    /// <summary>
    /// Ob bei der Übernahme eine andere Anzeigeart gewählt war - damit die Trägerseite die
    /// Hauptansicht neu erzeugt, statt auf der alten weiterzuarbeiten.
    /// </summary>
    public bool AppViewModeChanged => Committed && _general.ViewModeChanged;

    /// <summary>
    /// Ob die Protokollierung bei der Übernahme umgeschaltet wurde.
    /// </summary>
    public bool LogChanged
    {
        // Set only on success in ShowDialog and never reset there, so it keeps its value from an
        // earlier successful show.
        get;
        private set;
    }

    // Ob die Windows-Integration bei der Übernahme einen Neustart als Administrator verlangt.
    public bool RestartAsAdminRequested => Committed && _integration.RestartAsAdminRequested;

    /// <summary>
    /// Zeigt den Dialog asynchron (für den Aufruf aus einem async void-Klick): liest vorher
    /// den Zustand der Windows-Einstiege, schreibt beim Übernehmen zusätzlich die geänderten
    /// Haken.
    /// </summary>
    public async Task<bool> ShowDialogAsync(Window? owner)
    {
        // Read before showing, so the integration toggles start from the current Windows state; in
        // offline mode the group is hidden and nothing is read.
        if (!IsOffline) await _integration.ReadAsync();

        // On cancel the integration changes are dropped, because ApplyAsync is never reached.
        if (!ShowDialog(owner))
            return false;

        // Runs after ShowDialog has already written the draft and the signing values, so a restart
        // request from the integration sees the saved settings.
        if (!IsOffline) await _integration.ApplyAsync();
        return true;
    }

    public bool ShowDialog(Window? owner)
    {
        // Blocks until the dialog closes; true means the user confirmed, which the model allows
        // only while ConfirmEnabledWhen is true.
        bool success = SettingsDialog.Show(_model, owner);
        if (success)
        {
            // Vor dem Übernehmen mit dem gespeicherten Stand vergleichen.
            LogChanged = _draft.LogEnabled != SharedConfig.GlobalSettings.LogEnabled;

            // Writes every draft value to the stored settings in one step; until here, no toggle
            // has changed stored state.
            _draft.ApplyToCurrent();
            // Signing values are not part of the draft; this step sends them to the service after
            // the draft has been saved.
            ApplyRecordSigning();
        }
        else Committed = false;
        return success;
    }

    /// <summary>
    /// The key string must match the key the general page gives its view mode control; any other
    /// key is ignored.
    /// </summary>
    private void Model_Changed(object? sender, SettingsChangedEventArgs e)
    {
        // Die Anzeigeart als Vorschau sofort anwenden - der Anwender soll sie sehen,
        // bevor er den Dialog übernimmt.
        if (e.Key == "general.viewmode")
            PreviewViewMode(_draft.AppViewMode);
    }

    private static void PreviewViewMode(SettingsBase.AppViewModeEnum mode)
    {
        // The early return skips the resource sheet toggle when nothing would change, for example
        // on cancel when the mode was never previewed.
        if (SharedConfig.UserSettings.AppViewMode == mode)
            return;

        // Writes the stored view mode directly, which is why the Cancelled handler has to restore
        // _originalViewMode.
        SharedConfig.UserSettings.AppViewMode = mode;
        // With no main window instance, only the setting changes and no resources are switched.
        MainWindow.Instance?.ToggleResourceSheme();
    }

    // ------- Seiten -------------------------------------------------------------

    private GeneralSettingsPage AddGeneralPage()
    {
        // The general page comes from the shared library and binds language and view mode to the
        // same draft; in Blue-Con mode the language control is disabled.
        GeneralSettingsPage general = _model.AddGeneralPage(_draft, App.AvailableLocalizations,
            new GeneralSettingsPageOptions
            {
                ViewModes = GeneralSettingsPage.AllViewModes,

                // Im Blue-Con-Modus wird die Sprache fest eingestellt.
                LanguageEnabledWhen = () => !SharedConfig.IsBlueCon
            });
        // Sets the section, so the general page is grouped under App with the live update and
        // advanced pages.
        general.Page.Section = Strings.Settings_Section_App;

        // Both toggles write only to the draft and are hidden in Blue-Con mode, but the page
        // itself stays visible.
        general.Page.AddGroup(
            new SettingsToggle
            {
                Key = "general.tray",
                Title = Strings.TrayMinimize,
                Description = Strings.TrayMinimizeHint,

                Getter = () => _draft.MinimizedToTray,
                Setter = value => _draft.MinimizedToTray = value,

                VisibleWhen = () => !SharedConfig.IsBlueCon
            },
            new SettingsToggle
            {
                Key = "general.autoclose",
                Title = Strings.AutoClose,
                Description = Strings.AutoCloseHint,

                Getter = () => _draft.AutomaticClose,
                Setter = value => _draft.AutomaticClose = value,

                VisibleWhen = () => !SharedConfig.IsBlueCon
            });

        // The integration group receives its visibility as a delegate, so it is hidden in Blue-Con
        // and Fortress mode, matching the skipped read and apply in ShowDialogAsync.
        general.Page.Add(_integration.CreateGroup(() => !IsOffline));

        return general;
    }

    private void AddLiveUpdatePage()
    {
        // Hidden only in Blue-Con mode, unlike the pages that check IsOffline.
        SettingsPage page = new(PageLiveUpdate, Strings.LiveUpdateSettings, GlyphLiveUpdate)
        {
            Section = Strings.Settings_Section_App,

            VisibleWhen = () => !SharedConfig.IsBlueCon
        };

        page.AddParagraph(Strings.Settings_LiveUpdate_Info);

        // The three flags are independent draft values; the code does not couple them, so ignoring
        // all updates does not switch off the check itself.
        page.AddGroup(
            new SettingsToggle
            {
                Key = "liveupdate.check",
                Title = Strings.LiveUpdate,
                Description = Strings.LiveUpdateHint,

                Getter = () => _draft.DoCheckOnline,
                Setter = value => _draft.DoCheckOnline = value
            },
            new SettingsToggle
            {
                Key = "liveupdate.ignorecurrent",
                Title = Strings.Settings_LiveUpdate_IgnoreCurrentUpdate,
                Description = Strings.Settings_LiveUpdate_IgnoreCurrentUpdate_Hint,

                Getter = () => _draft.IgnoreThisUpdate,
                Setter = value => _draft.IgnoreThisUpdate = value
            },
            new SettingsToggle
            {
                Key = "liveupdate.ignoreall",
                Title = Strings.Settings_LiveUpdate_IgnoreAllUpdates,
                Description = Strings.Settings_LiveUpdate_IgnoreAllUpdates_Hint,

                Getter = () => _draft.IgnoreAllUpdates,
                Setter = value => _draft.IgnoreAllUpdates = value
            });

        _model.Pages.Add(page);
    }

    private void AddAdvancedPage()
    {
        SettingsPage page = new(PageAdvanced, Strings.AdvancedSettings, GlyphAdvanced)
        {
            Section = Strings.Settings_Section_App,

            VisibleWhen = () => !SharedConfig.IsBlueCon
        };

        page.AddParagraph(Strings.Settings_Advanced_Info);

        // Any value that is not a string is stored as "AlwaysAsk", and FallbackValue gives the
        // control the same default when the getter's value matches none of the three options.
        page.AddGroup(
            new SettingsChoice
            {
                Key = "advanced.lockedvolumes",
                Title = Strings.UnlockDrive,
                Description = Strings.UnlockDriveHint,

                Getter = () => _draft.CbLockVolume,
                Setter = value => _draft.CbLockVolume = value as string ?? "AlwaysAsk",
                FallbackValue = "AlwaysAsk"
            }
                .Add("AlwaysAsk", Strings.Ask)
                .Add("AlwaysIgnore", Strings.Ignore)
                .Add("AlwaysUnlock", Strings.Unlock),
            new SettingsToggle
            {
                // Protokoll an. Ausgeblendet im Blue-Con- und im Fortress-Modus.
                Key = "advanced.log",
                Title = MelsaRa.Shared.Lib.UI.Properties.Resources.EnableLogging,
                Description = Strings.LoggingHint,

                Getter = () => _draft.LogEnabled,
                Setter = value => _draft.LogEnabled = value,

                VisibleWhen = () => !IsOffline
            });

        _model.Pages.Add(page);
    }

    /// <summary>
    /// Die Standard-Löschmethode. Die Auswahl liefert der <see cref="EraseMethodPicker"/>.
    /// </summary>
    private void AddMethodPage()
    {
        // The picker is not a SettingsItem, so its value is not re-read by Getter delegates; it is
        // seeded once from the draft.
        SettingsPage page = new(PageMethod, Strings.DefaultSettings, GlyphMethod)
        {
            Section = Strings.Settings_Section_Erase,

            VisibleWhen = () => !SharedConfig.IsBlueCon
        };

        // The picker starts on the draft's standard method; IncludeSolidErase offers the
        // solid-erase method in its list as well.
        var picker = new EraseMethodPicker
        {
            IncludeSolidErase = true,

            SelectedMethod = _draft.StdMethod
        };

        // Nur der Entwurf; wirksam erst, wenn der Anwender übernimmt.
        picker.MethodChanged += (_, _) => _draft.StdMethod = picker.SelectedMethod;

        // The explanatory paragraph comes before the embedded picker block in page order.
        page.AddParagraph(Strings.DefaultSettings_Info);

        // The picker is wrapped in a content block because it is a plain control with no settings
        // binding of its own.
        page.Add(new SettingsContentBlock(picker, addBorder: false));

        _model.Pages.Add(page);
    }

    private void AddFilesFoldersPage()
    {
        // This page, the free space page and the SSD page have no VisibleWhen, so they are shown
        // in every mode.
        SettingsPage page = new(PageFilesFolders, Strings.Nav_FilesFolders, GlyphFilesFolders)
        {
            Section = Strings.Settings_Section_Erase
        };

        page.AddParagraph(Strings.Settings_FilesFolders_Info);

        // The single toggle writes to the draft only; the warning note below reads the same draft
        // value.
        page.AddGroup(
            new SettingsToggle
            {
                // Lässt die Löschung eines Ordners auch symbolischen Links bzw.
                // Verzeichnisverweisen folgen.
                Key = "filesfolders.followlinks",
                Title = Strings.FollowLinksInFolders,
                Description = Strings.FollowLinksInFoldersHint,

                Getter = () => _draft.FollowLinksInFolders,
                Setter = value => _draft.FollowLinksInFolders = value
            });

        // Der Warnhinweis erscheint nur, solange Links gefolgt wird.
        page.Add(new SettingsNote(() => _draft.FollowLinksInFolders
            ? SettingsNoteState.Warn(Strings.FollowLinksInFoldersWarning)
            : default)
        {
            VisibleWhen = () => _draft.FollowLinksInFolders
        });

        // Appended after the method page, so the Erase section lists the pages in the order of
        // these calls.
        _model.Pages.Add(page);
    }

    private void AddFreeSpacePage()
    {
        SettingsPage page = new(PageFreeSpace, Strings.FreeSpaceSettings, GlyphFreeSpace)
        {
            Section = Strings.Settings_Section_Erase
        };

        page.AddParagraph(Strings.FreeSpaceSettings_Info);

        // The three flags stay independent in the draft; the note below reacts to the draft's
        // AnyFreeSpaceOptionOff.
        page.AddGroup(
            new SettingsToggle
            {
                Key = "freespace.overwrite",
                Title = Strings.DelFreeSpace,
                Description = Strings.DelFreeSpaceHint,

                Getter = () => _draft.EraseFreeSpace,
                Setter = value => _draft.EraseFreeSpace = value
            },
            new SettingsToggle
            {
                Key = "freespace.clustertips",
                Title = Strings.DelClusterTips,
                Description = Strings.DelClusterTipsHint,

                Getter = () => _draft.EraseClusterTips,
                Setter = value => _draft.EraseClusterTips = value
            },
            new SettingsToggle
            {
                // Löschung des ungenutzten Bereichs der Masterdatei (MFT).
                Key = "freespace.mft",
                Title = Strings.DelMFT,
                Description = Strings.DelMFTHint,

                Getter = () => _draft.EraseMFT,
                Setter = value => _draft.EraseMFT = value
            });

        // Warnt, sobald eine der Optionen für den freien Speicher ausgeschaltet ist.
        page.Add(new SettingsNote(() => _draft.AnyFreeSpaceOptionOff
            ? SettingsNoteState.Warn(Strings.FreeSpaceWarningSomeDisabled)
            : default)
        {
            VisibleWhen = () => _draft.AnyFreeSpaceOptionOff
        });

        // The warning note shows or hides itself each time the model refreshes after a toggle.
        _model.Pages.Add(page);
    }

    private void AddSsdPage()
    {
        SettingsPage page = new(PageSsd, Strings.SolidSettings, GlyphSsd)
        {
            Section = Strings.Settings_Section_Erase
        };

        page.AddParagraph(Strings.SolidSettings_Info);

        // A single toggle bound to the draft's SolidErase, separate from the picker's
        // IncludeSolidErase list option.
        page.AddGroup(
            new SettingsToggle
            {
                Key = "ssd.solid",
                Title = Strings.UseSolid,
                Description = Strings.UseSolidHint,

                Getter = () => _draft.SolidErase,
                Setter = value => _draft.SolidErase = value
            });

        // Closes the Erase section; the next page opens the Analysis section.
        _model.Pages.Add(page);
    }

    // -------- Analyse-Block ------------------------------------------------------

    private void AddRecommendationPage()
    {
        // Hidden in both Blue-Con and Fortress mode, because IsOffline covers both.
        SettingsPage page = new(PageRecommendation, Strings.Settings_Recommendation, GlyphRecommendation)
        {
            Section = Strings.Settings_Section_Analysis,

            VisibleWhen = () => !IsOffline
        };

        // A value that is not an int, including null, is stored as 30; FallbackValue selects 30
        // when the stored value matches none of the options, for example 45.
        var choice = new SettingsChoice
        {
            Key = "recommendation.interval",
            Title = Strings.Settings_Recommendation_Interval,
            Description = Strings.Settings_Recommendation_Interval_Desc,

            Getter = () => _draft.RecommendationIntervalDays,
            Setter = value => _draft.RecommendationIntervalDays = value as int? ?? 30,
            FallbackValue = 30
        };
        // The loop adds the options 7, 14, 30, 60 and 90 in that order, each labelled through the
        // format string, for example 14 days.
        foreach (int days in new[] { 7, 14, 30, 60, 90 })
            choice.Add(days, string.Format(Strings.Settings_Recommendation_Days, days));
        // Added last; the value 0 stands for never.
        choice.Add(0, Strings.Settings_Recommendation_Never);

        page.AddParagraph(Strings.Settings_Recommendation_Info);
        page.AddGroup(choice);

        _model.Pages.Add(page);
    }

    // Internetbrowser für die Löschung auswählen: ein Schalter je Browser, ob er bei der
    // Analyse und Löschung berücksichtigt wird. Welche Browser erscheinen, liefert
    // [Privacy.PrivacyCatalog].

    private void AddBrowsersPage()
    {
        // Hidden only in Blue-Con mode.
        SettingsPage page = new(PageBrowsers, Strings.BrowserSettings, GlyphBrowsers)
        {
            Section = Strings.Settings_Section_Analysis,
            VisibleWhen = () => !SharedConfig.IsBlueCon
        };

        page.AddParagraph(Strings.BrowserSettings_Info);

        // With no task instance, or with null children filtered out, the list can be empty; it is
        // passed to both the catalog and every toggle.
        var browserTasks = DeleteInternetFilesTask.Instance?.ChildTasks
                               .Where(task => task != null).ToList() ?? new List<BaseTask>();

        // One toggle per browser the catalog returns for these tasks; ToArray<SettingsItem> widens
        // the element type so that AddGroup accepts the array.
        SettingsItem[] browsers = PrivacyCatalog.VisibleBrowsers(browserTasks).Select(browser => BrowserToggle(browser, browserTasks)).ToArray<SettingsItem>();

        // With no browsers, no empty group is added, so the page shows only its paragraph.
        if (browsers.Length != 0)
            page.AddGroup(browsers);

        _model.Pages.Add(page);
    }

    /// <summary>Einzelseite <c>Cookies</c>: die URLs, deren Cookies in den Browsern bleiben sollen.</summary>
    private void AddCookiesPage()
    {
        // Hidden only in Blue-Con mode.
        SettingsPage page = new(PageCookies, Strings.Settings_CookiesToKeep, GlyphCookies)
        {
            Section = Strings.Settings_Section_Analysis,
            VisibleWhen = () => !SharedConfig.IsBlueCon
        };

        page.AddParagraph(Strings.Settings_CookiesToKeep_Info);

        // The editor receives the draft's collection itself, so its edits live in the draft and
        // are saved only by ApplyToCurrent.
        page.Add(new SettingsContentBlock(new CookiesToKeepEditor(_draft.CookiesToKeep), addBorder: false));

        // This note has no VisibleWhen and always returns a plain note state, so it is always
        // shown.
        page.Add(new SettingsNote(() => SettingsNoteState.Note(Strings.Settings_CookiesToKeep_Note)));

        _model.Pages.Add(page);
    }

    /// <summary>
    /// Builds one toggle per browser; the key doubles as the toggle's key suffix and as the entry
    /// in the draft's DeselectedBrowsers set.
    /// </summary>
    private SettingsToggle BrowserToggle(XmlProgram browser, IReadOnlyCollection<BaseTask> browserTasks)
    {
        string key = browser.Key;
        string name = PrivacyCatalog.BrowserName(browser);
        // Evaluated once when the page is built; a browser installed while the dialog is open
        // stays disabled until the dialog is opened again.
        bool installed = PrivacyCatalog.IsInstalled(key, browserTasks);

        return new SettingsToggle
        {
            Key = $"browsers.{key}",
            Title = name,

            // Änderungen am Entwurf; die Menge der freigestellten Browser schreibt die
            // Übernahme einmal gesammelt weg, nicht bei jedem Häkchen einzeln.
            Getter = () => !_draft.DeselectedBrowsers.Contains(key),
            Setter = value =>
            {
                // Checked means the browser is absent from the set; setting it again is harmless
                // as long as DeselectedBrowsers is a set.
                if (value)
                    _draft.DeselectedBrowsers.Remove(key);
                else
                    _draft.DeselectedBrowsers.Add(key);
            },

            // Nicht installiert - nicht anwählbar.
            EnabledWhen = () => installed,
            Explain = () => installed ? null : string.Format(Strings.NotInstalled, name)
        };
    }

    private void AddReportsPage()
    {
        // Hidden only in Blue-Con mode; holds the report options, the author group and the signing
        // group.
        SettingsPage page = new(PageReports, Strings.ReportSettings, GlyphReports)
        {
            Section = Strings.Settings_Section_Analysis,
            VisibleWhen = () => !SharedConfig.IsBlueCon
        };

        page.AddParagraph(Strings.ReportSettings_Info);

        // The folder action shows the draft's folder and a not-writable message; its button opens
        // BrowseReportsFolder, which also updates _reportsFolderWritable.
        page.AddGroup(
            new SettingsToggle
            {
                Key = "reports.autosave",
                Title = Strings.AutoSave,
                Description = Strings.AutoSaveHint,

                Getter = () => _draft.AutomaticSaveReports,
                Setter = value => _draft.AutomaticSaveReports = value
            },
            new SettingsToggle
            {
                Key = "reports.anonymize",
                Title = Strings.Anonymize,
                Description = Strings.AnonymizeHint,

                Getter = () => _draft.AnonymizeReports,
                Setter = value => _draft.AnonymizeReports = value
            },
            new SettingsToggle
            {
                Key = "reports.completelog",
                Title = Strings.WriteCompleteLog,
                Description = Strings.WriteCompleteLogHint,

                Getter = () => _draft.WriteCompleteLog,
                Setter = value => _draft.WriteCompleteLog = value
            },
            new SettingsToggle
            {
                Key = "reports.maxfiles",
                Title = Strings.MaxFiles,
                Description = Strings.MaxFilesHint,

                Getter = () => _draft.Max10000Files,
                Setter = value => _draft.Max10000Files = value
            },
            new SettingsAction
            {
                Key = "reports.folder",
                Title = Strings.Settings_ReportsFolder,
                Describe = () => _draft.ReportsFolder,
                Explain = () => _reportsFolderWritable ? null : Strings.Settings_ReportsFolder_NotWritable,
                ButtonText = Strings.Settings_ReportsFolder_Browse,
                Invoke = _ => BrowseReportsFolder()
            });

        // Der Urheber je Bericht. Eine von der Richtlinie versorgte Angabe sperrt den Wert
        // in der Oberfläche.
        page.AddParagraph(Strings.Settings_ReportOperator_Info);
        // Each author field reads its policy value once, through OperatorTextBox, when this group
        // is built.
        page.Add(new SettingsGroup(
            OperatorTextBox("reports.operator.name", Strings.Settings_ReportOperator_Name,
                () => GlobalSettings.Policy_ReportOperatorName, () => _draft.ReportOperatorName, value => _draft.ReportOperatorName = value),
            OperatorTextBox("reports.operator.title", Strings.Settings_ReportOperator_Title,
                () => GlobalSettings.Policy_ReportOperatorTitle, () => _draft.ReportOperatorTitle, value => _draft.ReportOperatorTitle = value),
            OperatorTextBox("reports.operator.organization", Strings.Settings_ReportOperator_Organization,
                () => GlobalSettings.Policy_ReportOperatorOrganization, () => _draft.ReportOperatorOrganization, value => _draft.ReportOperatorOrganization = value),
            OperatorTextBox("reports.operator.location", Strings.Settings_ReportOperator_Location,
                () => GlobalSettings.Policy_ReportOperatorLocation, () => _draft.ReportOperatorLocation, value => _draft.ReportOperatorLocation = value),
            OperatorTextBox("reports.operator.contact", Strings.Settings_ReportOperator_Contact,
                () => GlobalSettings.Policy_ReportOperatorContact, () => _draft.ReportOperatorContact, value => _draft.ReportOperatorContact = value))
        { Header = Strings.Settings_ReportOperator_Header });

        // Must run while the page is built, because it also takes the signing snapshot and
        // original values that ApplyRecordSigning compares against.
        AddRecordSigningGroup(page);

        _model.Pages.Add(page);
    }

    /// <summary>Die Signaturumschlag-Gruppe: Unternehmenszertifikat und Zeitstempel. Beide setzt der Dienst.</summary>
    private void AddRecordSigningGroup(SettingsPage page)
    {
        // The only read of the service's signing state; all later decisions use this snapshot,
        // even if the service changes while the dialog is open.
        _signing = ServiceInterface.GetErasureRecordSigning();

        // A null snapshot leaves all three values at empty or false and makes their originals
        // equal, so unless the user edits them, ApplyRecordSigning sends nothing.
        _companyCertificate = _signing?.CompanyCertificate ?? string.Empty;

        // Saved right after reading, so a later edit can be detected by comparison.
        _originalCompanyCertificate = _companyCertificate;

        // Flag and URL are snapshotted as a pair, because they are sent together.
        _timestampEnabled = _signing?.TimestampEnabled ?? false;
        _originalTimestampEnabled = _timestampEnabled;

        // The timestamp URL is also stored as its original, so an unchanged URL causes no call.
        _timestampUrl = _signing?.TimestampUrl ?? string.Empty;
        _originalTimestampUrl = _timestampUrl;

        // Eine Richtlinie sperrt das Unternehmenszertifikat.
        bool byPolicy = _signing?.CompanyCertificateByPolicy ?? false;

        // Blocks only the timestamp toggle and URL; the company certificate has its own policy
        // flag above.
        bool timestampByPolicy = _signing?.TimestampByPolicy ?? false;
        // True when there is a snapshot and the signer's storage is not the built-in kind, which
        // includes a null Signer; the timestamp controls are enabled only then.
        bool serviceSigns = _signing != null && _signing.Signer?.Storage != RecordSigningKeyStorage.BsiHmac128Builtin;

        page.AddParagraph(Strings.Settings_RecordSigning_Info);

        // The info row describes the snapshot through RecordSigningTexts and has no setter.
        page.Add(new SettingsGroup(
            new SettingsInfo
            {
                Key = "reports.signing.certificate",
                Title = Strings.Settings_RecordSigning_Certificate,
                Describe = () => RecordSigningTexts.Describe(_signing)
            },
            new SettingsTextBox
            {
                Key = "reports.signing.company",
                Title = Strings.Settings_RecordSigning_Company,
                Description = Strings.Settings_RecordSigning_CompanyHint,
                Placeholder = Strings.Settings_RecordSigning_CompanyPlaceholder,
                MaxLength = 100,

                Getter = () => _companyCertificate,
                Setter = value => { if (!byPolicy) _companyCertificate = value.Trim(); },

                EnabledWhen = () => !byPolicy && _signing != null && _signing.Signer?.Storage != RecordSigningKeyStorage.BsiHmac128Builtin,
                Explain = () => byPolicy ? Strings.Settings_SetByPolicy : RecordSigningTexts.WhyServiceSettingLocked(_signing)
            },
            new SettingsToggle
            {
                Key = "reports.signing.timestamp",
                Title = Strings.Settings_RecordTimestamp_Toggle,
                Description = Strings.Settings_RecordTimestamp_ToggleHint,

                Getter = () => _timestampEnabled,
                Setter = value => { if (!timestampByPolicy) _timestampEnabled = value; },

                EnabledWhen = () => !timestampByPolicy && serviceSigns,
                Explain = () => timestampByPolicy ? Strings.Settings_SetByPolicy : null
            },
            new SettingsTextBox
            {
                Key = "reports.signing.timestampUrl",
                Title = Strings.Settings_RecordTimestamp_Url,
                Description = Strings.Settings_RecordTimestamp_UrlHint,
                Placeholder = "http://timestamp.digicert.com",
                MaxLength = 512,

                Getter = () => _timestampUrl,
                Setter = value => { if (!timestampByPolicy) _timestampUrl = value.Trim(); },

                EnabledWhen = () => !timestampByPolicy && serviceSigns && _timestampEnabled,
                Explain = () => timestampByPolicy ? Strings.Settings_SetByPolicy : null
            })
        { Header = Strings.Settings_RecordSigning_Header });
    }

    /// <summary>
    /// Runs only after a confirm, once the draft has been saved; the certificate and the timestamp
    /// are handled independently, so a failure in one does not skip the other.
    /// </summary>
    private void ApplyRecordSigning()
    {
        // Ein Fehler des Dienstes wird gemeldet, nicht geschluckt. Ein per Richtlinie
        // gesetztes Unternehmenszertifikat ([CompanyCertificateByPolicy]) bleibt unangetastet.
        if (!string.Equals(_companyCertificate, _originalCompanyCertificate, StringComparison.OrdinalIgnoreCase) && _signing?.CompanyCertificateByPolicy != true)
        {
            // A non-null return is treated as the service's error text and shown in an ErrorForm;
            // null means the change was accepted.
            string error = ServiceInterface.SetErasureRecordSigningCertificate(_companyCertificate);
            if (error != null)
                new ErrorForm(string.Format(Strings.Settings_RecordSigning_CompanyRefused, error)).Show();
        }

        // Keine Änderung am Zeitstempel, kein Aufruf.
        if (_timestampEnabled == _originalTimestampEnabled && string.Equals(_timestampUrl, _originalTimestampUrl, StringComparison.Ordinal))
            return;
        // Policy gegeben
        if (_signing?.TimestampByPolicy  == true)
            return;

        // Flag and URL are always sent together, even when only one of them changed.
        string timestampError = ServiceInterface.SetErasureRecordTimestamping(_timestampEnabled, _timestampUrl);
        if (timestampError != null)
            new ErrorForm(string.Format(Strings.Settings_RecordTimestamp_Refused, timestampError)).Show();
    }

    /// <summary>
    /// Ein Textfeld des Urhebers. Eine nicht leere Richtlinienangabe hat Vorrang vor der
    /// Oberflächeneinstellung und sperrt den Wert.
    /// </summary>
    private static SettingsTextBox OperatorTextBox(string key, string title, Func<string?> policy,
        Func<string> getter, Action<string> setter)
    {
        // The policy is read once when the text box is built, not on every refresh.
        string? policyValue = policy();
        // A null or empty policy value leaves the field editable; any other text locks it and is
        // shown instead of the draft value.
        bool byPolicy = !string.IsNullOrEmpty(policyValue);

        return new SettingsTextBox
        {
            Key = key,
            Title = title,
            Placeholder = Strings.Settings_ReportOperator_Placeholder,
            MaxLength = 200,

            Getter = () => byPolicy ? policyValue : getter(),
            Setter = value => { if (!byPolicy) setter(value); },

            EnabledWhen = () => !byPolicy,
            Explain = () => byPolicy ? Strings.Settings_SetByPolicy : null
        };
    }

    /// <summary>
    /// Only this path changes the report folder and _reportsFolderWritable.
    /// </summary>
    private void BrowseReportsFolder()
    {
        OpenFolderDialog dialog = new()
        {
            Title = Strings.Settings_ReportsFolder,
            InitialDirectory = _draft.ReportsFolder
        };

        // Nur der Entwurf; übernommen wird beim Bestätigen.
        if (dialog.ShowDialog() is true && !string.IsNullOrEmpty(dialog.FolderName))
        {
            // Writes only the draft; the stored folder changes on confirm through ApplyToCurrent.
            _draft.ReportsFolder = dialog.FolderName;
            // A folder that is not writable sets the flag to false, which disables the confirm
            // button through ConfirmEnabledWhen until a writable folder is chosen.
            _reportsFolderWritable = IsWritable(dialog.FolderName);
            // Needed so the folder description, the not-writable explanation and the confirm
            // button all reflect the new values.
            _model.Refresh();
        }
    }

    /// <summary>
    /// Tests writability by creating a real file rather than by reading access rights, so it
    /// reflects the effective permissions at that moment.
    /// </summary>
    private static bool IsWritable(string folder)
    {
        try
        {
            // The random name avoids clashing with existing files, and DeleteOnClose removes the
            // file when the using block disposes it; buffer size 1 keeps the probe small.
            using (File.Create(Path.Combine(folder, $".{Guid.NewGuid():N}.tmp"), 1, FileOptions.DeleteOnClose)) { }
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, such as access being denied or the folder being missing, is logged
            // and counted as not writable.
            CommonUtilities.LogException(ex);
            return false;
        }
    }
}
