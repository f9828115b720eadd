/*
 * Adds type-ahead selection to a data grid whose items are strings. Letter and digit key presses
 * select the next row whose text starts with the typed characters and scroll it into view.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.SafeErase.WinApp.UI.Controls.Support
{
    public class SortKeepingDataGrid : DataGrid
    {
        private string LastSearchString = string.Empty;

        private DateTime LastSearchTimeStamp = DateTime.MinValue;

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            char input = (char)KeyInterop.VirtualKeyFromKey(e.Key);
            if (!char.IsLetterOrDigit(input))
            {
                return;
            }

            // Presses less than 250 ms apart extend the search text and search from the current
            // row, so that row can stay selected. A slower press starts a new one-character search
            // from the row after the selection.
            int offset = 1;
            if (LastSearchTimeStamp > DateTime.MinValue)
            {
                if ((DateTime.Now - LastSearchTimeStamp).TotalMilliseconds < 250.0)
                {
                    LastSearchTimeStamp = DateTime.Now;
                    LastSearchString += input;
                    offset = 0;
                }
                else
                {
                    LastSearchTimeStamp = DateTime.MinValue;
                    LastSearchString = string.Empty;
                }
            }

            if (LastSearchTimeStamp == DateTime.MinValue)
            {
                LastSearchTimeStamp = DateTime.Now;
                LastSearchString = input.ToString();
            }

            object fnd = null;
            string searchString = string.Empty;
            foreach (char c in LastSearchString)
            {
                searchString += c;
                // Each longer prefix is searched in turn, and a found row replaces the previous
                // match, so if "ab" matches nothing the match for "a" is kept. The search runs to
                // the last row and does not wrap to the top.
                for (int i = Math.Max(SelectedIndex + offset, 0); i < Items.Count; i++)
                {
                    object newObj = Items[i];
                    if (newObj != null && ((string)newObj).StartsWith(searchString, StringComparison.InvariantCultureIgnoreCase))
                    {
                        fnd = newObj;
                        break;
                    }
                }
            }

            if (fnd == null)
            {
                return;
            }

            SelectedItem = fnd;
            ScrollIntoView(fnd);
        }
    }
}
