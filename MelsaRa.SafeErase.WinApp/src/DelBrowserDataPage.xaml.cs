/*
 * Lets the user pick installed browsers and categories of browser data to erase, and turns those
 * picks into tasks to run. On load, ShowToDeleteBrowser groups the child tasks of
 * DeleteInternetFilesTask by program name and version, then shows, labels or disables the Chrome,
 * Firefox and Edge checkboxes. Each category checkbox's Checked and Unchecked handlers add or
 * remove fixed task GUIDs in selectedActions for every browser box that is ticked and enabled.
 * Browser_CheckedChanged rebuilds that set when a browser box changes. On Next, ApplyChanges
 * copies the matching child tasks into TasksToExecute before the method chooser page opens.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.SafeErase.Function.Browser;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Services.Migration;
using MelsaRa.SafeErase.WinApp.UI.Controls.Support;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.SafeErase.WinApp;

/// <summary>
///     Interaction logic for DelBrowserDataPage.xaml
/// </summary>
public partial class DelBrowserDataPage : Page
{
    /// <summary>
    /// One browser group found among the child tasks. It is used as a dictionary key, so two groups
    /// count as equal when all three fields match.
    /// </summary>
    private struct Browser
    {
        public string Name;
        public string DisplayVersion;
        public bool InstalledProgramMajorVersionIsSupported;
    }

    /// <summary>
    /// Holds the most recently constructed instance, assigned in the constructor.
    /// </summary>
    public static DelBrowserDataPage page;
    public static int HelpTopicId => 202;

    /// <summary>
    /// GUIDs of the child tasks the user has picked. The category handlers fill it, and
    /// ApplyChanges reads it to choose which child tasks to queue.
    /// </summary>
    private readonly Collection<Guid> selectedActions = new();

    public string notSupportedWarning;
    /// <summary>
    /// Arms UncheckAll_Click. It must be true for a click to clear the boxes. CheckAll_Click sets
    /// it, and every category Unchecked handler resets it.
    /// </summary>
    private bool UnCheckAll;

    public DelBrowserDataPage()
    {
        page = this;
        InitializeComponent();
        selectedActions.Clear();
    }

    /// <summary>
    /// Sets up the toolbar, fills the browser checkboxes, then clears any tasks left over from an
    /// earlier visit to this page.
    /// </summary>
    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        using (new WaitCursor())
        {
            try
            {
                // The toolbar is only updated when the main window exists, so the page can still
                // load its own controls without it.
                if (MainWindow.Instance != null)
                {
                    MainWindow.Instance.ToolbarControl.SetBackButton(true);
                    MainWindow.Instance.ToolbarControl.Title = Strings.Del_Browserdata;

                    var explanation = StringHelper.CreateExplanation(Strings.DescBrowser,
                        Strings.DescBrowser1,
                        Strings.DescBrowser2,
                        Strings.DescChooseMethod + Strings.DescChooseMethodOrGoBack);

                    MainWindow.Instance.ToolbarControl.Explanation = explanation;
                    MainWindow.Instance.ToolbarControl.ShowTools = false;
                }

                ToDeleteBrowser.Text = Strings.ToDeleteBrowser;
                ToDeleteObjects.Text = Strings.ToDeleteObjects;

                // Runs while TasksToExecute still holds tasks from a previous visit. Its checkbox
                // code reloads the saved settings only when that list is empty or the window is
                // dirty, so returning to the page keeps the user's earlier ticks.
                ShowToDeleteBrowser();
            }
            catch (ArgumentOutOfRangeException)
            {
            }

            // ApplyChanges appends to TasksToExecute without clearing it. Emptying the list here
            // keeps a later Next from queuing the same tasks twice, and marking the window dirty
            // records that the selection must be collected again.
            if (TasksToExecute.Count != 0)
            {
                if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = true;
                TasksToExecute.Clear();
            }
        }
    }

    //Check which browser are installed on the machine and show them on the UI
    private void ShowToDeleteBrowser()
    {
        // Child tasks are read in order, and a group ends whenever a task's program name or
        // display version differs from the previous task's. For example, tasks named A, A, B give
        // two groups: A with two tasks and B with one.
        var deleteInternetFilesTasksList = DeleteInternetFilesTask.Instance?.ChildTasks;
        // Starts as an empty placeholder. Because its name is empty, the first task does not flush
        // it into the dictionary as a group.
        Browser currentBrowser = new() { Name = string.Empty, DisplayVersion = string.Empty, InstalledProgramMajorVersionIsSupported = false};
        var browsers = new System.Collections.Generic.Dictionary<Browser, System.Collections.Generic.List<BaseTask>>();
        System.Collections.Generic.List<BaseTask> actions = new();

        if (deleteInternetFilesTasksList != null)
        {
            foreach (var action in deleteInternetFilesTasksList)
            {
                if (action == null) continue;
                // The null-conditional result is nullable, so a task with a null ProgramName gives
                // null, and "null == true" makes newBrowser false. A different, non-null name
                // gives false from Equals, which the negation turns into true.
                var newBrowser = !action.ProgramName?.Equals(currentBrowser.Name) == true;
                var newVersion = !action.DisplayProgramVersion.Equals(currentBrowser.DisplayVersion);
                // Closes the group built so far under its key, then starts a new task list for the
                // task being read.
                if ((newBrowser || newVersion) && currentBrowser.Name != string.Empty)
                {
                    // The struct is copied into the dictionary here. Changing currentBrowser
                    // afterwards does not alter the stored key.
                    browsers.Add(currentBrowser, actions);
                    actions = new System.Collections.Generic.List<BaseTask>();
                }

                // The group's fields always come from its latest task, so the support flag stored
                // for a group is the one on its last task.
                currentBrowser.DisplayVersion = action.DisplayProgramVersion;
                currentBrowser.Name = action.ProgramName ?? string.Empty;
                currentBrowser.InstalledProgramMajorVersionIsSupported = action.InstalledProgramMajorVersionIsSupported;

                // Only tasks for a supported major version are kept. An unsupported group ends up
                // with an empty task list but is still shown.
                if (currentBrowser.InstalledProgramMajorVersionIsSupported)
                    actions.Add(action);
            }
        }

        // Adds the last open group. When there are no child tasks, this adds the placeholder with
        // empty values and an empty list.
        browsers.Add(currentBrowser, actions);

        //manages the visualization of the checkboxes for the browsers
        foreach (var browser in browsers)
        {
            // Matching by substring lets a product name that carries extra words still select the
            // Chrome box. Its tick comes from the user settings only when no tasks are pending or
            // the window is dirty.
            if (browser.Key.Name.Contains(GlobalsBrowser.BrowserGoogleChromeName))
            {
                DelChrome.Visibility = Visibility.Visible;
                if (TasksToExecute.Count == 0 || MainWindow.Instance?.IsDirty == true)
                    DelChrome.IsChecked = SharedConfig.UserSettings.DelChrome;

                DelChrome.Content = browser.Key.Name;

                // An unsupported version gets the box label wrapped in the NotSupported text and
                // the box disabled. The handlers only add GUIDs for enabled boxes, so nothing is
                // queued for that browser.
                if (!browser.Key.InstalledProgramMajorVersionIsSupported)
                {
                        DelChrome.Content = string.Format(Strings.NotSupported, DelChrome.Content);
                        DelChrome.IsEnabled = false;
                    }
                }


                // A box with no label text never had a browser assigned, so it is unticked and
                // hidden.
                if (DelChrome.Content == null)
                {
                    DelChrome.IsChecked = false;
                    DelChrome.Visibility = Visibility.Hidden;
                }

            if (browser.Key.Name.Contains(GlobalsBrowser.BrowserMozillaFirefoxName))
            {
                DelFirefox.Visibility = Visibility.Visible;
                if (TasksToExecute.Count == 0 || MainWindow.Instance?.IsDirty == true)
                {
                    DelFirefox.IsChecked = SharedConfig.UserSettings.DelFirefox;
                }
                DelFirefox.Content = browser.Key.Name;

                if (!browser.Key.InstalledProgramMajorVersionIsSupported)
                {
                    DelFirefox.Content = string.Format(Strings.NotSupported, DelFirefox.Content);
                    DelFirefox.IsEnabled = false;
                }
            }

            if (DelFirefox.Content == null)
            {
                DelFirefox.IsChecked = false;
                DelFirefox.Visibility = Visibility.Hidden;
            }

            // Internet Explorer and Edge groups share the single Edge checkbox. Whichever of them
            // comes later in the dictionary sets the final label and enabled state.
            if (browser.Key.Name.Contains(GlobalsBrowser.BrowserInternetExplorerName) ||
                browser.Key.Name.Contains(GlobalsBrowser.BrowserMicrosoftEdgeName))
            {
                DelEdge.Visibility = Visibility.Visible;
                if (TasksToExecute.Count == 0 || MainWindow.Instance?.IsDirty == true)
                    DelEdge.IsChecked = SharedConfig.UserSettings.DelEdge;
                DelEdge.Content = browser.Key.Name;

                if (!browser.Key.InstalledProgramMajorVersionIsSupported)
                {
                    DelEdge.Content = string.Format(Strings.NotSupported, DelEdge.Content);
                    DelEdge.IsEnabled = false;
                }
            }

            // Writes one log line for each group, with its name, version and support state.
            LoggingService.WriteToLog("DelBrowserDataPage: add " + browser.Key.Name + " " +
                                      browser.Key.DisplayVersion + " " +
                                      (browser.Key.InstalledProgramMajorVersionIsSupported
                                          ? "supported"
                                          : "not supported"));
        } //foreach

        var isFirefoxNotVisible = DelFirefox.Visibility != Visibility.Visible;
        var isChromeNotVisible = DelChrome.Visibility != Visibility.Visible;
        var isEdgeNotVisible = DelEdge.Visibility != Visibility.Visible;
        // If none of the three boxes ended up visible, the user is told no supported browser
        // exists, and the frame goes back to the previous page.
        if (isFirefoxNotVisible && isChromeNotVisible && isEdgeNotVisible)
        {
            var message = new ErrorForm(string.Format(Strings.NoSupportedBrowser,
                SharedGlobals.ApplicationName));
            message.Show();

            LoggingService.WriteToLog("No supported Browser found");

            MainWindow.Instance?._mainFrame.GoBack();
        } //if
    }

    /// <summary>
    /// Queues every child task whose Id is in selectedActions, in the order of ChildTasks, then
    /// clears the dirty flag. The shown code returns true on every path.
    /// </summary>
    public bool ApplyChanges()
    {
        using (new WaitCursor())
        {
            var mErrorString = string.Empty;

            //Collect the selected child tasks for execution
            if (DeleteInternetFilesTask.Instance != null)
            {
                // Membership is tested per child task. A GUID that is in selectedActions more than
                // once still queues its task only once per call.
                foreach (var action in DeleteInternetFilesTask.Instance.ChildTasks)
                    if (selectedActions.Contains(action.Id))
                        TasksToExecute.Add(action);
            }

            // mErrorString is only set at its declaration above, so the error form appears only if
            // a non-empty message is assigned before this check.
            if (!string.IsNullOrEmpty(mErrorString))
            {
                var message = new ErrorForm(mErrorString);
                message.Show();
            }

            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
            return true;
        }
    }

    /// <summary>
    /// Collects the selection, then opens the method chooser page. If ApplyChanges returns false,
    /// the frame navigates to this page again instead.
    /// </summary>
    public void Next_clicked()
    {
        if (ApplyChanges())
        {
            using (new WaitCursor())
            {
                MainWindow.Instance?._mainFrame.Navigate(new MethodChooserPage());
            }
        }
        else
        {
            MainWindow.Instance?._mainFrame.Navigate(this);
        }
    }

    #region delHistory

    /// <summary>
    /// The same pattern runs in every category Checked handler. With no browser ticked, Next is
    /// disabled. Otherwise the category's GUIDs are added for each ticked and enabled browser, and
    /// Next is enabled.
    /// </summary>
    private void DelHistory_Checked(object sender, RoutedEventArgs e)
    {
        if (DelHistory.IsChecked == false)
            return;

        // When none of the browser boxes is ticked, no GUID is added, so there is nothing to run
        // and Next stays off.
        if (DelChrome.IsChecked == false &&
            DelEdge.IsChecked == false &&
            DelFirefox.IsChecked == false)
        {
            Helper.DisableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
        }
        else
        {
            // The Edge box adds two history GUIDs, one more than each of the other browsers.
            if (DelEdge.IsChecked.GetValueOrDefault() && DelEdge.IsEnabled)
            {
                selectedActions.Add(new Guid("F2451503-CF67-401c-B6EB-1B933781939A"));
                selectedActions.Add(new Guid("68C8094D-92B2-4664-9328-D733016DA2AB"));
            }

            if (DelFirefox.IsChecked.GetValueOrDefault() && DelFirefox.IsEnabled)
                selectedActions.Add(new Guid("5114AE58-3E65-45c5-BE99-41CB93D631F8"));

            if (DelChrome.IsChecked.GetValueOrDefault() && DelChrome.IsEnabled)
                selectedActions.Add(new Guid("AF431905-235A-4337-9175-ED96F73A6BDB"));

            // Marks the window dirty so that a later load of the page reloads the checkbox ticks
            // from settings.
            Helper.EnableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = true;
        }
    }

    /// <summary>
    /// The same pattern runs in every category Unchecked handler. It shows Check all again, removes
    /// this category's GUIDs for ticked and enabled browsers, and disables Next once the set is
    /// empty.
    /// </summary>
    private void DelHistory_Unchecked(object sender, RoutedEventArgs e)
    {
        // Any single uncheck disarms Uncheck all, so the next click on it only re-arms the flag.
        UnCheckAll = false;

        CheckAll.Visibility = Visibility.Visible;
        UncheckAll.Visibility = Visibility.Hidden;

        // Collection.Remove drops only the first matching entry and does nothing when the GUID is
        // absent.
        if (DelEdge.IsChecked.GetValueOrDefault() && DelEdge.IsEnabled)
        {
            selectedActions.Remove(new Guid("F2451503-CF67-401c-B6EB-1B933781939A"));
            selectedActions.Remove(new Guid("68C8094D-92B2-4664-9328-D733016DA2AB"));
        }

        if (DelFirefox.IsChecked.GetValueOrDefault() && DelFirefox.IsEnabled)
            selectedActions.Remove(new Guid("5114AE58-3E65-45c5-BE99-41CB93D631F8"));

        if (DelChrome.IsChecked.GetValueOrDefault() && DelChrome.IsEnabled)
            selectedActions.Remove(new Guid("AF431905-235A-4337-9175-ED96F73A6BDB"));

        // Next is disabled only when no GUID is left in any category. Other categories can keep it
        // enabled.
        if (selectedActions.Count == 0)
        {
            Helper.DisableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
        }
    }

    #endregion

    #region delDownloadHistory

    /// <summary>
    /// Download-history version of the category pattern, with one GUID for each browser.
    /// </summary>
    private void DelDownloadHistory_Checked(object sender, RoutedEventArgs e)
    {
        if (DelDownloadHistory.IsChecked == false)
            return;

        if (DelChrome.IsChecked == false &&
            DelEdge.IsChecked == false &&
            DelFirefox.IsChecked == false)
        {
            Helper.DisableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
        }
        else
        {
            if (DelEdge.IsChecked.GetValueOrDefault() && DelEdge.IsEnabled)
                selectedActions.Add(new Guid("452BA196-319E-4AE4-BB10-CB1118838062"));

            if (DelFirefox.IsChecked.GetValueOrDefault() && DelFirefox.IsEnabled)
                selectedActions.Add(new Guid("375760D8-9BBC-4697-9CA4-E28777FEE656"));

            if (DelChrome.IsChecked.GetValueOrDefault() && DelChrome.IsEnabled)
                selectedActions.Add(new Guid("53aa5d82-1204-4d1b-b640-13a11f6096ba"));

            Helper.EnableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = true;
        }
    }

    /// <summary>
    /// Removes the download-history GUIDs added by DelDownloadHistory_Checked.
    /// </summary>
    private void DelDownloadHistory_Unchecked(object sender, RoutedEventArgs e)
    {
        UnCheckAll = false;

        CheckAll.Visibility = Visibility.Visible;
        UncheckAll.Visibility = Visibility.Hidden;

        if (DelEdge.IsChecked.GetValueOrDefault() && DelEdge.IsEnabled)
            selectedActions.Remove(new Guid("452BA196-319E-4AE4-BB10-CB1118838062"));

        if (DelFirefox.IsChecked.GetValueOrDefault() && DelFirefox.IsEnabled)
            selectedActions.Remove(new Guid("375760D8-9BBC-4697-9CA4-E28777FEE656"));

        if (DelChrome.IsChecked.GetValueOrDefault() && DelChrome.IsEnabled)
            selectedActions.Remove(new Guid("53aa5d82-1204-4d1b-b640-13a11f6096ba"));

        if (selectedActions.Count == 0)
        {
            Helper.DisableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
        }
    }

    #endregion

    #region delCookies

    /// <summary>
    /// Cookie version of the category pattern, with one GUID for each browser.
    /// </summary>
    private void DelCookies_Checked(object sender, RoutedEventArgs e)
    {
        if (DelCookies.IsChecked == false)
            return;

        if (DelChrome.IsChecked == false &&
            DelEdge.IsChecked == false &&
            DelFirefox.IsChecked == false)
        {
            Helper.DisableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
        }
        else
        {
            if (DelEdge.IsChecked.GetValueOrDefault() && DelEdge.IsEnabled)
                selectedActions.Add(new Guid("512FFC26-3417-496a-9D04-9E7BCD20DE09"));

            if (DelFirefox.IsChecked.GetValueOrDefault() && DelFirefox.IsEnabled)
                selectedActions.Add(new Guid("45232718-1422-4edf-83BC-A431C6C8AE34"));

            if (DelChrome.IsChecked.GetValueOrDefault() && DelChrome.IsEnabled)
                selectedActions.Add(new Guid("3FA42A6B-496E-41c9-ABF4-BA5CDCCF5093"));

            Helper.EnableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = true;
        }
    }

    /// <summary>
    /// Removes the cookie GUIDs added by DelCookies_Checked.
    /// </summary>
    private void DelCookies_Unchecked(object sender, RoutedEventArgs e)
    {
        UnCheckAll = false;

        CheckAll.Visibility = Visibility.Visible;
        UncheckAll.Visibility = Visibility.Hidden;

        if (DelEdge.IsChecked.GetValueOrDefault() && DelEdge.IsEnabled)
            selectedActions.Remove(new Guid("512FFC26-3417-496a-9D04-9E7BCD20DE09"));

        if (DelFirefox.IsChecked.GetValueOrDefault() && DelFirefox.IsEnabled)
            selectedActions.Remove(new Guid("45232718-1422-4edf-83BC-A431C6C8AE34"));

        if (DelChrome.IsChecked.GetValueOrDefault() && DelChrome.IsEnabled)
            selectedActions.Remove(new Guid("3FA42A6B-496E-41c9-ABF4-BA5CDCCF5093"));

        if (selectedActions.Count == 0)
        {
            Helper.DisableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
        }
    }

    #endregion

    #region delCache

    /// <summary>
    /// Cache version of the category pattern, with one GUID for each browser.
    /// </summary>
    private void DelCache_Checked(object sender, RoutedEventArgs e)
    {
        if (DelCache.IsChecked == false)
            return;

        if (DelChrome.IsChecked == false &&
            DelEdge.IsChecked == false &&
            DelFirefox.IsChecked == false)
        {
            Helper.DisableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
        }
        else
        {
            if (DelEdge.IsChecked.GetValueOrDefault() && DelEdge.IsEnabled)
                selectedActions.Add(new Guid("CE1A1A48-1109-4852-9B63-D1BE6AE07DF9"));

            if (DelFirefox.IsChecked.GetValueOrDefault() && DelFirefox.IsEnabled)
                selectedActions.Add(new Guid("6B1D499B-CB60-4f23-A5DD-AC8CA0630AB3"));

            if (DelChrome.IsChecked.GetValueOrDefault() && DelChrome.IsEnabled)
                selectedActions.Add(new Guid("1EEDD796-26D4-4f08-9170-968BAFFBE85A"));

            Helper.EnableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = true;
        }
    }

    /// <summary>
    /// Removes the cache GUIDs added by DelCache_Checked.
    /// </summary>
    private void DelCache_Unchecked(object sender, RoutedEventArgs e)
    {
        UnCheckAll = false;

        CheckAll.Visibility = Visibility.Visible;
        UncheckAll.Visibility = Visibility.Hidden;

        if (DelEdge.IsChecked.GetValueOrDefault() && DelEdge.IsEnabled)
            selectedActions.Remove(new Guid("CE1A1A48-1109-4852-9B63-D1BE6AE07DF9"));

        if (DelFirefox.IsChecked.GetValueOrDefault() && DelFirefox.IsEnabled)
            selectedActions.Remove(new Guid("6B1D499B-CB60-4f23-A5DD-AC8CA0630AB3"));

        if (DelChrome.IsChecked.GetValueOrDefault() && DelChrome.IsEnabled)
            selectedActions.Remove(new Guid("1EEDD796-26D4-4f08-9170-968BAFFBE85A"));

        if (selectedActions.Count == 0)
        {
            Helper.DisableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
        }
    }

    #endregion

    #region delPasswords

    /// <summary>
    /// Password version of the category pattern, with one GUID for each browser.
    /// </summary>
    private void DelPasswords_Checked(object sender, RoutedEventArgs e)
    {
        if (DelPasswords.IsChecked == false)
            return;

        if (DelChrome.IsChecked == false &&
            DelEdge.IsChecked == false &&
            DelFirefox.IsChecked == false)
        {
            Helper.DisableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
        }
        else
        {
            if (DelEdge.IsChecked.GetValueOrDefault() && DelEdge.IsEnabled)
                selectedActions.Add(new Guid("DE666B05-ED4B-4bea-A16A-50B3B6A3ADC3"));

            if (DelFirefox.IsChecked.GetValueOrDefault() && DelFirefox.IsEnabled)
                selectedActions.Add(new Guid("4FC76DA0-6A89-4a3e-83C4-D4DF05DE22BF"));

            if (DelChrome.IsChecked.GetValueOrDefault() && DelChrome.IsEnabled)
                selectedActions.Add(new Guid("B3D6ACA9-81E2-4aa1-9EEB-D6555A93457B"));


            Helper.EnableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = true;
        }
    }

    /// <summary>
    /// Removes the password GUIDs added by DelPasswords_Checked.
    /// </summary>
    private void DelPasswords_Unchecked(object sender, RoutedEventArgs e)
    {
        UnCheckAll = false;

        CheckAll.Visibility = Visibility.Visible;
        UncheckAll.Visibility = Visibility.Hidden;

        if (DelEdge.IsChecked.GetValueOrDefault() && DelEdge.IsEnabled)
            selectedActions.Remove(new Guid("DE666B05-ED4B-4bea-A16A-50B3B6A3ADC3"));

        if (DelFirefox.IsChecked.GetValueOrDefault() && DelFirefox.IsEnabled)
            selectedActions.Remove(new Guid("4FC76DA0-6A89-4a3e-83C4-D4DF05DE22BF"));

        if (DelChrome.IsChecked.GetValueOrDefault() && DelChrome.IsEnabled)
            selectedActions.Remove(new Guid("B3D6ACA9-81E2-4aa1-9EEB-D6555A93457B"));

        if (selectedActions.Count == 0)
        {
            Helper.DisableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
        }
    }

    #endregion

    #region delBookmarks

    /// <summary>
    /// The branches differ from the other categories. An unticked Bookmarks box disables Next, and
    /// when no browser is ticked the handler returns without changing Next or the dirty flag.
    /// </summary>
    private void DelBookmarks_Checked(object sender, RoutedEventArgs e)
    {
        if (DelBookmarks.IsChecked == false)
        {
            Helper.DisableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
        }
        else
        {
            if (DelChrome.IsChecked == false &&
                DelEdge.IsChecked == false &&
                DelFirefox.IsChecked == false)
                return;

            if (DelEdge.IsChecked.GetValueOrDefault() && DelEdge.IsEnabled)
                selectedActions.Add(new Guid("0914DC01-88C1-4821-80C2-9E4BBF1C3363"));

            if (DelFirefox.IsChecked.GetValueOrDefault() && DelFirefox.IsEnabled)
                selectedActions.Add(new Guid("DD9D585D-18FE-4BEA-9EDB-1FB004A82417"));

            if (DelChrome.IsChecked.GetValueOrDefault() && DelChrome.IsEnabled)
                selectedActions.Add(new Guid("A39BFB92-6A82-43f2-9F9E-8A8052BA29DA"));

            Helper.EnableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = true;
        }
    }

    /// <summary>
    /// Removes the bookmark GUIDs added by DelBookmarks_Checked.
    /// </summary>
    private void DelBookmarks_Unchecked(object sender, RoutedEventArgs e)
    {
        UnCheckAll = false;

        CheckAll.Visibility = Visibility.Visible;
        UncheckAll.Visibility = Visibility.Hidden;

        if (DelEdge.IsChecked.GetValueOrDefault() && DelEdge.IsEnabled)
            selectedActions.Remove(new Guid("0914DC01-88C1-4821-80C2-9E4BBF1C3363"));

        if (DelFirefox.IsChecked.GetValueOrDefault() && DelFirefox.IsEnabled)
            selectedActions.Remove(new Guid("DD9D585D-18FE-4BEA-9EDB-1FB004A82417"));

        if (DelChrome.IsChecked.GetValueOrDefault() && DelChrome.IsEnabled)
            selectedActions.Remove(new Guid("A39BFB92-6A82-43f2-9F9E-8A8052BA29DA"));

        if (selectedActions.Count == 0)
        {
            Helper.DisableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
        }
    }

    #endregion

    #region checking Checkboxes / Choosing a browser

    /// <summary>
    /// Ticking or unticking a browser changes which GUIDs belong in the set, so the set is emptied
    /// and each ticked category's Checked handler is replayed against the current browser boxes. If
    /// no category is ticked, the set stays empty and the Next button is left as it was.
    /// </summary>
    private void Browser_CheckedChanged(object sender, RoutedEventArgs e)
    {
        //Reset selectedActions
        selectedActions.Clear();

        //Add selectedActions if the check boxes are ticked
        if (DelHistory.IsChecked.GetValueOrDefault())
            DelHistory_Checked(sender, e);

        if (DelDownloadHistory.IsChecked.GetValueOrDefault())
            DelDownloadHistory_Checked(sender, e);

        if (DelCookies.IsChecked.GetValueOrDefault())
            DelCookies_Checked(sender, e);

        if (DelCache.IsChecked.GetValueOrDefault())
            DelCache_Checked(sender, e);

        if (DelPasswords.IsChecked.GetValueOrDefault())
            DelPasswords_Checked(sender, e);

        if (DelBookmarks.IsChecked.GetValueOrDefault())
            DelBookmarks_Checked(sender, e);
    }

    #endregion

    #region Check all / uncheck all / refresh

    /// <summary>
    /// Setting IsChecked to true raises Checked only for boxes that were unticked, so already
    /// ticked categories do not add their GUIDs a second time.
    /// </summary>
    private void CheckAll_Click(object sender, RoutedEventArgs e)
    {
        CheckAll.Visibility = Visibility.Hidden;
        UncheckAll.Visibility = Visibility.Visible;

        DelHistory.IsChecked = true;

        DelDownloadHistory.IsChecked = true;

        DelCookies.IsChecked = true;

        DelCache.IsChecked = true;

        DelPasswords.IsChecked = true;

        DelBookmarks.IsChecked = true;
        // Set last, after the Checked handlers have run, so that the first click on Uncheck all
        // clears everything.
        UnCheckAll = true;
    }

    /// <summary>
    /// When the flag is armed, this clears all categories. Otherwise the click only arms the flag,
    /// so another click is needed to clear.
    /// </summary>
    private void UncheckAll_Click(object sender, RoutedEventArgs e)
    {
        if (UnCheckAll)
        {
            // Each change to false raises Unchecked, which removes GUIDs, shows Check all and
            // resets UnCheckAll to false.
            DelHistory.IsChecked = false;
            DelDownloadHistory.IsChecked = false;
            DelCookies.IsChecked = false;
            DelCache.IsChecked = false;
            DelPasswords.IsChecked = false;
            DelBookmarks.IsChecked = false;

            CheckAll.Visibility = Visibility.Visible;
            UncheckAll.Visibility = Visibility.Hidden;

            // Runs after the Unchecked handlers, so the set is empty even if some GUIDs were not
            // removed by them, for example those of browsers that became unticked or disabled in
            // the meantime.
            selectedActions.Clear();

            Helper.DisableNextButton();
            if (MainWindow.Instance != null) MainWindow.Instance.IsDirty = false;
        }
        else
        {
            // Arms the flag without touching any checkbox.
            UnCheckAll = true;
        }
    }

    /// <summary>
    /// Delegates the reload of this page to ExtensionMethods.Refresh.
    /// </summary>
    public void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        ExtensionMethods.Refresh(this);
    }

    #endregion
}
