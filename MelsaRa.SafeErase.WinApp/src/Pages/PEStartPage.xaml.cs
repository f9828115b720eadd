/*
 * Drives the start page of the erase flow. On load it reads the erase method named in the user
 * settings, shows that method's name, cycles and description, and starts a background worker. The
 * worker sums the sizes of the first marked task's targets, leaving out removable, network and
 * bus-less drives, and writes the size label. It then estimates the run time, and only when bytes
 * times cycles exceeds 1,000,000,000 does it time a test write on one of the collected drives.
 * Other handlers navigate to LastPage, set its shutdown flag, list the marked objects, or confirm
 * and run a WinPE shutdown.
 */
using MelsaRa.SafeErase.FunctionNative;
using MelsaRa.SafeErase.FunctionNano;
using MelsaRa.SafeErase.FunctionNano.Configuration;
using MelsaRa.SafeErase.FunctionNano.Constants;
using MelsaRa.SafeErase.Resources.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace MelsaRa.SafeErase.WinApp.Pages
{
    /// <summary>
    /// Interaction logic for PEStartPage.xaml
    /// </summary>
    public partial class PEStartPage
    {
        public static int HelpTopicId { get { return 214; } }

        /// <summary>
        /// The worker fills this with the summed byte count of the targets; it stays 0 until the
        /// worker has run.
        /// </summary>
        public long ToDeleteAmountInByte = 0;
        private readonly BackgroundWorker backgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Pass count of the selected method. It is set in Page_Loaded before the worker starts and
        /// is multiplied into both the threshold check and the time estimate.
        /// </summary>
        private int Cycles;

        public PEStartPage()
        {
            this.InitializeComponent();

            this.backgroundWorker.WorkerSupportsCancellation = true;
            this.backgroundWorker.DoWork += new DoWorkEventHandler(this.backgroundWorker_DoWork);

            this.ToDeleteAmountInByte = 0;

        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MainWindow.Instance != null)
                {
                    MainWindow.Instance.ToolbarControl.SetBackButton(true);
                    MainWindow.Instance.ToolbarControl.Title = Strings.PEPage;
                    MainWindow.Instance.ToolbarControl.Explanation =
                        Strings.DescMethods;
                    MainWindow.Instance.ToolbarControl.ShowTools = false;
                }

                this.BackButton.Visibility = Visibility.Collapsed;
                this.AbortButton.Visibility = Visibility.Visible;
            }
            catch (ArgumentOutOfRangeException)
            {

            }
            NativeMethods.ESafeEraseMethode selectedErasureMethode;
            try
            {
                // A missing or unknown method name in the settings makes Enum.Parse throw, so the
                // catch falls back to EsemCryptoRandD.
                selectedErasureMethode = (NativeMethods.ESafeEraseMethode)Enum.Parse(typeof(NativeMethods.ESafeEraseMethode), SharedConfig.UserSettings.MethodForPE);
            }
            catch
            {
                selectedErasureMethode = NativeMethods.ESafeEraseMethode.EsemCryptoRandD;
            }

            this.MethodName.Text = new TMethod(selectedErasureMethode).Name;
            this.MethodTB.Text = new TMethod(selectedErasureMethode).CyclesText;
            this.MethodDescription.Text = new TMethod(selectedErasureMethode).Description;

            this.Cycles = new TMethod(selectedErasureMethode).Cycles;


            this.estTimeTB.Text = Strings.CalculatingEstimatedTime;
            // If an earlier run is still busy, it is only asked to cancel and this load starts no
            // new run; that earlier run still posts its own estimate.
            if (!this.backgroundWorker.IsBusy)
            {
                this.backgroundWorker.RunWorkerAsync();
            }
            else
            {
                this.backgroundWorker.CancelAsync();
            }

            // The delete button is enabled at once, without waiting for the estimate.
            this.DelNowButton.IsEnabled = true;
        }

        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            decimal dataVolume;

            // zu löschender Speicher ermitteln.
            dataVolume = 0;
            List<string> Directories = new List<string>();
            // Collects the mount names of drives that sit on a bus, are neither removable nor
            // network and have a non-empty name; these are the candidate locations for the timing
            // test below.
            foreach (XmlFileSystemObject partition in PartitionModel.GetPartitionCollection(false, !SharedConfig.UserSettings.ShowUnpartitionedAreas))
            {
                if (partition.ObjectType == XmlFileSystemObjectType.Drive && partition.BusType != XmlBusType.None && partition.DiskType != XmlDiskType.RemovableMedia && partition.DiskType != XmlDiskType.Network && partition.ObjectMnemonicName != string.Empty)
                {
                    Directories.Add(partition.ObjectMnemonicName);
                }
            }

            // Only the first marked task is read, so MarkedForExecution must not be empty when the
            // worker runs.
            foreach (XmlFileSystemObject drive in TasksToExecute.MarkedForExecution[0].PredefinedAndUserTargetObjects)
            {
                if (drive.BusType != XmlBusType.None && drive.DiskType != XmlDiskType.RemovableMedia && drive.DiskType != XmlDiskType.Network)
                    dataVolume += drive.Size;
            }

            // The cast to long drops any fractional part of the decimal sum.
            this.ToDeleteAmountInByte = (long)dataVolume;

            if (SharedConfig.UserSettings.TotalErase)
            {
                // The size is rounded up to whole GB, so a value that ConvertSize turns into 12.3
                // is shown as 13 GB.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                    this.ToDeleteTB.Text = Strings.TotalEraseTaskName + " (" + (Math.Ceiling(Helper.ConvertSize((double)dataVolume, "GB"))) + " GB)"));
            }
            else
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                    this.ToDeleteTB.Text = TasksToExecute.MarkedForExecution[0].Name + " (" + (Math.Ceiling(Helper.ConvertSize((double)dataVolume, "GB"))) + " GB)"));

                
            }

            // The threshold applies to bytes times passes. For example, 400,000,000 bytes with 3
            // cycles gives 1,200,000,000 and takes the timing branch, while 2 cycles give
            // 800,000,000 and take the fixed short estimate.
            if (this.ToDeleteAmountInByte * (Cycles) > 1000000000)
            {
                var targetToBenchmark = Path.GetTempFileName();
                long calculated = -1;

                // Tries each collected drive in order and stops at the first result other than -1,
                // which the loop treats as a failed measurement.
                foreach (var item in Directories)
                {
                    calculated = ServiceInterface.GetMillisecondsForGigabyteDeletion(Path.Combine(item, "temp.dat"));
                    if (calculated != -1)
                        break;
                }

                // Still -1 here means no drive could be timed, which includes an empty drive list;
                // the estimate label then shows the failure text.
                if (calculated == (-1))
                {
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                        this.estTimeTB.Text = Strings.CalculatingEstimatedTimeFailed));
                    return;
                }

                // The estimate is the size in GB times the cycles times the milliseconds per GB.
                // For example, 2 GB with 3 cycles at 10,000 ms gives 60,000 ms, which falls into
                // the minutes branch as 1 minute and 0 seconds.
                TimeSpan time = TimeSpan.FromMilliseconds(Helper.ConvertSize(this.ToDeleteAmountInByte, "GB") * (Cycles) * calculated);

                string readableTime;
                // Only the two largest units from days down are shown; below one second the value
                // is shown as 1 second, not 0.
                if (time.Days != 0)
                {
                    readableTime = time.Days.ToString() + " " + Strings.Days + " " + time.Hours + " " + Strings.Hours + " ";
                }
                else if (time.Hours != 0)
                {
                    readableTime = time.Hours.ToString() + " " + Strings.Hours + " " + time.Minutes + " " + Strings.Minutes + " ";
                }
                else if (time.Minutes != 0)
                {
                    readableTime = time.Minutes.ToString() + " " + Strings.Minutes + " " + time.Seconds + " " + Strings.Seconds + " ";
                }
                else
                {
                    readableTime = (time.Seconds > 0 ? time.Seconds : 1).ToString() + " " + Strings.Seconds + " ";
                }

                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                    this.estTimeTB.Text = Strings.estTime + " " + readableTime));
            }
            else
            {
                // Below the threshold nothing is measured: the estimate is one minute per cycle,
                // prefixed with LessThan, and the singular word is used only for exactly one
                // cycle.
                TimeSpan time = TimeSpan.FromMinutes(Cycles);
                var readableTime = time.Minutes.ToString() + " " + (Cycles == 1 ? Strings.Minute : Strings.Minutes);

                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                    this.estTimeTB.Text = Strings.LessThan + readableTime));
            }
        }

        public void DelNowButton_Click()
        {
            // Navigation alone; this page starts no erasure itself.
            MainWindow.Instance?._mainFrame.Navigate(new LastPage());
        }

        private void chkOptions_Checked(object sender, RoutedEventArgs e)
        {
            // The flag is a static field on LastPage, so its value carries over to the LastPage
            // instance created by the delete button.
            LastPage._automaticlShutdownAfterExecution = true;
        }

        private void chkOptions_Unchecked(object sender, RoutedEventArgs e)
        {
            LastPage._automaticlShutdownAfterExecution = false;
        }

        /// <summary>
        /// Asks for confirmation. On yes, it runs wpeutil shutdown, waits for it to exit, closes
        /// the main window and returns true; otherwise it returns false without shutting down.
        /// </summary>
        public static bool Stop()
        {
            var customMessageWindow = new CustomMessageWindow(Strings.ShutDownNowQuestion, false, true);
            customMessageWindow.ShowDialog();

            if (customMessageWindow.DialogResult == true)
            {
                var Proc = Process.Start("wpeutil.exe", "shutdown");
                Proc?.WaitForExit();

                MainWindow.Instance?.CloseMainWindow(true);
            }
            else
                return false;

            return true;
        }

        private void ShowDeletionList_Click(object sender, RoutedEventArgs e)
        {
            new MarkedForDeletionDialog().ShowDialog();
        }
    }
}
