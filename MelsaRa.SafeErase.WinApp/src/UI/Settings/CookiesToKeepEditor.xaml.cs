/*
 * Edits a caller-owned list of cookie domains to keep and shows it sorted in a list box. The
 * control keeps the caller's list itself and changes it in place on every add, edit and remove.
 * After each change it rebuilds the row collection through Refresh and then raises Changed. Adding
 * and editing go through AddCookieDomainDialog. Double click or Enter edits the selected entry,
 * and Delete or the Remove button removes it. Focus then returns to the list or the Add button, so
 * keyboard use can carry on from the same place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.SafeErase.Function.Browser.Cookies;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Settings
{
    /// <summary>
    /// The list of domains and subdomains kept when browser cookies are deleted, sorted by
    /// comparing the domains ordinally.
    /// </summary>
    public partial class CookiesToKeepEditor : UserControl
    {
        /// <summary>
        /// The list passed in, held by reference rather than copied: every add, edit and remove
        /// here changes the caller's list, and Refresh always rebuilds the rows from it.
        /// </summary>
        private readonly List<CookieKeepEntry> _entries;
        /// <summary>
        /// Bound as EntryList.ItemsSource in the constructor. It is cleared and refilled on each
        /// Refresh, so rows never survive a change.
        /// </summary>
        private readonly ObservableCollection<CookieKeepRow> _rows = [];

        /// <summary>
        /// Raised only after _entries has actually changed; a cancelled dialog does not raise it.
        /// </summary>
        public event EventHandler? Changed;

        internal CookiesToKeepEditor(List<CookieKeepEntry> entries)
        {
            _entries = entries;

            InitializeComponent();

            EntryList.ItemsSource = _rows;

            Refresh();
        }

        /// <summary>
        /// The rows are new objects after each rebuild, so the selection is lost; select restores
        /// it by matching CookieKeepRow.Entry with Equals. The ordinal sort puts uppercase before
        /// lowercase, e.g. "b.org", "a.org", "B.org" shows as "B.org", "a.org", "b.org".
        /// </summary>
        private void Refresh(CookieKeepEntry? select = null)
        {
            _rows.Clear();

            foreach (var entry in _entries.OrderBy(entry => entry.Domain, StringComparer.Ordinal))
                _rows.Add(new CookieKeepRow(entry));

            EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Gives assistive tools the same empty-list wording that EmptyText shows visually, and
            // clears it again once rows exist.
            AutomationProperties.SetHelpText(EntryList, _rows.Count == 0 ? Strings.Settings_CookiesToKeep_Empty : string.Empty);

            if (select is not null)
            {
                EntryList.SelectedItem = _rows.FirstOrDefault(row => row.Entry.Equals(select));
                EntryList.ScrollIntoView(EntryList.SelectedItem);
            }

            // Set here as well as in SelectionChanged, because the rebuild can leave nothing
            // selected.
            RemoveButton.IsEnabled = EntryList.SelectedItem is not null;
        }

        private void Add_Click(object sender, RoutedEventArgs e) => ShowDialog();

        private void EntryList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (EntryList.SelectedItem is CookieKeepRow row)
                ShowDialog(row.Entry);
        }

        /// <summary>
        /// edit null means add; otherwise the dialog edits that entry. Only a true dialog result
        /// makes its Result count, and a null Result is treated like a cancel.
        /// </summary>
        private void ShowDialog(CookieKeepEntry? edit = null)
        {
            var dialog = new AddCookieDomainDialog(_entries, edit) { Owner = Window.GetWindow(this) };
            var result = dialog.ShowDialog() is true ? dialog.Result : null;

            if (result is null)
            {
                (edit is null ? AddButton : (UIElement)EntryList).Focus();
                return;
            }

            // The edited entry is removed first. Then any entry whose domain equals the result's
            // domain ignoring case is removed too, so the list holds at most one entry per domain.
            // Example: editing "a.org" to "Example.org" while "example.org" exists leaves only the
            // new "Example.org".
            if (edit is not null)
                _entries.Remove(edit);

            _entries.RemoveAll(entry => string.Equals(entry.Domain, result.Domain, StringComparison.OrdinalIgnoreCase));
            _entries.Add(result);

            // Selects the new entry and scrolls to it; the focus step after Changed needs that
            // selection to find the item container.
            Refresh(result);

            Changed?.Invoke(this, EventArgs.Empty);

            (EntryList.ItemContainerGenerator.ContainerFromItem(EntryList.SelectedItem) as ListBoxItem)?.Focus();
        }

        private void Remove_Click(object sender, RoutedEventArgs e) => RemoveSelected();

        private void RemoveSelected()
        {
            if (EntryList.SelectedItem is not CookieKeepRow row)
                return;

            // Taken before Refresh, because the rebuild clears the selection.
            var index = EntryList.SelectedIndex;

            _entries.Remove(row.Entry);

            Refresh();

            Changed?.Invoke(this, EventArgs.Empty);

            if (_rows.Count > 0)
            {
                // Keeps the cursor at the same position, clamped to the last row. Example: with 3
                // rows and index 2 removed, 2 rows remain and index min(2, 1) = 1 is selected.
                EntryList.SelectedIndex = Math.Min(index, _rows.Count - 1);

                (EntryList.ItemContainerGenerator.ContainerFromIndex(EntryList.SelectedIndex) as ListBoxItem)?.Focus();
            }
            else
                AddButton.Focus();
        }

        private void EntryList_SelectionChanged(object sender, SelectionChangedEventArgs e) => RemoveButton.IsEnabled = EntryList.SelectedItem is not null;

        private void EntryList_KeyDown(object sender, KeyEventArgs e)
        {
            // Delete is marked handled even when nothing is selected, since RemoveSelected just
            // returns in that case.
            if (e.Key is Key.Delete)
            {
                RemoveSelected();
                e.Handled = true;
                return;
            }

            if (e.Key is Key.Enter && EntryList.SelectedItem is CookieKeepRow row)
            {
                ShowDialog(row.Entry);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// One list entry: the domain and how far it reaches.
    /// </summary>
    public sealed class CookieKeepRow
    {
        public CookieKeepRow(CookieKeepEntry entry) => Entry = entry;

        public CookieKeepEntry Entry { get; }

        public string Domain => Entry.Domain;

        public string ScopeText => ScopeName(Entry.IncludeSubdomains);

        /// <summary>
        /// Static and taking only the flag, so a scope can be labelled without a row.
        /// </summary>
        internal static string ScopeName(bool includeSubdomains) => includeSubdomains ? Strings.CookieScope_WithSubdomains : Strings.CookieScope_OnlyDomain;

        public override string ToString() => $"{Domain}, {ScopeText}";
    }
}
