/*
 * Shows a WPF page where the user picks drives whose free space is to be wiped. The page hosts a
 * DriveList control and copies its selected partitions into the shared FreeSpaceWipingTask
 * instance. It then adds that task to TasksToExecute, or removes it when nothing is selected. Only
 * after that does it navigate on to the method chooser.
 */
using MelsaRa.SafeErase.WinApp.Class;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Controls;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.SafeErase.WinApp
{
	/// <summary>
	/// Interaction logic for DelFreeSpacePage.xaml
	/// </summary>
	public partial class DelFreeSpacePage : Page
	{
		#region Fields

		/// <summary>
		/// Static, so the selection outlives page instances; Reload passes it to each new
		/// DriveList.
		/// </summary>
		public static ObservableCollection<EraseTarget> SelectedDrives = new ObservableCollection<EraseTarget>();
		/// <summary>
		/// The constructor overwrites this, so it refers to the most recently constructed page.
		/// </summary>
		public static DelFreeSpacePage FreeSpacePage;

		#endregion

		#region Properties

		public static new int HelpTopicId => 206;

		#endregion

		#region Constructor

		public DelFreeSpacePage()
		{
			InitializeComponent();
			FreeSpacePage = this;
		}

		#endregion

		#region Methods

		#region Event Handlers

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			using var w = new WaitCursor();
			try
			{
			// The toolbar is only set up when a main window exists.
			if (MainWindow.Instance != null)
			{
				MainWindow.Instance.ToolbarControl.SetBackButton(true);
				MainWindow.Instance.ToolbarControl.Title = Strings.Del_free_space;
				MainWindow.Instance.ToolbarControl.Explanation = Strings.DescFreeSpace;
				MainWindow.Instance.ToolbarControl.ShowTools = false;
			}
			}
			catch (System.ArgumentOutOfRangeException)
			{ }
		}

		/// <summary>
		/// Reloads the available targets to delete in preset mode.
		/// </summary>
		public void Reload()
		{
			// IndexOf returns -1 when the current list is not in the grid; removing the old list
			// first keeps only one list in the grid.
			int drivesIndex = DrivesGrid.Children.IndexOf(DriveList.drives);
			if (drivesIndex >= 0)
				DrivesGrid.Children.RemoveAt(drivesIndex);
			DrivesGrid.Children.Add(new DriveList(true, DelFreeSpacePage.SelectedDrives));
			// The new list goes into the last row; with no row definitions it stays in row 0.
			if (DrivesGrid.RowDefinitions.Count > 0)
				Grid.SetRow(DrivesGrid.Children[DrivesGrid.Children.Count - 1], DrivesGrid.RowDefinitions.Count - 1);
		}

		public bool ApplyChanges()
		{
			using var w = new WaitCursor();
			// The task's targets are cleared first, so drives deselected since the last apply do
			// not remain.
			FreeSpaceWipingTask.Instance?.UserSelectedEraseTargets?.Clear();
			if (UserSelectedEraseTargets != null)
			{
				foreach (EraseTarget e in UserSelectedEraseTargets)
					FreeSpaceWipingTask.Instance?.UserSelectedEraseTargets?.Add(e);
			}

			if (FreeSpaceWipingTask.Instance?.UserSelectedEraseTargets?.Count > 0)
			{
				// If the task cannot be queued, its targets are emptied and false makes
				// Next_clicked stay on this page.
				if (!TasksToExecute.Add(FreeSpaceWipingTask.Instance))
				{
					FreeSpaceWipingTask.Instance.UserSelectedEraseTargets.Clear();
					return false;
				}
			}
			else if (FreeSpaceWipingTask.Instance?.UserSelectedEraseTargets?.Count == 0)
			{
				TasksToExecute.Remove(FreeSpaceWipingTask.Instance);
			}

			if (MainWindow.Instance != null)
				MainWindow.Instance.IsDirty = false;
			return true;
		}

		/// <summary>
		/// Gets the available targets from the drive list to delete in non-preset mode.
		/// </summary>
		public static Collection<EraseTarget> UserSelectedEraseTargets =>
			DriveList.drives?.SelectedPartitions;

		public void Next_clicked()
		{
			using var w = new WaitCursor();
			if (ApplyChanges())
				MainWindow.Instance?._mainFrame.Navigate(new MethodChooserPage());
			else
			{
				MainWindow.Instance?._mainFrame.Navigate(this);
			}
		}

		#region Control click handlers
		public static void RefreshButton_Click(object sender, RoutedEventArgs e)
		{
			DriveList.drives?.RefreshButton_Click(sender, e);
		}
		#endregion

		#endregion
		#endregion
	}
}
