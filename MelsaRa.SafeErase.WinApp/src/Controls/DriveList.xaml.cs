/*
 * Lists the machine's disks, or disks with their partitions, in a checkable grid and keeps the
 * user's selection across reloads. Loading the control starts a background worker that refreshes
 * drive data and builds a partition collection. The grid's model is then filled on the UI thread.
 * When the worker completes, the earlier selection is reapplied, taken either from the live
 * selection or from the first task marked for execution. Clicks and header checkboxes change the
 * rows' Selected flags, mark the main window dirty and enable or disable the Next button, while
 * refreshing hands the selection to the owning page and has that page reload.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.WinApp.UI.Controls.Support;
using MelsaRa.SafeErase.WinApp.Views;
using System.Linq;
using System.Collections.Generic;
using System;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.WinApp.UI.Controls.Support.Filter;
using System.Collections;
using MelsaRa.SafeErase.WinApp.Services.Migration;
using System.Windows.Threading;

namespace MelsaRa.SafeErase.WinApp.Controls
{
    public partial class DriveList : BaseFilesControl
    {
        /// <summary>
        /// Rows shown by the grid; set as DataContext in Init and filled by model.Init on the UI
        /// thread after each load.
        /// </summary>
        private readonly DiskImagePartitionCollection model = new DiskImagePartitionCollection();
        /// <summary>
        /// Runs the drive scan off the UI thread; Loaded only starts it when it is not already
        /// busy.
        /// </summary>
        private readonly BackgroundWorker backgroundWorker = new BackgroundWorker();

        /// <summary>
        /// Every construction overwrites this with the newest instance, and RunWorkerCompleted
        /// reads the live selection through it.
        /// </summary>
        public static DriveList drives;
        /// <summary>
        /// Set in Loaded before the worker starts; DoWork uses it to choose between the full
        /// partition view and the drives-only view, and to decide whether system drives are
        /// allowed.
        /// </summary>
        public bool IamDelDrives { get; private set; }
        /// <summary>
        /// Written on the worker thread by DoWork and then passed to model.Init.
        /// </summary>
        public ObservableCollection<EraseTarget> partitions {get; private set;}

        /// <summary>
        /// Selection collection received from the constructor; RefreshMe hands it to the owning
        /// page before a reload.
        /// </summary>
        private ObservableCollection<EraseTarget> SelectedDrives = null;
        /// <summary>
        /// Cleared at the end of each DoWork run.
        /// </summary>
        private bool forceReRead;

        public DriveList()
        {
            Init(false, new ObservableCollection<EraseTarget>());
        }
        public DriveList(bool _forceReRead,ObservableCollection<EraseTarget> selected)
        {
            Init(_forceReRead, selected);
        }
        /// <summary>
        /// Shared by both constructors; the parameterless one passes false and an empty selection
        /// collection.
        /// </summary>
        private void Init(bool _forceReRead,ObservableCollection<EraseTarget> selected)
        {
            drives = this;
            SelectedDrives = selected;
            forceReRead = _forceReRead;
            InitializeComponent();
            // Hands the grid and its mark-all checkbox to the base class, which can only happen
            // after InitializeComponent has created them.
            SortKeepingDataGrid = DataGrid;
            DataContext = model;

            this.MarkAllCheckBox = DataGrid_MarkAllCheckBox;

            // Handlers are attached once here, so repeated Loaded events reuse the same worker.
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += backgroundWorker_DoWork;
            backgroundWorker.RunWorkerCompleted += backgroundWorker_RunWorkerCompleted;

        }
        private void Drivelist_Loaded(object sender, RoutedEventArgs e)
        {
            // The page is recognised by the text of the main frame's content; only the
            // delete-drives page restores the unpartitioned-areas checkbox from user settings.
            if (MainWindow.Instance?._mainFrame.Content.ToString()?.Contains("DelDrivesPage") == true)
            {
                this.IamDelDrives = true;
                this.chkShowUnpartitionedAreas.IsChecked = SharedConfig.UserSettings.ShowUnpartitionedAreas;
            }
            else
                this.IamDelDrives = false;

            if (!backgroundWorker.IsBusy)
            {
                // Progress stays visible, and the checkbox and Refresh button stay disabled, until
                // RunWorkerCompleted queues them back.
                this.Progressparent.Visibility = System.Windows.Visibility.Visible;
                this.chkShowUnpartitionedAreas.IsEnabled = false;
                this.RefreshButton.IsEnabled = false;

                if (!backgroundWorker.IsBusy)
                {
                    backgroundWorker.RunWorkerAsync(forceReRead);
                }
            }
        }
        private void backgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // A dirty window means the user changed the selection, so the live selection is
            // reapplied; otherwise the targets of the first task marked for execution are. Both
            // are queued at ContextIdle, the same priority DoWork used for model.Init, so on one
            // dispatcher they run after the rows exist.
            if(MainWindow.Instance?.IsDirty == true)
            {
                Collection<EraseTarget> userSelection = drives?.SelectedDrivesAndPartitions;
                this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)(() =>  ReSelect(userSelection)));
            }
            else if (TasksToExecute.Count > 0) 
                this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)(() =>  ReSelect(TasksToExecute.MarkedForExecution[0].PredefinedAndUserEraseTargets)));

            this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)(() =>
            {
                this.Progressparent.Visibility = System.Windows.Visibility.Collapsed;
                this.chkShowUnpartitionedAreas.IsEnabled = true;
                this.RefreshButton.IsEnabled = true;
            }));
        }

        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // True everywhere except on the delete-drives page outside PE or BlueCon; for example,
            // IamDelDrives true with both flags false gives (false && true) || false = false.
            bool allowSystemDrives = ((RecoveryEnvironment.AmIPE || RecoveryEnvironment.AmIBlueCon) && IamDelDrives == true) || !IamDelDrives;

            ServiceInterface.RefreshDrives();

            // On the delete-drives page the second argument is the inverse of
            // ShowUnpartitionedAreas, so toggling that setting changes which rows come back.
            if (IamDelDrives)
                partitions = PartitionHelper.GetPartitionCollection(false, !SharedConfig.UserSettings.ShowUnpartitionedAreas, false); // Show all
            else
                partitions = PartitionHelper.GetPartitionCollection(true, true, true); // Show only drives

            // The bound model is changed through the dispatcher because DoWork runs on a worker
            // thread, and WPF lets a bound collection change only on the thread that owns it.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)(() => model.Init(partitions, allowSystemDrives)));

            forceReRead = false;
        }

        /// <summary>
        /// Clears the collection's Selected flag, then checks each row that matches a target; a
        /// null argument leaves the current selection untouched.
        /// </summary>
        internal void ReSelect(IEnumerable<EraseTarget> predefinedAndUserTargetObjects)
        {
            if (predefinedAndUserTargetObjects == null)
                return;
            this.model.Selected = false;
            try
            {
                foreach (EraseTarget item in predefinedAndUserTargetObjects)
                {
                    // A disk target selects only the first row whose DiskId matches.
                    if (item is DiskTarget dt)
                    {
                        foreach (DiskPartition part in this.model)
                        {
                            if (part == null)
                                continue;

                            if ((part.Item as DiskTarget)?.DiskId == dt.DiskId)
                            {
                                part.Selected = true;
                                break;
                            }
                        }
                        continue;
                    }
                    // A partition target needs the same DiskId and either the same RegionId or the
                    // same RegionNumber and DriveNumber; every matching row is selected, not just
                    // the first.
                    if (item is PartitionTarget pt)
                    {
                        foreach (DiskPartition part in this.model)
                        {
                            if (part == null)
                                continue;
                            if ((part.Item as PartitionTarget)?.DiskId == pt.DiskId && 
                                ((part.Item as PartitionTarget)?.RegionId == pt.RegionId ||
                                ((part.Item as PartitionTarget)?.RegionNumber == pt.RegionNumber && (part.Item as PartitionTarget)?.DriveNumber == pt.DriveNumber) )   )
                                    part.Selected = true;
                        }
                        continue;
                    }
                }
                // The header and Next button are refreshed even when nothing matched.
                this.UpdateDataGridMarkAllHeaders();
                Helper.EnableNextButton();

            }
            catch (Exception ex)
            {
               // Errors are logged and swallowed, leaving whatever rows were already selected.
               CommonUtilities.LogException(ex);
            }
        }
       

        /// <summary>
        /// Returns selected rows without duplicates, because a selected partition is left out when
        /// its parent disk is also selected. For example, disk 1 selected with its partitions A and
        /// B selected yields only disk 1, while a partition with no parent disk is included.
        /// </summary>
        public Collection<EraseTarget> SelectedDrivesAndPartitions
        {
            get
            {
                //Load user selected Drives or Partitions           
                Collection<EraseTarget> targets = new Collection<EraseTarget>();

                foreach (DiskPartition dp in model.Where(p => p.Selected == true))
                {
                    EraseTarget et = dp.Item;
                    if (et == null)
                        continue;
                    if (dp.IsDrive == true)
                        targets.Add(et);
                    else if (dp == null || dp.ParentDisk?.Selected != true)
                        targets.Add(et);
                }

                return targets;
            }
        }
        /// <summary>
        /// Only partition rows count here, even when their disk is also selected.
        /// </summary>
        public Collection<EraseTarget> SelectedPartitions
        {
            get
            {

                Collection<EraseTarget> col;
                //Load user selected Drives or Partitions 
                col = new Collection<EraseTarget>();

                foreach (var item in model.Where(p => p.IsDrive == false && p.Selected == true))
                {
                    if (item == null || item.Item == null)
                        continue;
                    col.Add(item.Item);
                }
                return col;
            }
        }

        /// <summary>
        /// A row counts as USB when IsNotBusTypeUsb is false.
        /// </summary>
        public bool USBDrivesExist
        {
            get
            {
                return model.Any(p => p.IsNotBusTypeUsb == false);
            }
        }
        public bool USBDrivesSelected
        {
            get
            {
                return model.Any(p => p.IsNotBusTypeUsb == false && p.Selected == true);
            }
        }

        /// <summary>
        /// Sets the Selected flag of every USB row without updating the Next button or headers.
        /// </summary>
        public void SelectUSBDrives(bool value)
        {
            if (model == null)
                return;
            foreach (DiskPartition dp in model.Where(p => p.IsNotBusTypeUsb == false))
                dp.Selected = value;
        }

        /// <summary>
        /// Shows progress and disables controls, then stores this control's selection on the owning
        /// page's static SelectedDrives and asks that page to reload.
        /// </summary>
        internal void RefreshMe()
        {
            this.Progressparent.Visibility = System.Windows.Visibility.Visible;
            this.chkShowUnpartitionedAreas.IsEnabled = false;
            this.RefreshButton.IsEnabled = false;

            if (this.SelectedDrives == null)
                return;
            
            //Save previous selection
            if (IamDelDrives)
            {
                DelDrivesPage.SelectedDrives = this.SelectedDrives;
                DelDrivesPage.DrivesPage?.Reload();
            }
            else
            {
                DelFreeSpacePage.SelectedDrives = this.SelectedDrives;
                DelFreeSpacePage.FreeSpacePage?.Reload();
            }

        }

        /// <summary>
        /// Any selection change marks the main window dirty, which makes RunWorkerCompleted reapply
        /// the live selection instead of the task targets; Next is enabled only while some row is
        /// selected.
        /// </summary>
        private void UpdateButtons()
        {
            if (MainWindow.Instance != null)
                MainWindow.Instance.IsDirty = true;

            if (model.AnySelected == true)
            {
                Helper.EnableNextButton();
            }
            else
            {
                Helper.DisableNextButton();
            }
        }

        /// <summary>
        /// A disk target unselects the first drive row with its DiskId, then uses a recursive call
        /// to unselect those child partitions that are system drives or destructible only offline;
        /// that recursive call takes the reference-equality path below.
        /// </summary>
        public void RemoveSelectedItems(EraseTarget item)
        {
            if (item is DiskTarget dq) // We are searching for the disk to unselect
            {
                foreach (DiskPartition part in this.model.Where(p => p.IsDrive == true))
                {
                    if (part == null)
                        continue;
                    var itemId = (part?.Item as DiskTarget)?.DiskId;
                    if (dq.DiskId != itemId)
                        continue;

                    part.Selected = false;
                    if (part.Children == null)
                        return;

                    foreach (DiskPartition child in part.Children)
                    {
                        PartitionTarget c = child.Item as PartitionTarget;
                        if (c?.IsSystemDrive == true || c?.IsOnlyDestructableOffline == true)
                            this.RemoveSelectedItems(child.Item);
                    }
                    return;
                }
                // Reached only when no drive row matched; with nothing selected, Next is disabled
                // and the dirty flag is cleared.
                if (model.AnySelected == true)
                    return;
                Helper.DisableNextButton();
                if (MainWindow.Instance != null)
                    MainWindow.Instance.IsDirty = false;
                return;
            }

            // Other targets are matched by reference, and only the first equal row is unselected.
            foreach (DiskPartition part in this.model)
            {
                if (part.Item != item)
                    continue;
                part.Selected = false;
                return;
            }
        }

        #region EventHandler

        public void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            using (new WaitCursor())
            {
                RefreshMe();
            }
        }
        public void chkShowUnpartitionedAreas_Checked(object sender, RoutedEventArgs e)
        {
            // Loaded assigns IsChecked from the same setting, which raises this event; the guard
            // keeps that assignment from triggering another reload.
            if (this.chkShowUnpartitionedAreas.IsChecked == SharedConfig.UserSettings.ShowUnpartitionedAreas)
                return;

            using (new WaitCursor())
            {
                SharedConfig.UserSettings.ShowUnpartitionedAreas = true;
                RefreshMe();
            }
        }
        public void chkShowUnpartitionedAreas_Unchecked(object sender, RoutedEventArgs e)
        {
            if (this.chkShowUnpartitionedAreas.IsChecked == SharedConfig.UserSettings.ShowUnpartitionedAreas)
                return;

            using (new WaitCursor())
            {
                SharedConfig.UserSettings.ShowUnpartitionedAreas = false;
                RefreshMe();
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5) RefreshButton_Click(sender, e);
            // Tab is swallowed so keyboard focus does not move on through Tab.
            if (e.Key == Key.Tab) e.Handled = true;
        }

        /// <summary>
        /// Passes the collection through unchanged, so no filtering applies here.
        /// </summary>
        protected override IEnumerable GetFileObjectCollection(IEnumerable fileObjectCollection)
        {
            return fileObjectCollection;
        }
        public override void UpdateDataContext()
        {
            // Acts only when the DataContext is a sequence of DiskPartition rows.
            if (DataContext == null || !(DataContext is IEnumerable<DiskPartition>))
                return;

            this.UpdateButtons();
        }

        private void DataGrid_MarkedHeader_Checked(object sender, RoutedEventArgs e)
        {

            this.MarkedHeader_Checked(sender, e);
            this.UpdateButtons();
        }
        private void DataGrid_MarkedHeader_Unchecked(object sender, RoutedEventArgs e)
        {

            this.MarkedHeader_Unchecked(sender, e);
            this.UpdateButtons();
        }

        /// <summary>
        /// Clicking a row toggles its Selected flag, so a click anywhere on the row flips its
        /// checkbox.
        /// </summary>
        private void DataGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

            if (!(DataGrid.SelectedItem is DiskPartition partition))
                return;
            partition.Selected = !partition.Selected;
            this.UpdateButtons();
            UpdateDataGridMarkAllHeaders();
        }

        /// <summary>
        /// Does not change Selected itself; it only refreshes Next and the header when a row is
        /// current.
        /// </summary>
        protected void DataGrid_SelectedCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (!(DataGrid.SelectedItem is DiskPartition))
                return;

            UpdateButtons();
            UpdateDataGridMarkAllHeaders();
        }
        #endregion
    }
}
