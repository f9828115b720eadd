/*
 * Lets the user pick drives and partitions to erase in a WPF page, then turns that choice into
 * work for DiskEraseTask. Reload swaps in a fresh DriveList, which the code reaches through the
 * static DriveList.drives; ApplyChanges reads the selection from it and copies each target into
 * the task. Unless fortress or BlueCon mode is on, a selection that touches a system partition or
 * an offline-only partition is rejected. The task is then added to or removed from TasksToExecute,
 * and Next_clicked uses the result to move on to method choice or stay here.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.UI;
using MelsaRa.SafeErase.WinApp.UI.Controls.Support;
using MelsaRa.Shared.Lib.Base.Native;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.SafeErase.WinApp.Controls;

namespace MelsaRa.SafeErase.WinApp
{
	public partial class DelDrivesPage : Page
	{
		public static int HelpTopicId => 203;

		public DelDrivesPage()
		{
			InitializeComponent();
			// Publishes the most recently constructed page through the static DrivesPage field.
			DrivesPage = this;
		}

		/// <summary>
		/// Set true at the start of every ApplyChanges call and false when that call rejects a
		/// selection.
		/// </summary>
		public static bool checkOnce = false;

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			using (new WaitCursor())
			{
				try
				{
					if (MainWindow.Instance != null)
					{
						MainWindow.Instance.ToolbarControl.SetBackButton(true);
						MainWindow.Instance.ToolbarControl.Title = Strings.Page_DelDrives_Title;
						// Combines the page description with the two hint strings into the toolbar
						// text.
						string text = StringHelper.CreateExplanation(Strings.Page_DelDrives_Description, new string[] { Strings.DescChooseMethod, Strings.DescChooseMethodOrGoBack });
						MainWindow.Instance.ToolbarControl.Explanation = text;
						MainWindow.Instance.ToolbarControl.ShowTools = false;
					}
				}
				catch (ArgumentOutOfRangeException) { }
			}
		}

		public void Reload()
		{
			// IndexOf gives -1 when the current DriveList is not a child of this grid, so nothing
			// is removed then.
			int num = DrivesGrid.Children.IndexOf(MelsaRa.SafeErase.WinApp.Controls.DriveList.drives);
			if (num >= 0) DrivesGrid.Children.RemoveAt(num);

			// The new list is built around the shared SelectedDrives collection and placed in the
			// grid's last row.
			DriveList value = new DriveList(true, SelectedDrives);
			DrivesGrid.Children.Add(value);
			if (DrivesGrid.RowDefinitions.Count > 0) Grid.SetRow(value, DrivesGrid.RowDefinitions.Count - 1);
		}

		public bool ApplyChanges()
		{
			checkOnce = true;

			// Cleared first so the task holds only what this pass adds.
			DiskEraseTask.Instance?.ClearSelectedObjects();

			if (UserSelectedEraseTargets != null)
			{
				foreach (EraseTarget eraseTarget in UserSelectedEraseTargets)
				{
					// The system-partition guard is skipped entirely in fortress or BlueCon mode.
					if (checkOnce && !SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon)
					{
						DiskTarget diskTarget = eraseTarget as DiskTarget;
						ObservableCollection<EraseTarget>? partitions;
						// A whole disk is rejected if any listed partition with the same DiskId is
						// the system drive or can only be destroyed offline.
						if (diskTarget != null)
						{
							partitions = DriveList.drives?.partitions;
							if (partitions != null)
							{
								foreach (EraseTarget item in partitions)
								{
									PartitionTarget partitionTarget = item as PartitionTarget;
									if (partitionTarget != null && (partitionTarget.IsSystemDrive || partitionTarget.IsOnlyDestructableOffline) && partitionTarget.DiskId == diskTarget.DiskId)
									{
										checkOnce = false;
										return false;
									}
								}
							}
						}
						else
						{
							// A single partition is rejected when it is itself such a partition;
							// targets added earlier in the loop stay in the task.
							PartitionTarget partitionTarget2 = eraseTarget as PartitionTarget;
							if (partitionTarget2 != null && (partitionTarget2.IsSystemDrive || partitionTarget2.IsOnlyDestructableOffline))
							{
								checkOnce = false;
								return false;
							}
						}
					}
					DiskEraseTask.Instance?.UserSelectedEraseTargets?.Add(eraseTarget);
				}
			}

			// When the instance or its collection is null, both comparisons are false and neither
			// branch runs.
			if (DiskEraseTask.Instance?.UserSelectedEraseTargets?.Count > 0)
			{
				// If TasksToExecute refuses the task, the selection is dropped and the caller
				// stays on this page.
				if (DiskEraseTask.Instance != null && !TasksToExecute.Add(DiskEraseTask.Instance))
				{
					DiskEraseTask.Instance?.ClearSelectedObjects();
					return false;
				}
			}
			else if (DiskEraseTask.Instance?.UserSelectedEraseTargets?.Count == 0)
			{
				if (DiskEraseTask.Instance != null) TasksToExecute.Remove(DiskEraseTask.Instance);
			}

			if (MainWindow.Instance != null)
			{
				MainWindow.Instance.IsDirty = false;
			}

			return true;
		}

		public static System.Collections.ObjectModel.Collection<EraseTarget> UserSelectedEraseTargets => DriveList.drives?.SelectedDrivesAndPartitions;

		public static ObservableCollection<EraseTarget> SelectedDrives = new ObservableCollection<EraseTarget>();

		public void Next_clicked()
		{
			// A failed apply navigates to this same page, so the user keeps the current selection
			// screen.
			if (ApplyChanges())
				MainWindow.Instance?._mainFrame.Navigate(new MethodChooserPage());
			else
				MainWindow.Instance?._mainFrame.Navigate(this);
		}

		public void RefreshButton_Click(object sender, RoutedEventArgs e)
		{
			this.Refresh();
			DriveList.drives?.RefreshButton_Click(sender,e);
		}

		public static DelDrivesPage? DrivesPage;
	}
}
