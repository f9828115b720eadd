/*
 * Runs the confirmation page for erasing every disk. The constructor builds a six-character code
 * that the user must retype, and Next is enabled only while the typed text matches it. On load the
 * page sets the main window toolbar and shows a check-box that keeps the shared drive list's USB
 * selection in sync. Next_clicked makes the disk erase task the only task, points it at the hard
 * disk partitions, then lets ApplyChanges decide whether to move on to the method chooser or stay
 * here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.WinApp.Controls;
using MelsaRa.SafeErase.WinApp.Services.Migration;
using MelsaRa.SafeErase.WinApp.UI.Controls.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using Resources = MelsaRa.SafeErase.Resources.Properties.Strings;

namespace MelsaRa.SafeErase.WinApp
{
    public partial class TotalErasePage
    {
        public static bool checkOnce = false;
        private bool USBExists;
        public static TotalErasePage TotalEraseP;
        public static bool _isTotalErase = true;
        
        public static int HelpTopicId { get { return 212; } }

        private string _captcha;
        
        /// <summary>
        /// The comparison is case-sensitive, so the typed letters must match the code's upper-case
        /// letters exactly.
        /// </summary>
        private bool IsCaptchaValid { get { return (String.Compare(CaptchaCode.Text, CaptchaInput.Text, false) == 0); } }

        /// <summary>
        /// True only while the page itself sets chkDelExternal.IsChecked, so the Checked and
        /// Unchecked handlers do not write that change back into the drive list.
        /// </summary>
        private bool UpdateDelExternal = false;

        public TotalErasePage()
        {
            InitializeComponent();
            TotalEraseP = this;

            //new antibot captcha method:
            Random random = new Random();
            // Four digits from 1000 to 9998; the two letters are then put at index 1 and index 3.
            // For example, "4821" with "QK" becomes "4Q821" and then "4Q8K21".
            _captcha = random.Next(1000, 9999).ToString();
            string randomLetters = RandomString(2);
            _captcha = _captcha.Insert(1, randomLetters.Substring(0, 1));
            _captcha = _captcha.Insert(3, randomLetters.Substring(1, 1));
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            using (new WaitCursor())
            {
                try
                {
                    if (MainWindow.Instance != null)
                    {
                        MainWindow.Instance?.ToolbarControl.SetBackButton(true);
                        MainWindow.Instance!.ToolbarControl.Title = Resources.Page_TotalErase_Title;
                        // Set the sunbar explanation
                        string explanation = StringHelper.CreateExplanation(Resources.Page_TotalErase_Description);
                        MainWindow.Instance.ToolbarControl.Explanation = explanation;
                        MainWindow.Instance.ToolbarControl.ShowTools = false;
                    }

                    //new captcha antibot validation:
                    CaptchaCode.Text = _captcha;
                    
                    // Allow the user to include/exclude the external USB drives. 
                    // Shows the check-box to include/exclude only if there are any USB drives. 
                    USBExists = false;
                    // A null drive list counts as having no USB drives.
                    if (DriveList.drives?.USBDrivesExist ?? false)
                    {
                        USBExists = true;
                        chkDelExternal.Visibility = Visibility.Visible;
                        chkDelExternal.IsEnabled = true;
                        // The flag stays raised around the IsChecked assignment so that copying
                        // the drive list's USB selection into the box does not re-select the
                        // drives.
                        UpdateDelExternal = true;
                        chkDelExternal.IsChecked = DriveList.drives?.USBDrivesSelected;
                        UpdateDelExternal = false;
                    }

                    // For total erase the box is shown even when no USB drive was found, but it is
                    // enabled here only in the branch above.
                    if (_isTotalErase) chkDelExternal.Visibility = Visibility.Visible;
                }
                catch (ArgumentOutOfRangeException)
                {
                    // When clicking on the TotalErase button in the licence nag screen, the above code will fail. No known side effects have been noted.
                }
            }
        }

        private static string RandomString(int size)
        {
            StringBuilder builder = new StringBuilder();
            Random random = new Random();
            for (int i = 0; i < size; i++)
            {
                // Math.Floor of 26 times a value in [0,1), plus 65, gives a code from 65 to 90,
                // which is 'A' to 'Z'.
                char ch = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * random.NextDouble() + 65)));
                builder.Append(ch);
            }
            return builder.ToString().ToUpper();
        }

        public void Reload()
        {}

        public bool ApplyChanges()
        {
            // A report is planned only when USB drives are not marked for erasure, since they are
            // where the report would go.
            if (DiskEraseTask.Instance != null)
                DiskEraseTask.Instance.SaveTotalEraseReport = chkDelExternal.IsChecked == false;

            // Show a warning if there is no destination to save the report.
            if (chkDelExternal.IsChecked == true || !USBExists)
            {
                if (MessageBoxEx.Show(!USBExists ? Resources.NoReportWarning_NoExternalDrive : Resources.NoReportWarning_USBSelectedForDeletion, Resources.Title_TotalErase, MessageBoxButton.YesNo, MessageBoxImage.Question, false) == MessageBoxResult.Yes)
                {
                    // Turn off the final report in case USB drives will not be saved.
                    if (DiskEraseTask.Instance != null) DiskEraseTask.Instance.SaveTotalEraseReport = false;
                }
                else
                {
                    // Clearing the input makes the user retype the code; Next stays disabled until
                    // the code is typed again.
                    CaptchaInput.Clear();
                    Helper.DisableNextButton();
                    return false;
                }
            }

            // Mark the changes of the page as applied
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;

            // Apply has succeeded
            return true;
        }

        //  Add to list of Tasks & UserSelecteEraseTargets
        public void Next_clicked()
        {
            if (DiskEraseTask.Instance != null)
            {
                // Clearing the list first leaves the disk erase task as the only task to run.
                TasksToExecute.Clear();
                TasksToExecute.Add(DiskEraseTask.Instance);
                
                List<DiskTarget> hddPartitions = PartitionHelper.GetPartitionCollection(false, false, false).OfType<DiskTarget>().ToList();
                
                // The targets are set on the task that BaseTask.AllTasks holds under the same Id,
                // not directly on DiskEraseTask.Instance.
                BaseTask realTask = BaseTask.AllTasks[DiskEraseTask.Instance.Id];
                Collection<EraseTarget> hddTargets = new Collection<EraseTarget> ();
                foreach (DiskTarget target in hddPartitions)
                    hddTargets.Add(target);
                
                realTask.UserSelectedEraseTargets = hddTargets;
            }
            
            // ApplyChanges runs after the targets are set, so a refusal keeps the page open with
            // the task list already filled.
            if (ApplyChanges())
            {
                MainWindow.Instance?._mainFrame.Navigate(new MethodChooserPage());
            }
            else
            {
                // Stay on this page if the changes could not be applied
                MainWindow.Instance?._mainFrame.Navigate(this);
            }
        }
        
        #region Events

        private void chkDelExternal_Checked(object sender, RoutedEventArgs e)
        {
            // The user's change selects the USB drives in the shared drive list, unless the page
            // is setting the box itself.
            if (!UpdateDelExternal) DriveList.drives?.SelectUSBDrives(true); 
        }

        private void chkDelExternal_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!UpdateDelExternal) DriveList.drives?.SelectUSBDrives(false);
        }

        private void CaptchaInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This runs on every keystroke, so Next is disabled again as soon as the text stops
            // matching.
            if (IsCaptchaValid) Helper.EnableNextButton(); 
            else Helper.DisableNextButton();
        }

        #endregion
    }
}
