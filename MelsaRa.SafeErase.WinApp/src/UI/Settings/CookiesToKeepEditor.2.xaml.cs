/*
 * Edits the cookie-keep list handed in by the caller, changing that list in place and showing it
 * as rows sorted by domain. Adding, editing (double-click or Enter) and removing (button or Del)
 * each go through the same steps: change _entries, rebuild the rows with Refresh, raise Changed,
 * then move keyboard focus to a sensible control. AddCookieDomainDialog gets the whole list and
 * the entry being edited, and hands back a new entry in Result.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.SafeErase.Function.Browser.Cookies;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Settings;

/// <summary>
/// UserControl that edits cookie exceptions.
/// </summary>
public partial class CookiesToKeepEditor : UserControl
{
   /// <summary>
   /// Shared with the caller and edited directly, so Changed is the only notice the caller gets
   /// that its list changed.
   /// </summary>
   private readonly List<CookieKeepEntry> _entries;

   /// <summary>
   /// Bound to EntryList and rebuilt from _entries on every Refresh, so rows never hold state of
   /// their own.
   /// </summary>
   private readonly ObservableCollection<CookieKeepRow> _rows = [];

   /// <summary>
   /// Raised when an exception is added, changed or removed.
   /// </summary>
   public event System.EventHandler Changed;

   internal CookiesToKeepEditor(List<CookieKeepEntry> entries)
   {
      _entries = entries;
      InitializeComponent();
      EntryList.ItemsSource = _rows;
      Refresh();
   }

   private void Refresh(CookieKeepEntry select = null)
   {
      _rows.Clear();
      // Ordinal order puts uppercase before lowercase: "Example.org" sorts before "abc.com".
      foreach (CookieKeepEntry entry in _entries.OrderBy(entry => entry.Domain, System.StringComparer.Ordinal))
      {
         _rows.Add(new CookieKeepRow(entry));
      }
      EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
      AutomationProperties.SetHelpText(EntryList, _rows.Count == 0 ? Strings.Settings_CookiesToKeep_Empty : string.Empty);
      if (select != null)
      {
         // The row is found by Equals on its entry; if none matches, nothing is selected.
         EntryList.SelectedItem = _rows.FirstOrDefault(row => row.Entry.Equals(select));
         EntryList.ScrollIntoView(EntryList.SelectedItem);
      }
      // Clearing the rows also drops the selection, so Remove stays disabled unless a row was just
      // reselected.
      RemoveButton.IsEnabled = EntryList.SelectedItem != null;
   }

   private void Add_Click(object sender, RoutedEventArgs e)
      => ShowDialog(null);

   private void EntryList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
   {
      if (EntryList.SelectedItem is CookieKeepRow row)
      {
         ShowDialog(row.Entry);
      }
   }

   private void ShowDialog(CookieKeepEntry edit)
   {
      AddCookieDomainDialog dialog = new(_entries, edit)
      {
         Owner = Window.GetWindow(this)
      };
      // On cancel or a null result nothing changes, and focus goes back to the control that opened
      // the dialog: Add for a new entry, the list for an edit.
      if (dialog.ShowDialog() != true || dialog.Result == null)
      {
         (edit == null ? (UIElement)AddButton : EntryList).Focus();
         return;
      }

      if (edit != null)
      {
         // The edited entry is removed first so that a changed domain does not leave the old entry
         // behind.
         _entries.Remove(edit);
      }
      // Replace an existing exception for the same domain.
      _entries.RemoveAll(entry => string.Equals(entry.Domain, dialog.Result.Domain, System.StringComparison.OrdinalIgnoreCase));
      _entries.Add(dialog.Result);

      Refresh(dialog.Result);
      Changed?.Invoke(this, System.EventArgs.Empty);
      // The container can be null if the row has not been generated yet; focus is then left where
      // it is.
      if (EntryList.ItemContainerGenerator.ContainerFromItem(EntryList.SelectedItem) is ListBoxItem selectedEntry)
      {
         selectedEntry.Focus();
      }
   }

   private void Remove_Click(object sender, RoutedEventArgs e)
      => RemoveSelected();

   private void RemoveSelected()
   {
      if (EntryList.SelectedItem is not CookieKeepRow row)
      {
         return;
      }

      // Saved before Refresh, which clears the selection.
      int index = EntryList.SelectedIndex;
      _entries.Remove(row.Entry);
      Refresh();
      Changed?.Invoke(this, System.EventArgs.Empty);

      if (_rows.Count > 0)
      {
         // Keeps the same position, clamped to the end: removing index 2 of three rows selects
         // index 1, and removing index 0 selects the new index 0.
         EntryList.SelectedIndex = System.Math.Min(index, _rows.Count - 1);
         if (EntryList.ItemContainerGenerator.ContainerFromIndex(EntryList.SelectedIndex) is ListBoxItem selectedEntry)
         {
            selectedEntry.Focus();
         }
      }
      else
      {
         AddButton.Focus();
      }
   }

   private void EntryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
      => RemoveButton.IsEnabled = EntryList.SelectedItem != null;

   /// <summary>
   /// Del removes the selected exception, Enter opens it for editing.
   /// </summary>
   private void EntryList_KeyDown(object sender, KeyEventArgs e)
   {
      if (e.Key == Key.Delete)
      {
         RemoveSelected();
         e.Handled = true;
      }
      else if (e.Key == Key.Enter && EntryList.SelectedItem is CookieKeepRow row)
      {
         ShowDialog(row.Entry);
         e.Handled = true;
      }
   }
}

/// <summary>
/// Row of the exceptions list.
/// </summary>
public sealed class CookieKeepRow(CookieKeepEntry entry)
{
   public CookieKeepEntry Entry { get; } = entry;

   public string Domain => Entry.Domain;

   public string ScopeText => ScopeName(Entry.IncludeSubdomains);

   internal static string ScopeName(bool includeSubdomains) => includeSubdomains ? Strings.CookieScope_WithSubdomains : Strings.CookieScope_OnlyDomain;

   /// <summary>
   /// Gives "domain, scope text", with the scope wording taken from ScopeName.
   /// </summary>
   public override string ToString() => Domain + ", " + ScopeText;
}
