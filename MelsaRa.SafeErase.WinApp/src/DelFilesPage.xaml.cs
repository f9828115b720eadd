/*
 * Collects files and folders to erase in a WPF page, from a file dialog, a folder dialog or
 * drag-and-drop. Each of these inputs disables the buttons and list, shows progress and starts a
 * BackgroundWorker, passing either the dialog or the dropped path array as its argument. On
 * completion DataToUI is queued on the dispatcher to re-enable the controls. Rows live in a
 * FilesCollectionViewModel that serves as DataContext. ApplyChanges turns each row into a full
 * path, hands the paths to DeleteFilesFoldersTask, and registers or unregisters that task in
 * TasksToExecute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.SafeErase.Function.Browser.Filesystem;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.UI.Controls.Support;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.SafeErase.WinApp
{
	public partial class DelFilesPage : Page
	{
		private readonly FilesCollectionViewModel model;

		public static int HelpTopicId => 201;

		public DelFilesPage()
		{
			InitializeComponent();
			model = new FilesCollectionViewModel();
			// The view model becomes the DataContext so the page's bindings see its Files
			// collection.
			DataContext = this.model;
			// Required for CancelAsync in cancelBGWorker; BackgroundWorker throws
			// InvalidOperationException on CancelAsync when cancellation is not supported.
			backgroundWorker.WorkerSupportsCancellation = true;
			backgroundWorker.DoWork += backgroundWorker_DoWork;
			backgroundWorker.RunWorkerCompleted += backgroundWorker_RunWorkerCompleted;
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			using (new WaitCursor())
			{
				try
				{
					string text = StringHelper.CreateExplanation(Strings.DescFiles, new string[]
					{
						Strings.DescChooseMethod,
						Strings.DescChooseMethodOrGoBack
					});
					// When started from the file shredder, a fixed description replaces the
					// composed one.
					if (CommandLineArgs.StartedFromFileShredder)
					{
						text = Strings.DescFileshredder;
					}
					else
					{
						text = StringHelper.CreateExplanation(Strings.DescFiles, new string[]
						{
							Strings.DescChooseMethod,
							Strings.DescChooseMethodOrGoBack
						});
					}
					if (MainWindow.Instance != null)
					{
						MainWindow.Instance.ToolbarControl.SetBackButton(true);
						MainWindow.Instance.ToolbarControl.Title = Strings.Del_files;
						MainWindow.Instance.ToolbarControl.Explanation = text;
						MainWindow.Instance.ToolbarControl.ShowTools = false;
					}

					// The drop area is hidden once the list already holds entries.
					if (model.Files.Count != 0) DragDropPanel.Visibility = Visibility.Collapsed;
				}
				catch (ArgumentOutOfRangeException) { }
			}
		}

		public bool ApplyChanges()
		{
			using (new WaitCursor())
			{
				// Cleared first so the task reflects only the current list.
				DeleteFilesFoldersTask.Instance?.ClearSelectedObjects();
				List<string> filepaths = new List<string>();
				foreach (var file in model.Files)
				{
					// Joins folder and name with a backslash; for example "C:\Data" and "a.txt"
					// give "C:\Data\a.txt".
					var path = file.FileSystemObjectPath + @"\" + file.FileSystemObjectName;
					filepaths.Add(path);
				}
				if(filepaths.Count > 0)DeleteFilesFoldersTask.Instance?.AddObjectNamesToSelectedObjects(filepaths.ToArray(), true);

				// If the task is not accepted, its selection is cleared and the page reports
				// failure; an empty selection removes the task instead.
				if (DeleteFilesFoldersTask.Instance?.UserSelectedEraseTargets?.Count > 0)
				{
					if (!TasksToExecute.Add(DeleteFilesFoldersTask.Instance))
					{
						DeleteFilesFoldersTask.Instance?.ClearSelectedObjects();
						return false;
					}
				}
				else if (DeleteFilesFoldersTask.Instance?.UserSelectedEraseTargets?.Count == 0)
				{
					TasksToExecute.Remove(DeleteFilesFoldersTask.Instance);
				}

				if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
				// The drop area is shown again after the paths have been handed to the task.
				DragDropPanel.Visibility = Visibility.Visible;

			}

			return true;
		}

		private void StackPanel_Drop(object sender, DragEventArgs e)
		{
			// Drops without file data are ignored.
			if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
			var filepath = (string[])e.Data.GetData(DataFormats.FileDrop);

			// Input stays disabled until DataToUI runs after the background job completes.
			this.AddFileButton.IsEnabled = false;
			this.AddFolderButton.IsEnabled = false;
			this.RemoveFileButton.IsEnabled = false;
			this.FilesList.IsEnabled = false;

			if (CustomProgress.customProgress != null)
				CustomProgress.customProgress.Visibility = Visibility.Visible;

			Progressparent.Visibility = Visibility.Visible;
			Helper.DisableNextButton();

			// If a job is already running, the method returns with the controls disabled and
			// progress shown, and relies on that job's completion to restore them.
			if (backgroundWorker.IsBusy) return;

			DragDropPanel.Visibility = Visibility.Collapsed;
			if (!backgroundWorker.IsBusy)
				backgroundWorker.RunWorkerAsync(filepath);
			if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = true;
		}

		private void AddFileButton_Click(object? sender, RoutedEventArgs? e)
		{
			var ofnFileDialog = new Microsoft.Win32.OpenFileDialog
			{
				Multiselect = true,
				Title = Strings.AddFiles,
				DereferenceLinks = false
			};
			// ShowDialog returns a nullable bool, and a null result counts as cancel here.
			bool result = ofnFileDialog.ShowDialog().GetValueOrDefault();
			if (result)
			{
				this.AddFileButton.IsEnabled = false;
				this.AddFolderButton.IsEnabled = false;
				this.RemoveFileButton.IsEnabled = false;
				this.FilesList.IsEnabled = false;

				if (CustomProgress.customProgress != null)
					CustomProgress.customProgress.Visibility = Visibility.Visible;

				Progressparent.Visibility = Visibility.Visible;
				Helper.DisableNextButton();

				if (backgroundWorker.IsBusy) return;

				DragDropPanel.Visibility = Visibility.Collapsed;
				if (!backgroundWorker.IsBusy)
					backgroundWorker.RunWorkerAsync(ofnFileDialog);
				if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = true;
			}
		}

		private void AddFolderButton_Click(object? sender, RoutedEventArgs? e)
		{
			var fileDialog = new Microsoft.Win32.OpenFolderDialog
			{
				Multiselect = true,
			};
			var result = fileDialog.ShowDialog();
			// Only an explicit false stops here; a null result still starts the worker.
			if (result == false) return;

			this.AddFileButton.IsEnabled = false;
			this.AddFolderButton.IsEnabled = false;
			this.RemoveFileButton.IsEnabled = false;
			this.FilesList.IsEnabled = false;

			if (CustomProgress.customProgress != null)
				CustomProgress.customProgress.Visibility = Visibility.Visible;

			Progressparent.Visibility = Visibility.Visible;
			Helper.DisableNextButton();

			if (backgroundWorker.IsBusy) return;

			DragDropPanel.Visibility = Visibility.Collapsed;
			backgroundWorker.RunWorkerAsync(fileDialog);
			if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = true;

		}

		public void Delete()
		{
			using (new WaitCursor())
			{
				// Selected items are copied to an array first, because removing rows changes
				// SelectedItems while it would still be enumerated.
				var objs = FilesList.SelectedItems.Cast<object>().ToArray();
				foreach (FileSystemObjectDataGridViewRow item in objs.Cast<FileSystemObjectDataGridViewRow>())
				{
					model.Files.Remove(item);
				}

				// Once the list is empty, Next is disabled, the dirty flag is cleared and the drop
				// area returns.
				if (FilesList.Items.Count == 0)
				{
					Helper.DisableNextButton();
					if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
					RemoveFileButton.IsEnabled = false;

					DragDropPanel.Visibility = Visibility.Visible;
				}
			}
		}

		private void RemoveFileFolderButton_Click(object sender, RoutedEventArgs e)
		{
			using (new WaitCursor())
			{
				var objs = FilesList.SelectedItems.Cast<object>().ToArray();
				foreach (FileSystemObjectDataGridViewRow item in objs.Cast<FileSystemObjectDataGridViewRow>())
				{
					model.Files.Remove(item);
				}

				if (model.Files.Count == 0)
				{
					Helper.DisableNextButton();
					if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
					RemoveFileButton.IsEnabled = false;

					DragDropPanel.Visibility = Visibility.Visible;
				}
			}
		}

		public void SelectAll()
		{
			using (new WaitCursor())
			{
				FilesList.SelectAll();
			}
		}

		private readonly BackgroundWorker backgroundWorker = new();
		/// <summary>
		/// Cleared by DataToUI each time a background job completes.
		/// </summary>
		private readonly List<FileSystemObjectDataGridViewRow> Files = new List<FileSystemObjectDataGridViewRow>();

		/// <summary>
		/// Only requests cancellation; the running job has to observe CancellationPending for it to
		/// take effect.
		/// </summary>
		public void cancelBGWorker()
		{
			if (backgroundWorker != null)
			{
				backgroundWorker.CancelAsync();
			}
			else
			{
				if (backgroundWorker != null) backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
			}
		}

		private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// A cancelled run returns here, so DataToUI does not re-enable the controls for it.
			if (e.Cancelled) return;

			// Queues DataToUI on the page's dispatcher at Render priority.
			if (backgroundWorker != null) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(DataToUI));
		}

		private void DataToUI()
		{
			Files.Clear();


			this.AddFileButton.IsEnabled = true;
			this.AddFolderButton.IsEnabled = true;
			// Remove stays available only while rows are selected.
			this.RemoveFileButton.IsEnabled = FilesList.SelectedItems.Count > 0;
			this.FilesList.IsEnabled = true;

			if (CustomProgress.customProgress != null)
				CustomProgress.customProgress.Visibility = Visibility.Collapsed;

			Progressparent.Visibility = Visibility.Collapsed;
			Helper.EnableNextButton();
		}

		public void Next_clicked()
		{
			using (new WaitCursor())
			{
				if (ApplyChanges())
					MainWindow.Instance?._mainFrame.Navigate(new MethodChooserPage());
				else
					MainWindow.Instance?._mainFrame.Navigate(this);
			}
		}

		public void RefreshButton_Click(object sender, RoutedEventArgs e) => this.Refresh();

		private void DataGridRow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Left presses pass through to the row; right and other button presses are marked
			// handled so the row does not act on them.
			if (e.LeftButton == MouseButtonState.Pressed)
			{

			}
			else if (e.RightButton == MouseButtonState.Pressed)
			{
				e.Handled = true;
			}
			else
			{
				e.Handled = true;
			}
		}

		private void DragDropPanel_DragOver(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
			{
				// Copy shows the drop cursor for file data; other data shows the no-drop effect.
				e.Effects = System.Windows.DragDropEffects.Copy;
				e.Handled = true;
			}
			else
			{
				e.Effects = System.Windows.DragDropEffects.None;
			}
		}

		private void FilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			RemoveFileButton.IsEnabled = (FilesList.SelectedItems.Count > 0);
		}
	}
}
