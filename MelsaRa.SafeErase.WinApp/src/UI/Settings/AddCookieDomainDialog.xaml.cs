/*
 * A dialog for entering a domain whose cookies are kept, with a filtered list of known cookie
 * hosts to pick from. The constructor fills in labels, any entry being edited and the scope
 * choice. Once the window loads, a background scan fills _hosts and sets _loaded. Before that,
 * filtering and match counting do nothing. Each text change re-filters the list and re-validates
 * the input. Picking a row copies its host into the text box, and _takingOverSelection makes that
 * one text change skip re-filtering. Confirming stores Result and sets DialogResult.
 */
using System;
using System.Windows.Automation;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MelsaRa.SafeErase.Function.Browser.Cookies;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.UI.Controls;

namespace MelsaRa.SafeErase.WinApp.UI.Settings
{
    /// <summary>
    /// Adds a domain to the list of domains whose cookies are kept, or edits one already listed.
    /// Hosts found in the browsers' cookie stores are offered as suggestions, filtered by what
    /// the user types.
    /// </summary>
    public partial class AddCookieDomainDialog : Window
    {
        /// <summary>
        /// Entries already in the list, checked for duplicates when validating.
        /// </summary>
        private readonly IReadOnlyList<CookieKeepEntry> existing;
        /// <summary>
        /// Entry being edited, or null when adding a new one; duplicate checks skip it by
        /// reference.
        /// </summary>
        private readonly CookieKeepEntry edit;
        /// <summary>
        /// False until the host scan finishes; until then, filtering and the match count are
        /// skipped.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// True only while a list selection writes into the text box.
        /// </summary>
        private bool _takingOverSelection;
        private IReadOnlyList<CookieHostInfo> _hosts = Array.Empty<CookieHostInfo>();

        internal AddCookieDomainDialog(IReadOnlyList<CookieKeepEntry> existing, CookieKeepEntry edit)
        {
            this.existing = existing;
            this.edit = edit;
            InitializeComponent();
            OnlyDomainOption.Content = Strings.CookieScope_OnlyDomain;
            SubdomainsOption.Content = Strings.CookieScope_WithSubdomains;
            CancelButton.Content = Strings.Status_Action_Cancel;
            AddButton.Content = edit is null ? Strings.AddCookieDomain_Add : Strings.OK;

            if (edit is not null)
            {
                // Shows the stored domain in Unicode form and selects it, so typing replaces it.
                DomainInput.Text = CookieHostSearch.ToUnicode(edit.Domain);
                DomainInput.SelectAll();
            }
            (edit?.IncludeSubdomains == false ? OnlyDomainOption : SubdomainsOption).IsChecked = true;

            // The host scan starts only once the window has been shown.
            Loaded += async (_, _) => await LoadHostsAsync();
            // Sets the Add button and validation text for the initial input; the match count stays
            // blank because no hosts are loaded yet.
            UpdateState();
        }

        public CookieKeepEntry? Result { get; private set; }

        private bool IncludeSubdomains => SubdomainsOption.IsChecked == true;

        private async Task LoadHostsAsync()
        {
            LoadingHint.Visibility = Visibility.Visible;
            CookieHostScan scan;
            try
            {
                // Reading the cookie stores runs on a worker thread, and the await resumes on the
                // UI thread before touching controls.
                scan = await Task.Run(() => CookieHostReader.Read(
                    CookieHostReader.FindSources(DeleteInternetFilesTask.Instance?.ChildTasks)));
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
                // Any failure is logged and treated as an empty scan, so the list shows the
                // no-matches hint instead of breaking the dialog.
                scan = new CookieHostScan(Array.Empty<CookieHostInfo>(), Array.Empty<string>());
            }
            LoadingHint.Visibility = Visibility.Collapsed;
            _hosts = scan.Hosts;
            _loaded = true;

            // Names the browsers whose stores could not be read, comma-separated, and attaches the
            // same text as help text on the host list.
            if (scan.UnreadableBrowsers.Count > 0)
            {
                UnreadablePanel.Text = string.Format(CultureInfo.CurrentCulture,
                    Strings.AddCookieDomain_Unreadable, string.Join(", ", scan.UnreadableBrowsers));
                UnreadablePanel.Visibility = Visibility.Visible;
                AutomationProperties.SetHelpText(HostList, UnreadablePanel.Text);
            }
            ApplyFilter();
            UpdateState();
        }

        private void ApplyFilter()
        {
            if (!_loaded)
                return;
            var matches = CookieHostSearch.Filter(_hosts, DomainInput.Text);
            HostList.ItemsSource = matches.Select(host => new CookieHostRow(host)).ToList();

            bool hintWasVisible = ListHint.Visibility == Visibility.Visible;
            ListHint.Text = Strings.AddCookieDomain_NoMatches;
            ListHint.Visibility = matches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The hint is announced only when it first appears, not again on every keystroke that
            // still matches nothing.
            if (matches.Count == 0 && !hintWasVisible)
                AccessibilityHelper.AnnounceLiveRegion(ListHint);
        }

        private void UpdateState()
        {
            string? domain = CookieDomain.Normalize(DomainInput.Text);
            AddButton.IsEnabled = domain is not null;

            string? validation = null;
            // Blank input only disables Add; an error is shown only for non-blank text that fails
            // to normalize.
            if (domain is null && !string.IsNullOrWhiteSpace(DomainInput.Text))
                validation = Strings.AddCookieDomain_Invalid;
            else if (domain is not null
                     && existing.Any(entry => !ReferenceEquals(entry, edit) && string.Equals(entry.Domain, domain, StringComparison.OrdinalIgnoreCase)))
                validation = Strings.AddCookieDomain_AlreadyListed;
            // True when the message differs from the one already displayed, so a message is
            // announced once when it changes, not on every keystroke.
            bool validationWasShown = ValidationText.Text != (validation ?? string.Empty);
            ValidationText.Text = validation ?? string.Empty;
            ValidationText.Visibility = validation is null ? Visibility.Collapsed : Visibility.Visible;
            if (validationWasShown && validation is not null)
                AccessibilityHelper.AnnounceLiveRegion(ValidationText);

            if (domain is null || !_loaded)
            {
                MatchText.Text = string.Empty;
                return;
            }
            var entry = new CookieKeepEntry(domain, IncludeSubdomains);
            // Counts the scanned hosts the candidate entry would cover under the current scope
            // choice.
            int kept = CookieHostSearch.CountKept(_hosts, entry);
            MatchText.Text = kept > 0
                ? string.Format(CultureInfo.CurrentCulture, Strings.AddCookieDomain_Matches, kept)
                : Strings.AddCookieDomain_MatchesNone;
        }

        private void DomainInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // A text change caused by picking a row does not rebuild the list under the row just
            // picked.
            if (!_takingOverSelection)
                ApplyFilter();
            UpdateState();
        }

        private void DomainInput_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only the Down arrow with a non-empty list moves focus into the list; other keys
            // reach the text box normally.
            if (e.Key != Key.Down || HostList.Items.Count == 0)
                return;
            if (HostList.SelectedIndex < 0)
                HostList.SelectedIndex = 0;
            // Forces layout so the row's container exists before it is looked up and focused.
            HostList.UpdateLayout();
            if (HostList.ItemContainerGenerator.ContainerFromIndex(HostList.SelectedIndex) is System.Windows.Controls.ListBoxItem item)
                item.Focus();
            // Marks the key handled, so the Down arrow does not also act inside the text box.
            e.Handled = true;
        }

        private void HostList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (HostList.SelectedItem is not CookieHostRow row)
                return;
            _takingOverSelection = true;
            try
            {
                DomainInput.Text = row.DisplayHost;
            }
            finally
            {
                // Resetting the flag in finally keeps later typing from being ignored by the
                // filter if the assignment throws.
                _takingOverSelection = false;
            }
        }

        private void HostList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking adds the picked host only when the current text is a valid domain.
            if (HostList.SelectedItem is CookieHostRow && AddButton.IsEnabled)
                Add_Click(sender, e);
        }

        private void Scope_Checked(object sender, RoutedEventArgs e)
        {
            // Ignores Checked events raised before the window has finished initializing.
            if (!IsInitialized)
                return;
            UpdateState();
            // Announces the new match count after a scope change, when there is one to report.
            if (MatchText.Text.Length > 0)
                AccessibilityHelper.AnnounceLiveRegion(MatchText);
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // Normalizes the text again here rather than relying on the button state alone.
            string? domain = CookieDomain.Normalize(DomainInput.Text);
            if (domain is null)
                return;
            Result = new CookieKeepEntry(domain, IncludeSubdomains);
            // Setting DialogResult closes the dialog and reports success to its caller.
            DialogResult = true;
        }
    }

    /// <summary>
    /// One row in the dialog's host list: shows the hostname as a person would read it, with the
    /// cookie count and the browsers holding it alongside.
    /// </summary>
    public sealed class CookieHostRow
    {
        /// <summary>
        /// The scanned host this row displays.
        /// </summary>
        private CookieHostInfo _info;

        public CookieHostRow(CookieHostInfo info)
        {
            _info = info;
            DisplayHost = CookieHostSearch.ToUnicode(_info.Host);
            // A count of exactly one uses the singular format without a number. Any other count is
            // passed into the plural format along with the browser names.
            Details = _info.CookieCount == 1
                ? string.Format(CultureInfo.CurrentCulture, Strings.AddCookieDomain_HostDetailsOne, string.Join(", ", _info.Browsers))
                : string.Format(CultureInfo.CurrentCulture, Strings.AddCookieDomain_HostDetails, _info.CookieCount, string.Join(", ", _info.Browsers));
        }

        /// <summary>The hostname as it appears in the cookie store (punycode form).</summary>
        public string Host => _info.Host;

        /// <summary>The hostname as the user would read it.</summary>
        public string DisplayHost { get; }
        /// <summary>
        /// Cookie count and browser list, formatted for the current culture.
        /// </summary>
        public string Details { get; }
        /// <summary>
        /// The row as a single string: display host, then details.
        /// </summary>
        public override string ToString() => DisplayHost + ", " + Details;
    }
}
