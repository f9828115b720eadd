/*
 * Lets the user pick which Windows and program-data cleanup tasks to run, using one check box per
 * task. The constructor gives each box its task's name and Guid Id. Checked and Unchecked handlers
 * keep selectedActions in step with the boxes and switch the Next button and the window's dirty
 * flag on or off. When Next is clicked, ApplyChanges turns the selected Ids into task objects in
 * TasksToExecute, and then the page moves on to the method chooser.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp
{
    public partial class DelWinProgDataPage : Page
    {
		public static int HelpTopicId => 204;
		/// <summary>
		/// Guids of the currently checked boxes. ApplyChanges matches this list against child task
		/// Ids.
		/// </summary>
		readonly Collection<Guid> selectedActions = new Collection<Guid>();
		/// <summary>
		/// Arms the deselect-all button. UncheckAll_Click clears the boxes only while this is true,
		/// and any single uncheck or a page load resets it to false.
		/// </summary>
		private bool UnCheckAll;

        public DelWinProgDataPage()
        {
            InitializeComponent();

            // Tag holds the task Id as a boxed Guid, and every Checked and Unchecked handler casts
            // it back to Guid.
            DelShortcuts.Content = DeleteLastOpenedFilesTask.Instance.Name;
            DelShortcuts.Tag = DeleteLastOpenedFilesTask.Instance.Id;
            DelImageCache.Content = DeletePicturePreviewCacheTask.Instance.Name;
            DelImageCache.Tag = DeletePicturePreviewCacheTask.Instance.Id;
            DelTemp.Content = DeleteTempWindowsFilesTask.Instance?.Name;
            DelTemp.Tag = DeleteTempWindowsFilesTask.Instance?.Id;
            DelBin.Content = DeleteRecyclerTask.Instance.Name;
            DelBin.Tag = DeleteRecyclerTask.Instance.Id;
            DelAdobe.Content = DeleteAdobeFlashTask.Instance.Name;
            DelAdobe.Tag = DeleteAdobeFlashTask.Instance.Id;
            DelDumps.Content = DeleteDumpsTask.Instance.Name;
            DelDumps.Tag = DeleteDumpsTask.Instance.Id;
            DelChkDisk.Content = DeleteCheckDiskFilesTask.Instance.Name;
            DelChkDisk.Tag = DeleteCheckDiskFilesTask.Instance.Id;
            DelFTP.Content = DeleteFTPAccountsTask.Instance.Name;
            DelFTP.Tag = DeleteFTPAccountsTask.Instance.Id;
            // Starts the page with an empty selection, so Next stays governed by the first check.
            selectedActions.Clear();
        }

        #region Inherited

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
			using (var wc = new WaitCursor())
			{
				try
				{
					if (MainWindow.Instance != null)
					{
						MainWindow.Instance.ToolbarControl.SetBackButton(true);
						MainWindow.Instance.ToolbarControl.Title = Strings.Del_win_prog_data;
						MainWindow.Instance.ToolbarControl.Explanation = Strings.DescWinProg;
						MainWindow.Instance.ToolbarControl.ShowTools = false;
					}
					// Catching ArgumentOutOfRangeException leaves navigating back harmless; only
					// the TasksToExecute reset below decides what state the page ends up in.
					Header.Text = Strings.HeaderDelWinProgData;
				}
				catch (ArgumentOutOfRangeException)
				{
					// swallow, can happen on back and we will just pass through
				}
				// Tasks queued by an earlier Next are dropped on reload. The check boxes and
				// selectedActions keep their state, and ApplyChanges rebuilds the queue from them.
				// IsDirty is set because the shown selection is no longer applied.
				if (TasksToExecute.Count != 0)
				{
					if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = true;
					TasksToExecute.Clear();
				}
				// After a load, the first deselect-all click only arms the flag.
				UnCheckAll = false;
			}
        }
        #endregion

        public bool ApplyChanges()
        {
            using (var wc = new WaitCursor())
            {
                var err = string.Empty;


                if (DeleteWindowsAndAppFilesTask.Instance != null)
                {
                    // Tasks are queued in ChildTasks order, not in the order the boxes were
                    // clicked. An Id in selectedActions with no matching child adds nothing.
                    foreach (var child in DeleteWindowsAndAppFilesTask.Instance.ChildTasks)
                    {
                        if (selectedActions.Contains(child.Id)) TasksToExecute.Add(child);
                    }
                }

                if (!string.IsNullOrEmpty(err))
                {
                    var errForm = new ErrorForm(err);
                    errForm.Show();
                }
                // The selection is now reflected in TasksToExecute, so the window is marked clean.
                if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
                return true;
            }
        }



        #region NEXT_EVENT

        public void Next_clicked()
        {
            using (var wc = new WaitCursor())
            {
                // ApplyChanges must run before navigating so that MethodChooserPage finds
                // TasksToExecute filled.
                if (ApplyChanges())
                {
                    MainWindow.Instance?._mainFrame.Navigate(new MethodChooserPage());
                }
                else MainWindow.Instance?._mainFrame.Navigate(this);
            }
        }
        #endregion

        #region EVENT_HANDLERS
		public void RefreshButton_Click(object sender, RoutedEventArgs e)
		{
			this.Refresh();
		}

        private void ProcessCheckedLogic(Guid guid)
        {
            // Add does not remove duplicates. WPF raises Checked only when IsChecked changes to
            // true, so each box adds its Guid at most once.
            selectedActions.Add(guid);
            Helper.EnableNextButton();

            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = true;
        }

        private void ProcessUncheckedLogic(Guid guid)
        {
            // Once any box is cleared the selection is no longer all-checked, so the buttons go
            // back to Select all and the deselect flag is disarmed.
            UnCheckAll = false;
			// Display the Select all Button
			CheckAll.Visibility = Visibility.Visible;
			UncheckAll.Visibility = Visibility.Hidden;
			selectedActions.Remove(guid);
			// Next is disabled and the dirty flag cleared only when the last selected task is
			// removed. For example, with two boxes checked, the first uncheck leaves a count of 1
			// and returns here.
			if (selectedActions.Count != 0)
				return;
			Helper.DisableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
        }

        private void DelShortcuts_Checked(object sender, RoutedEventArgs e)
        {
            ProcessCheckedLogic((Guid)DelShortcuts.Tag);
        }

        private void DelShortcuts_Unchecked(object sender, RoutedEventArgs e)
        {
            ProcessUncheckedLogic((Guid)DelShortcuts.Tag);
        }

        private void DelTemp_Checked(object sender, RoutedEventArgs e)
        {
            ProcessCheckedLogic((Guid)DelTemp.Tag);
        }

        private void DelTemp_Unchecked(object sender, RoutedEventArgs e)
        {
            ProcessUncheckedLogic((Guid)DelTemp.Tag);
        }

        private void DelImageCache_Checked(object sender, RoutedEventArgs e)
        {
            ProcessCheckedLogic((Guid)DelImageCache.Tag);
        }

        private void DelImageCache_Unchecked(object sender, RoutedEventArgs e)
        {
            ProcessUncheckedLogic((Guid)DelImageCache.Tag);
        }

        private void DelBin_Checked(object sender, RoutedEventArgs e)
        {
            ProcessCheckedLogic((Guid)DelBin.Tag);
        }

        private void DelBin_Unchecked(object sender, RoutedEventArgs e)
        {
            ProcessUncheckedLogic((Guid)DelBin.Tag);
        }

        private void DelDumps_Checked(object sender, RoutedEventArgs e)
        {
            ProcessCheckedLogic((Guid)DelDumps.Tag);
        }

        private void DelDumps_Unchecked(object sender, RoutedEventArgs e)
        {
            ProcessUncheckedLogic((Guid)DelDumps.Tag);
        }

        private void DelChkDisk_Checked(object sender, RoutedEventArgs e)
        {
            ProcessCheckedLogic((Guid)DelChkDisk.Tag);
        }

        private void DelChkDisk_Unchecked(object sender, RoutedEventArgs e)
        {
            ProcessUncheckedLogic((Guid)DelChkDisk.Tag);
        }

        private void DelFTP_Checked(object sender, RoutedEventArgs e)
        {
            ProcessCheckedLogic((Guid)DelFTP.Tag);
        }

        private void DelFTP_Unchecked(object sender, RoutedEventArgs e)
        {
            ProcessUncheckedLogic((Guid)DelFTP.Tag);
        }

        private void DelAdobe_Checked(object sender, RoutedEventArgs e)
        {
            ProcessCheckedLogic((Guid)DelAdobe.Tag);
        }

        private void DelAdobe_Unchecked(object sender, RoutedEventArgs e)
        {
            ProcessUncheckedLogic((Guid)DelAdobe.Tag);
        }

        private void CheckAll_Click(object sender, RoutedEventArgs e)
		{
            CheckAll.Visibility = Visibility.Hidden;
            UncheckAll.Visibility = Visibility.Visible;
            // Each box that changes to true raises its Checked handler, which adds its Guid
            // through ProcessCheckedLogic. Boxes that are already checked raise nothing.
            DelShortcuts.IsChecked = true;
            DelTemp.IsChecked = true;
            DelImageCache.IsChecked = true;
            DelBin.IsChecked = true;
            DelDumps.IsChecked = true;
            DelChkDisk.IsChecked = true;
            DelFTP.IsChecked = true;
            DelAdobe.IsChecked = true;
            // Set last, so one deselect-all click right after Select all clears everything.
            UnCheckAll = true;
        }

        private void UncheckAll_Click(object sender, RoutedEventArgs e)
        {
            // When the flag is false, a click only arms it, so a second click is needed to clear.
            // This happens after a page load.
            if (UnCheckAll == false)
            {
                UnCheckAll = true;
            }
            else if (UnCheckAll)
            {
                // clear selection list
                DelShortcuts.IsChecked = false;
                // Each change to false raises Unchecked, and ProcessUncheckedLogic removes that
                // Guid and sets UnCheckAll back to false. Boxes already unchecked raise nothing.
                DelTemp.IsChecked = false;
                DelImageCache.IsChecked = false;
                DelBin.IsChecked = false;
                DelDumps.IsChecked = false;
                DelChkDisk.IsChecked = false;
                DelFTP.IsChecked = false;
                DelAdobe.IsChecked = false;
                // Display the Select all Button
                CheckAll.Visibility = Visibility.Visible;
                UncheckAll.Visibility = Visibility.Hidden;
                // Clears any Guid the Unchecked events did not remove, so Next is disabled even if
                // the list and the boxes had drifted apart.
                selectedActions.Clear();
                Helper.DisableNextButton();
                if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
            }
        }
        #endregion
    }
}
