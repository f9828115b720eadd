/*
 * Keeps a header "mark all" checkbox and the Selected flags of DiskPartition rows in a
 * SortKeepingDataGrid in step with each other. The header's Checked and Unchecked handlers walk up
 * the visual tree to the grid and set Selected on every row. UpdateDataGridMarkAllHeaders goes the
 * other way and recomputes the header from the rows. Both paths share the
 * IsDataGridMarkAllHeadersUpdating flag, so refreshing the header does not echo back into a
 * mark-all.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaRa.SafeErase.WinApp.UI.Controls.Support
{
    public class BaseFilesControl : System.Windows.Controls.UserControl
    {
        protected SortKeepingDataGrid SortKeepingDataGrid = null;
        protected CheckBox MarkAllCheckBox = null;

        /// <summary>
        /// Set only while UpdateDataGridMarkAllHeaders writes IsChecked. Assigning true or false
        /// raises the header's Checked or Unchecked handler, and without this guard every refresh
        /// would run a full mark-all pass.
        /// </summary>
        private bool IsDataGridMarkAllHeadersUpdating = false;

        public IEnumerable GetItemsSource { get => SortKeepingDataGrid?.ItemsSource; }

        /// <summary>
        /// Marks every double-click as handled so ordinary handlers further up the element tree do
        /// not receive it.
        /// </summary>
        protected void BaseFilesControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// The base versions are no-ops: UpdateDataContext does nothing and GetFileObjectCollection
        /// returns null unless overridden.
        /// </summary>
        public virtual void UpdateDataContext()
        {
            return;
        }

        protected virtual IEnumerable GetFileObjectCollection(IEnumerable fileObjectCollection)
        {
            return null;
        }

        protected void UpdateDataGridMarkAllHeaders()
        {
            if (MarkAllCheckBox == null)
            {
                return;
            }

            IsDataGridMarkAllHeadersUpdating = true;

            // Items is null when no grid is set; AreAllItemsChecked then returns false, so the
            // header is cleared.
            MarkAllCheckBox.IsChecked = AreAllItemsChecked(SortKeepingDataGrid?.Items);

            IsDataGridMarkAllHeadersUpdating = false;
        }

        protected void MarkedHeader_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (IsDataGridMarkAllHeadersUpdating == true)
            {
                return;
            }

            // Walks up from the original event source to the nearest SortKeepingDataGrid; if none
            // is found, MarkAll returns without change.
            var dataGrid = GetParent<SortKeepingDataGrid>(e.OriginalSource as DependencyObject);

            MarkAll(dataGrid, true);
        }

        protected void MarkedHeader_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (IsDataGridMarkAllHeadersUpdating == true)
            {
                return;
            }

            var dataGrid = GetParent<SortKeepingDataGrid>(e.OriginalSource as DependencyObject);

            MarkAll(dataGrid, false);
        }

        private static void MarkAll(FrameworkElement frameworkElement, bool value)
        {
            if (frameworkElement == null)
            {
                return;
            }

            // Null rows and rows that are not DiskPartition are skipped.
            foreach (var item in (frameworkElement as SortKeepingDataGrid).Items)
            {
                if (item == null)
                {
                    continue;
                }

                if (item is DiskPartition fileObject)
                {
                    fileObject.Selected = value;
                }
            }
        }

        protected void SelectedCheckBox_Click(object sender, RoutedEventArgs e)
        {
            var checkBox = (CheckBox)sender;
            // Clearing the row's selection keeps a checkbox click from also leaving that row
            // selected in the grid.
            var dataGridRow = FindVisualParent<DataGridRow>(checkBox);

            if (dataGridRow != null)
            {
                dataGridRow.IsSelected = false;
            }
        }

        /// <summary>
        /// Starts from the child's parent, unlike GetParent, which also tests the starting element
        /// itself; returns null at the tree root.
        /// </summary>
        public static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);
            if (parentObject == null)
            {
                return null;
            }

            if (parentObject is T parent)
            {
                return parent;
            }

            return FindVisualParent<T>(parentObject);
        }

        /// <summary>
        /// Returns the Selected value shared by all rows, null as soon as two rows differ, and
        /// false for a null or empty collection. For example, true,true gives true and true,false
        /// gives null.
        /// </summary>
        protected static bool? AreAllItemsChecked(ItemCollection fileObjectCollection)
        {
            bool? result = false;
            if (fileObjectCollection == null)
            {
                return result;
            }

            var isFirstRow = true;
            foreach (DiskPartition fileObject in fileObjectCollection)
            {
                if (isFirstRow == true)
                {
                    result = fileObject.Selected;
                    isFirstRow = false;
                }
                else
                {
                    if (result != fileObject.Selected)
                    {
                        return null;
                    }
                }
            }

            return result;
        }

        private static T GetParent<T>(DependencyObject d) where T : class
        {
            while (d != null && !(d is T)) d = VisualTreeHelper.GetParent(d);

            return d as T;
        }
    }
}
