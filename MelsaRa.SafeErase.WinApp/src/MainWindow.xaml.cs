/*
 * Runs the application's main window: side navigation items map NavTarget values to content hosts,
 * and every page switch passes through NavigateTo and the selection handler so a page can refuse
 * to be left. An erase operation view temporarily replaces the active page's content, while
 * banners on the other pages show its progress and link back to it. Startup has two phases: the
 * constructor sets up licensing, popup alignment and theme, then Start calls Init to register
 * pages and choose the first page from the command line. After the first frame is rendered, the
 * license check runs. Closing saves settings and, in Fortress Mode, confirms the logs and asks
 * whether to restart or shut down.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Shell;
using MelsaRa.License.ClientLib;
using MelsaRa.License.SharedLib;
using MelsaRa.Shared.FortressMode.Logic;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support.Help;
using MelsaRa.Shared.Lib.UI.Support.Icons;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Licensing;
using MelsaRa.SafeErase.WinApp.Services.Migration;
using MelsaRa.SafeErase.WinApp.UI.Drives;
using MelsaRa.SafeErase.WinApp.UI.Fortress;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using MelsaRa.SafeErase.WinApp.UI.Files;
using MelsaRa.SafeErase.WinApp.UI.Privacy;
using MelsaRa.SafeErase.WinApp.UI.Reports;
using MelsaRa.SafeErase.WinApp.UI.Settings;
using MelsaRa.SafeErase.WinApp.UI.Start;
using MelsaRa.SafeErase.WinApp.UI.Tools;
using MelsaRa.Shared.Lib.UI.Support;
using RegWizardResources = MelsaRa.License.RegWizardLib.Properties.Resources;
using UIResources = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.SafeErase.WinApp;

public partial class MainWindow : IEraseOperationHost
{
	/// <summary>
	/// Read by CloseEraseOperation and exposed as IEraseOperationHost.CloseWhenFinished; when true,
	/// closing a finished operation closes the whole window instead of returning to Start.
	/// </summary>
	public bool CloseMeWhenFinishClicked { get; set; }

	/// <summary>
	/// Set by the constructor; the About and update handlers read IsDirty through it.
	/// </summary>
	public static MainWindow Instance;

	/// <summary>
	/// Together with a non-empty TasksToExecute, this makes leaving a page or opening About ask
	/// first; it is cleared once the user agrees.
	/// </summary>
	public bool IsDirty { get; set; }

	public bool WarningAlreadyShown { get; set; }

	/// <summary>
	/// Created in the constructor, but its Init runs only after the first frame, from
	/// ShowDialogsAfterStart.
	/// </summary>
	private AppLicensing _appLicensing;

	/// <summary>
	/// Set to -1 in the constructor, together with amount.
	/// </summary>
	public int objects { get; set; }

	public long amount { get; set; }

	public DateTime lastFileSearch { get; set; }

	/// <summary>
	/// Stays false until InitNavigation finishes, so NavTabControl_SelectionChanged ignores
	/// selection changes raised while XAML and items are still being set up.
	/// </summary>
	private bool _navigationReady;

	/// <summary>
	/// True while a refused page switch is being reverted, so the revert's own SelectionChanged
	/// neither checks nor activates anything.
	/// </summary>
	private bool _suppressSelectionChanged;

	/// <summary>
	/// True while NavigateTo selects an item without askToLeave, so the handler skips CanLeave;
	/// finally blocks reset it so later user clicks are checked again.
	/// </summary>
	private bool _skipLeaveCheck;

	/// <summary>
	/// The item whose page is logically active; it lags behind NavTabControl.SelectedItem while a
	/// refused switch waits to be reverted.
	/// </summary>
	private SideNavigationTabItem _currentItem;

	/// <summary>
	/// Stored by NavigateTo and consumed exactly once by ActivateTarget, which clears it.
	/// </summary>
	private object _pendingParameter;

	private readonly Dictionary<NavTarget, SideNavigationTabItem> _navItems = new();

	/// <summary>
	/// SecureDelete is registered with an item but no content, so a lookup here can fail for a
	/// registered target.
	/// </summary>
	private readonly Dictionary<NavTarget, TabItemContentControl> _navContents = new();

	// Background erase operation

	private EraseOperationView _operation;

	/// <summary>
	/// Together with the fields below, this is a snapshot of the taken-over page, captured by
	/// StartEraseOperation and written back by EndEraseOperation.
	/// </summary>
	private TabItemContentControl _operationHost;

	/// <summary>
	/// The page that owns the operation; LeaveTarget and the banner link use it.
	/// </summary>
	private NavTarget _operationTarget;

	private object _operationHostContent;

	private string _operationHostTitle;

	private ICommand _operationHostBack;

	private bool _operationHostShowDescription;

	/// <summary>
	/// One banner per content host, created on first need and reused afterwards so that only its
	/// text changes on each update.
	/// </summary>
	private readonly Dictionary<TabItemContentControl, FrameworkElement> _operationBanners = new();

	/// <summary>
	/// Created by the first HideToTray and reused by later ones.
	/// </summary>
	private NativeNotifyIcon _trayIcon;

	public MainWindow()
	{
		Instance = this;
		Icon = ImageConvert.PathToBitmapFrame("pack://application:,,,/;component/Resources/appicon.ico");

			using (new WaitCursor())
			{
				Application.Current.MainWindow = this;

				// define company logo
				AppToolbarControl.CompanyLogoTemplateKey = "MelsaRaLogoPath";
				AppToolbarControl.CompanyLogoClicked += (_, _) => SharedGlobals.OpenHomePage();

				// Created before InitializeComponent and handed to AppLicensing afterwards.
				TrialBarHost trialBarHost = new();
				InitializeComponent();

				// RefreshLicense is passed as the callback so the start page re-reads the license
				// state after the license popup closes.
				_appLicensing = new AppLicensing(this, trialBarHost, RefreshLicense);
				// Looks up a non-public static field by reflection; if the runtime has no such
				// field, the result is null and EnsureStandardPopupAlignment changes nothing.
				_menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);
				EnsureStandardPopupAlignment();
				// Alignment and theme are re-applied whenever a system parameter changes while the
				// window is open.
				SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
				ToggleResourceSheme();

				// Both values start at -1.
				objects = -1;
				amount = -1;
				lastFileSearch = DateTime.Now;
			}
	}

	protected override void OnContentRendered(EventArgs e)
	{
		base.OnContentRendered(e);
		// The task is discarded, not awaited; PrepareMainWindowAsync catches and logs its own
		// errors, so none goes unobserved.
		_ = PrepareMainWindowAsync();
	}

	/// <summary>
	/// Shows the dialog once the first frame has been rendered and the message
	/// loop is idle; awaited, so a failure never escapes into the top level.
	/// </summary>
	private async Task PrepareMainWindowAsync()
	{
		try
		{
			// Queues ShowDialogsAfterStart on the dispatcher instead of running it inline inside
			// OnContentRendered.
			await Dispatcher.InvokeAsync(ShowDialogsAfterStart);
		}
		catch (Exception ex)
		{
			Internals.Log?.Error("Error preparing main window", ex);
		}
	}

	/// <summary>
	/// Runs when the window is shown and the message loop is idle, so that a
	/// dialog opened now never starves the first frame.
	/// </summary>
	private void ShowDialogsAfterStart()
	{
		_appLicensing.Init();
	}

	/// <summary>
	/// Re-applies the license-dependent content of the start page after the license popup was closed.
	/// </summary>
	private void RefreshLicense()
	{
		StartView.RefreshLicense();
	}

	/// <summary>
	/// Filled in the constructor; it stays null when the field does not exist.
	/// </summary>
	private static FieldInfo _menuDropAlignmentField = null;

	private void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		EnsureStandardPopupAlignment();
		ToggleResourceSheme();
	}

	/// <summary>
	/// SystemParameters.MenuDropAlignment has no public setter, so its private backing field is
	/// written to force the default value false; nothing happens when it is already false.
	/// </summary>
	private static void EnsureStandardPopupAlignment()
	{
		// Ensure that the DPI scaling is not influenced by the Menu Drop Alignment-registry key
		if (SystemParameters.MenuDropAlignment
			&& _menuDropAlignmentField != null)
			_menuDropAlignmentField.SetValue(null, false);
	}

	private void Init()
	{
		// Runs from Start before Show, so pages are registered and the first page is chosen before
		// the window appears.
		InitNavigation();

		// Outside Fortress Mode, the command line picks the first page: free-space volumes open
		// FreeSpace with them preselected; a file-shredder start with nothing queued opens
		// FilesFolders; a silent start with a queued DeleteFilesFoldersTask opens its ReviewJob
		// step; any other silent start opens Privacy with the queued task ids; otherwise Start
		// opens.
		if (!SharedConfig.IsFortressMode)
		{
			// open direct on file shredder dialog
			if (CommandLineArgs.FreeSpaceVolumes != null)
				NavigateTo(NavTarget.FreeSpace, new FreeSpacePreselection(CommandLineArgs.FreeSpaceVolumes));
			else if (CommandLineArgs.StartedFromFileShredder && TasksToExecute.Count == 0)
				NavigateTo(NavTarget.FilesFolders);
			else
			{
				// confirm job from neighbour context menu
				if (CommandLineArgs.StartInSilentMode
					&& TasksToExecute.MarkedForExecution.Any(task => task is DeleteFilesFoldersTask))
					NavigateTo(NavTarget.FilesFolders, FilesStep.ReviewJob);

				// run privacy job directly
				else if (CommandLineArgs.StartInSilentMode)
					NavigateTo(NavTarget.Privacy, new PrivacyPreselection(TasksToExecute.MarkedForExecution.Select(task => task.Id).ToList()));
				else
					NavigateTo(NavTarget.Start);
			}

			// In the IsBlueCon edition, the first partition on a MultiData bus becomes both the
			// reports folder and the log location; the break ignores any later ones.
			if (SharedConfig.IsBlueCon)
			{
				// set reports folder to first multidata partition
				foreach (EraseTarget eraseTarget in PartitionHelper.GetPartitionCollection(false, !SharedConfig.UserSettings.ShowUnpartitionedAreas))
				{
					if (eraseTarget is not PartitionTarget part || part.BusType != Function.Browser.Configuration.Models.XmlBusType.MultiData)
						continue;

					SharedConfig.UserSettings.ReportsFolder = part?.VolumeLetter ?? string.Empty;

					LoggingService.Configure(true, part?.VolumeLetter ?? string.Empty);
					break;
				}
			}
		}
		else
			NavigateTo(NavTarget.Start);

		// Subscribed last, after navigation is set up; questions are shown as modal three-button
		// boxes by QuestionEvent_Occurred.
		MessageChannel.QuestionEvent += QuestionEvent_Occurred;
	}

	private void Window_Loaded(object sender, RoutedEventArgs e)
	{
		using (new WaitCursor())
		{
			if (Instance != null)
			{
				Title = AppLicensing.ApplicationTitle;
				Icon = ImageConvert.PathToBitmapFrame("pack://application:,,,/;component/Resources/appicon.ico");
				TaskBarInfo.Description = SharedGlobals.ApplicationName;
			}

			// A file-shredder start with no queued tasks keeps the window open after an erase is
			// closed.
			if (CommandLineArgs.StartedFromFileShredder && TasksToExecute.Count == 0)
				CloseMeWhenFinishClicked = false;
		}
	}

	/// <summary>
	///     Button displaying additional software information.
	/// </summary>
	internal void InfoButton_Click(object sender, RoutedEventArgs e)
	{
		// Asks first when there are unsaved changes or queued tasks, because OpenAboutDialog
		// clears TasksToExecute; cancelling leaves both untouched.
		if (Instance != null && (Instance.IsDirty || TasksToExecute.Count > 0))
		{
			CustomMessageWindow windowQ = new(Strings.ApplyChangesWithoutDeletionListQuestion, false, true);
			if (windowQ.ShowDialog() == true)
			{
				Instance.IsDirty = false;
				OpenAboutDialog();
			}
		}
		else
			OpenAboutDialog();
	}

	/// <summary>
	///     Button to perform a live update check.
	/// </summary>
	internal void UpdateButton_Click(object sender, RoutedEventArgs e)
	{
		// Same confirmation as InfoButton_Click, but agreeing does not reset IsDirty; both paths
		// then open the About dialog.
		if (Instance != null && (Instance.IsDirty || TasksToExecute.Count > 0))
		{
			CustomMessageWindow windowQ = new(Strings.ApplyChangesWithoutDeletionListQuestion, false, true);
			if (windowQ.ShowDialog() == true)
				OpenAboutDialog();
		}
		else
			OpenAboutDialog();
	}

	private void Window_KeyDown(object sender, KeyEventArgs e)
	{
		// Escape behaves like the current page's own back button
		if (e.Key == Key.Escape
			&& ActiveContent.BackCommand?.CanExecute(null) == true)
		{
			// Marking the key handled stops it from reaching further handlers.
			ActiveContent.BackCommand.Execute(null);
			e.Handled = true;
		}
	}

	private void QuestionEvent_Occurred(object sender, MessageChannel.QuestionEventArgs e)
	{
		// The event may be raised off the UI thread; Dispatcher.Invoke re-enters this handler on
		// the UI thread and blocks the raising thread until the dialog is closed.
		if (!Dispatcher.CheckAccess())
		{
			Dispatcher.Invoke(() => QuestionEvent_Occurred(sender, e));
			return;
		}

		ThreeButtonMessageBox message = new(e.QuestionParameters);
		message.ShowDialog();
	}

	private void Window_ContextMenuOpening(object sender, ContextMenuEventArgs e)
	{
		// Suppresses every context menu opened anywhere within the window.
		e.Handled = true;
	}

	// ---------------------------------------------------------------- Navigation

	#region Navigation

	private void InitNavigation()
	{
		Register(NavTarget.Start, TabItem_Start, StartContent);
		// Registered without content: SecureDelete is only a label, redirected to FilesFolders by
		// NavigateTo and by the selection handler.
		Register(NavTarget.SecureDelete, TabItem_SecureDelete, null);
		Register(NavTarget.FilesFolders, TabItem_FilesFolders, FilesFoldersContent);
		Register(NavTarget.FreeSpace, TabItem_FreeSpace, FreeSpaceContent);
		Register(NavTarget.Drives, TabItem_Drives, DrivesContent);
		Register(NavTarget.Privacy, TabItem_Privacy, PrivacyContent);
		Register(NavTarget.Reports, TabItem_Reports, ReportsContent);
		Register(NavTarget.FortressMode, TabItem_FortressMode, FortressModeContent);
		Register(NavTarget.Tools, TabItem_Tools, ToolsContent);
		// The reports page's import, delete-all and filter buttons sit in its header.
		ReportsContent.ToolbarContent = ReportsView.ToolbarActions;
		// Its summary (and a gap in the erasure-record chain) is the page's description.
		ReportsContent.SetBinding(TabItemContentControl.DescriptionProperty, new System.Windows.Data.Binding(nameof(ReportsView.StatusText)) { Source = ReportsView });
		// Each item, and the page it shows, is named by the text Strings.Nav_<key>.
		foreach (var item in NavTabControl.Items.OfType<SideNavigationTabItem>())
		{
			// Items without a Nav_ resource keep their XAML header; Strings.Culture selects the
			// language of the text.
			if (Strings.ResourceManager.GetString("Nav_" + item.NavKey, Strings.Culture) is not { } text)
				continue;
			item.Header = text;
			if (item.Content is TabItemContentControl page)
				page.Title ??= text;
		}

		// Hidden items fail IsAvailable, so NavigateTo falls back to Start for them.
		if (SharedConfig.IsFortressMode || SharedConfig.IsBlueCon)
			TabItem_Privacy.Visibility = Visibility.Collapsed;
		if (!ToolsView.HasTools)
			TabItem_Tools.Visibility = Visibility.Collapsed;
		ShutDownButton.Visibility = SharedConfig.IsFortressMode ? Visibility.Visible : Visibility.Collapsed;
		ShutDownButton.Content = new System.Windows.Controls.Image { Source = UI.UiIcons.Get(UI.UiIcons.NavShutDown), Width = 24, Height = 24 };
		ShutDownButton.ToolTip = Strings.Nav_ShutDown;

		// Apply the pane state remembered from the last run and persist later changes.
		NavTabControl.IsCollapsed = SharedConfig.UserSettings.NavigationPaneCollapsed;
		// Every toggle of the pane writes the user settings at once.
		NavTabControl.IsCollapsedChanged += (_, _) =>
		{
			SharedConfig.UserSettings.NavigationPaneCollapsed = NavTabControl.IsCollapsed;
			SharedConfig.UserSettings.Save();
		};

		// The selection handler reacts only from here on.
		_navigationReady = true;
	}

	private void Register(NavTarget target, SideNavigationTabItem item, TabItemContentControl content)
	{
		// A later registration for the same target replaces the earlier one.
		_navItems[target] = item;
		if (content != null)
			_navContents[target] = content;
	}

	/// <summary>
	///     The page currently shown. Before the first selection it is the start page.
	/// </summary>
	public NavTarget ActiveTarget =>
		_currentItem != null && Enum.TryParse(_currentItem.NavKey, out NavTarget target)
			? target
			: NavTarget.Start;

	/// <summary>
	///     The content host of the page currently shown. Returns the start page content
	///     while no page has been selected yet.
	/// </summary>
	public TabItemContentControl ActiveContent =>
		_navContents.TryGetValue(ActiveTarget, out TabItemContentControl content)
			? content
			: StartContent;

	/// <summary>
	///     Selects a page. Returns false when the page must not be left, or when <paramref name="target"/> is a group.
	///     The page is re-entered even when it is already shown.
	/// </summary>
	public bool NavigateTo(NavTarget target, object parameter = null, bool askToLeave = false)
	{
		// Navigating to the SecureDelete label shows FilesFolders.
		if (target == NavTarget.SecureDelete)
			target = NavTarget.FilesFolders;

		// Unknown targets, hidden items and items whose parent group is hidden fall back to Start;
		// the parameter stored next is then handed to the start page.
		if (!_navItems.TryGetValue(target, out SideNavigationTabItem item) || !IsAvailable(item))
		{
			target = NavTarget.Start;
			item = TabItem_Start;
		}

		_pendingParameter = parameter;

		// On first navigation the TabControl already selected the start tab.
		// Record that so the selection change does not leave and re-enter it.
		if (_currentItem == null && item.IsSelected)
			_currentItem = item;

		// The page is already active, so it is re-entered with the new parameter without any
		// selection change.
		if (_currentItem == item)
		{
			ActivateTarget(target);
			return true;
		}

		// Programmatic navigation skips the leave check unless askToLeave is set. The return value
		// compares _currentItem afterwards, so it is false when the handler refused the switch.
		_skipLeaveCheck = !askToLeave;
		try
		{
			item.IsSelected = true;
		}
		finally
		{
			_skipLeaveCheck = false;
		}

		return _currentItem == item;
	}

	/// <summary>
	/// Top-level items, and items without a parent group, count by their own visibility. A nested
	/// item counts as available when some registered level-0 item with the same GroupKey is
	/// Visible, whatever the nested item's own visibility. Example: a level-1 item with
	/// ParentGroupKey "X" is available while a level-0 item with GroupKey "X" is Visible.
	/// </summary>
	private bool IsAvailable(SideNavigationTabItem item)
	{
		if (item.NavigationLevel == 0 || string.IsNullOrEmpty(item.ParentGroupKey))
			return item.Visibility == Visibility.Visible;

		return _navItems.Values.Any(group =>
			group.NavigationLevel == 0
			&& string.Equals(group.GroupKey, item.ParentGroupKey, StringComparison.Ordinal)
			&& group.Visibility == Visibility.Visible);
	}

	private void NavTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Ignores SelectionChanged events bubbling up from selectors inside pages, events raised
		// before InitNavigation, and the revert below.
		if (e.OriginalSource != NavTabControl || !_navigationReady || _suppressSelectionChanged)
			return;

		// Re-selecting the current item does nothing.
		if (NavTabControl.SelectedItem is not SideNavigationTabItem newItem || newItem == _currentItem)
			return;

		// "Secure delete" is only a label for the first step of the files and folders wizard
		if (newItem == TabItem_SecureDelete)
		{
			// The flag is copied because the redirect runs later on the dispatcher, after
			// NavigateTo's finally has already reset _skipLeaveCheck.
			bool skip = _skipLeaveCheck;
			Dispatcher.BeginInvoke(() =>
			{
				_skipLeaveCheck = skip;
				try
				{
					TabItem_FilesFolders.IsSelected = true;
				}
				finally
				{
					_skipLeaveCheck = false;
				}
			});
			return;
		}

		SideNavigationTabItem oldItem = _currentItem;

		// CanLeave may show a dialog. A refusal is reverted with BeginInvoke, so the old item is
		// re-selected only after the current selection change has completed.
		if (oldItem != null && !_skipLeaveCheck && !CanLeave(oldItem))
		{
			// Revert: the TabControl already switched the tab itself
			Dispatcher.BeginInvoke(() =>
			{
				_suppressSelectionChanged = true;
				try
				{
					oldItem.IsSelected = true;
					NavTabControl.UpdateChildVisibility();
				}
				finally
				{
					_suppressSelectionChanged = false;
				}
			});
			return;
		}

		// Updated before LeaveTarget and ActivateTarget, so ActiveTarget already reports the new
		// page.
		_currentItem = newItem;

		if (oldItem != null && Enum.TryParse(oldItem.NavKey, out NavTarget oldTarget))
			LeaveTarget(oldTarget);

		ActivateTarget(ActiveTarget);
	}

	#endregion Navigation

	/// <summary>
	///     Returns true when the page may be left.
	///     Otherwise it asks before discarding unsaved changes and the deletion list.
	/// </summary>
	private bool CanLeave(SideNavigationTabItem item)
	{
		// A page with an unparsable NavKey, or with no registered content, can always be left.
		if (!Enum.TryParse(item.NavKey, out NavTarget target) || !_navContents.TryGetValue(target, out TabItemContentControl content))
			return true;

		// A page implementing INavigationPage decides for itself; the generic check below applies
		// only to other pages.
		INavigationPage page = PageOf(content);
		if (page != null)
			return page.CanNavigateAway();

		if (Controller.IsBusy)
			return true;

		// Agreeing discards both the dirty flag and the deletion list; cancelling keeps the user
		// on the page.
		if (IsDirty || TasksToExecute.Count > 0)
		{
			CustomMessageWindow windowQ = new(Strings.ApplyChangesWithoutDeletionListQuestion, false, true);
			if (windowQ.ShowDialog() != true)
				return false;

			IsDirty = false;
			TasksToExecute.Clear();
		}

		return true;
	}

	private void LeaveTarget(NavTarget target)
	{
		// A running operation belongs to its own page and is never abandoned;
		// a finished one is closed when its page is left
		if (_operation != null && target == _operationTarget)
		{
			if (_operation.IsRunning)
				return;

			// false here, because the page is already being left by a selection change.
			EndEraseOperation(false);
		}
	}

	private void ActivateTarget(NavTarget target)
	{
		// The parameter is taken and cleared before the content lookup, so a target without
		// content still consumes it.
		object parameter = _pendingParameter;
		_pendingParameter = null;

		LoggingService.WriteToLog($"Navigate to {target}");

		if (!_navContents.TryGetValue(target, out TabItemContentControl content))
			return;

		// Content that holds no INavigationPage gets no notification.
		PageOf(content)?.OnNavigatedTo(parameter);
	}

	/// <summary>
	/// Only the host's content itself, or the direct children of a Panel content, are searched; the
	/// first INavigationPage found is used.
	/// </summary>
	private static INavigationPage PageOf(TabItemContentControl content) =>
		content.Content switch
		{
			INavigationPage page => page,
			Panel panel => panel.Children.OfType<INavigationPage>().FirstOrDefault(),
			_ => null
		};

	/// <summary>
	/// Waits for the background initialization, showing a wait cursor meanwhile.
	/// </summary>
	internal static async Task WaitForBackgroundInitializationAsync()
	{
		Task initialization = TaskInstances.EnsureWindowsAndInternetTasksAsync();
		// Returns at once when initialization has already finished, so no wait cursor is shown.
		if (initialization.IsCompleted)
			return;

		using (new WaitCursor())
			await initialization;
	}

	private int GetActiveHelpTopicId()
	{
		// A page's own HelpTopicId wins. Otherwise the id comes from the active target, with 200
		// for Start and any unlisted target; for example, a Reports page whose content has no
		// INavigationPage yields 208.
		return PageOf(ActiveContent)?.HelpTopicId ?? (ActiveTarget switch
		{
			NavTarget.FilesFolders => 201,
			NavTarget.FreeSpace => 206,
			NavTarget.Drives => 203,
			NavTarget.Privacy => 202,
			NavTarget.Reports => 208,
			NavTarget.FortressMode => 213,
			NavTarget.Tools => 210,
			_ => 200
		});
	}

	/// <summary>
	/// The footer's About link goes through InfoButton_Click, so the unsaved-changes confirmation
	/// applies there too.
	/// </summary>
	private void Footer_AboutClicked(object sender, EventArgs e) =>
		InfoButton_Click(this, new RoutedEventArgs());

	private void Footer_SettingsClicked(object sender, EventArgs e) =>
		OpenSettingsDialog();

	/// <summary>
	/// Shuts the Fortress Mode system down through the confirmed logs exit.
	/// </summary>
	private void ShutDownButton_Click(object sender, RoutedEventArgs e)
	{
		if (!SharedConfig.IsFortressMode)
			return;

		// The logs are confirmed first, then the shutdown itself; declining either one keeps the
		// application running.
		if (!FortressLogs.ConfirmLeave(this))
			return;

		CustomMessageWindow window = new(Strings.ShutDownNowQuestion, false, true);
		if (window.ShowDialog() != true)
			return;

		LoggingService.WriteToLog("Fortress Mode: shut down");
		// WaitForExit blocks the UI thread until wpeutil returns; when Process.Start returns null,
		// there is nothing to wait for.
		System.Diagnostics.Process.Start("wpeutil.exe", "shutdown")?.WaitForExit();
		CloseMainWindow(true);
	}

	// ---------------------------------------------------------------- Erase operation

	#region Erase operation

	public bool IsEraseOperationRunning => _operation?.IsRunning == true;

	/// <summary>
	/// Runs a prepared file shredder operation in place of the current page.
	/// The result stays on this window; the finished operation can be closed to
	/// the start page or, optionally, the whole application.
	/// </summary>
	public void StartEraseOperation(EraseOperationRequest request)
	{
		// When EraseWarnings refuses, the request is dropped before any state changes.
		if (!EraseWarnings.MayStartErase())
			return;

		// Restores a finished earlier operation's page before a new snapshot is taken.
		EndEraseOperation(false);

		// Fortress Mode: an erase always shows the log area and persists the outcome
		if (SharedConfig.IsFortressMode && !request.OnlyAnalyze && request.Logs == null)
			request = request with { SaveReport = true, Logs = FortressLogs.BeginRunInMemory() };

		// The operation takes over whichever page is active. Its content, title, back command and
		// description flag are saved so EndEraseOperation can restore them exactly.
		TabItemContentControl host = ActiveContent;
		_operationHost = host;
		_operationTarget = ActiveTarget;
		_operationHostContent = host.Content;
		_operationHostTitle = host.Title;
		_operationHostBack = host.BackCommand;
		_operationHostShowDescription = host.ShowDescription;

		EraseOperationView view = new(request, this);
		// Progress updates are posted to the dispatcher instead of running where the event is
		// raised.
		view.ProgressChanged += (_, _) => Dispatcher.BeginInvoke(UpdateOperationBanners);
		view.Finished += (_, _) => OnEraseOperationFinished();
		view.CloseRequested += (_, _) => CloseEraseOperation();
		_operation = view;
		host.Content = view;
		host.Title = view.PageTitle;
		// With BackCommand cleared, Escape also does nothing, since Window_KeyDown goes through
		// it.
		host.BackCommand = null;
		host.ShowDescription = false;

		TaskBarInfo.ProgressState = TaskbarItemProgressState.Normal;
		UpdateOperationBanners();
	}

	private void OnEraseOperationFinished()
	{
		// Clears the taskbar progress indicator set when the operation started.
		TaskBarInfo.ProgressState = TaskbarItemProgressState.None;

		// surface from a background run so the result is seen
		RestoreFromTray();
		UpdateOperationBanners();
	}

	private void CloseEraseOperation()
	{
		// When set, closing the finished operation closes the whole application.
		if (CloseMeWhenFinishClicked)
		{
			CloseMainWindow(true);
			return;
		}

		// In Fortress Mode a shutdown is offered; declining either question falls through to
		// returning to Start.
		if (SharedConfig.IsFortressMode)
		{
			CustomMessageWindow window = new(Strings.ShutDownNowQuestion, false, true);
			window.ShowDialog();
			if (window.DialogResult == true && FortressLogs.ConfirmLeave(this))
			{
				System.Diagnostics.Process.Start("wpeutil.exe", "shutdown")?.WaitForExit();
				CloseMainWindow(true);
				return;
			}
		}

		EndEraseOperation(true);
	}

	private void EndEraseOperation(bool navigateToStart)
	{
		// There is nothing to restore without an operation or a host, and a running operation is
		// never torn down.
		if (_operation == null || _operation.IsRunning || _operationHost == null)
			return;

		TabItemContentControl host = _operationHost;
		host.Content = _operationHostContent;
		host.Title = _operationHostTitle;
		host.BackCommand = _operationHostBack;
		host.ShowDescription = _operationHostShowDescription;

		// Cleared before UpdateOperationBanners, so that call sees nothing running and removes all
		// banners.
		_operation = null;
		_operationHost = null;
		UpdateOperationBanners();

		if (navigateToStart)
			NavigateTo(NavTarget.Start);
	}

	/// <summary>
	/// Lets the erase operation keep running while the window is minimized to the tray.
	/// </summary>
	public void RunInBackground()
	{
		// Offline (Fortress Mode, BlueCon) there is no tray to come back from; the window stays.
		if (SharedConfig.IsFortressMode || SharedConfig.IsBlueCon)
			return;
		// The tray tooltip shows the running-operation text.
		HideToTray(Strings.Op_TrayRunning);
	}

	/// <summary>
	/// These members let EraseOperationView read the window's close behaviour and button text, and
	/// ask it to close the application.
	/// </summary>
	bool IEraseOperationHost.CloseWhenFinished => CloseMeWhenFinishClicked;

	string IEraseOperationHost.LeaveResultText => Strings.Op_ToStart;

	bool IEraseOperationHost.IsCompact => false;

	void IEraseOperationHost.CloseApplication() => CloseMainWindow(true);

	private void HideToTray(string toolTip)
	{
		// The tray icon is created only once; a left click or a double click restores the window.
		_trayIcon ??= new NativeNotifyIcon("pack://application:,,,/;component/Resources/appicon.ico", toolTip)
			{
				LeftClickCommand = new RelayCommand(RestoreFromTray),
				DoubleClickCommand = new RelayCommand(RestoreFromTray)
			};
		// The tooltip is set on every hide because the icon is reused.
		_trayIcon.ToolTipText = toolTip;
		_trayIcon.Visibility = Visibility.Visible;
		Hide();
	}

	protected override void OnStateChanged(EventArgs e)
	{
		base.OnStateChanged(e);

		// Only a minimize, with the MinimizedToTray setting on and outside Fortress Mode and
		// IsBlueCon, hides the window to the tray; the tooltip shows whether an operation is
		// running.
		if (WindowState != WindowState.Minimized || !SharedConfig.UserSettings.MinimizedToTray
			|| SharedConfig.IsFortressMode || SharedConfig.IsBlueCon)
			return;

		HideToTray(IsEraseOperationRunning ? Strings.Op_TrayRunning : SharedGlobals.ApplicationName);
	}

	private void RestoreFromTray()
	{
		if (_trayIcon != null)
			_trayIcon.Visibility = Visibility.Collapsed;

		// Show, un-minimize and activate are each applied only as needed, so this works from the
		// tray as well as from a merely minimized window.
		if (!IsVisible)
			Show();

		if (WindowState == WindowState.Minimized)
			WindowState = WindowState.Normal;

		Activate();
	}

	private void UpdateOperationBanners()
	{
		bool running = IsEraseOperationRunning;
		// ProgressPercent runs from 0 to 100, while the taskbar expects 0.0 to 1.0, so 40 percent
		// becomes 0.4.
		int percent = _operation?.ProgressPercent ?? 0;

		// The running operation covers its own page with the progress view instead of the banner
		if (running)
			TaskBarInfo.ProgressValue = percent / 100.0;

		// While an operation runs, every page except its own host gets a banner; when nothing
		// runs, every banner is removed.
		foreach (TabItemContentControl host in _navContents.Values)
		{
			if (!running || ReferenceEquals(host, _operationHost))
				host.HeaderCornerContent = null;
			else
			{
				if (!_operationBanners.TryGetValue(host, out FrameworkElement banner))
				{
					banner = CreateOperationBanner();
					_operationBanners[host] = banner;
				}

				// Op_RunningBanner is formatted with the percentage as its only argument.
				if (banner is InfoPanelControl panel)
					panel.Text = string.Format(Strings.Op_RunningBanner, percent);

				host.HeaderCornerContent = banner;
			}
		}
	}

	private FrameworkElement CreateOperationBanner()
	{
		// A small link opens the running operation from any other page
		Button openButton = new()
		{
			Content = Strings.Op_RunningBannerShow
		};
		openButton.SetResourceReference(StyleProperty, "AppLinkButtonStyle");
		// _operationTarget is read at click time, so the link always opens the page of the current
		// operation.
		openButton.Click += (_, _) => NavigateTo(_operationTarget);

		return new InfoPanelControl
		{
			Status = InfoPanelStatus.Success,
			TrailingContent = openButton
		};
	}

	#endregion Erase operation

	/// <summary>
	/// Applies the current theme to this window; it is also called on system parameter changes and
	/// after a view-mode change in settings.
	/// </summary>
	public void ToggleResourceSheme() =>
		AppTheme.Apply(this);

	// ---------------------------------------------------------------- Window

	internal async void OpenSettingsDialog(string page = null)
	{
		// Waits for background initialization before building the dialog.
		await WaitForBackgroundInitializationAsync();

		LoggingService.WriteToLog("Go to Settings");
		// Queued tasks are dropped whenever settings open.
		TasksToExecute.Clear();

		AppSettingsDialog settingsDialog = new(page);
		// Cancelling the dialog saves nothing and leaves the page untouched.
		if (!await settingsDialog.ShowDialogAsync(this))
			return;

		SharedConfig.GlobalSettings.Save();
		SharedConfig.UserSettings.Save();

		// Outside the offline editions, a logging change offers a service restart.
		if (settingsDialog.LogChanged && !SharedConfig.IsBlueCon && !SharedConfig.IsFortressMode)
			await RestartServiceForLoggingAsync();

		// An administrator restart ends handling here, so language and theme changes are not
		// applied in this process.
		if (settingsDialog.RestartAsAdminRequested)
		{
			((App)Application.Current).RestartApp(true);
			return;
		}

		// A language change applies the culture, tells the user and restarts with the current
		// elevation.
		if (settingsDialog.LanguageChanged)
		{
			UICulture.SetCurrentCulture(SharedConfig.UserSettings.Language);
			FortressModeLanguage.Apply();

			MessageBoxEx.Show(Strings.Msg_AskToRestartApp, Strings.Msg_AskToRestartApp_Title);
			((App)Application.Current).RestartApp(CommonUtilities.UserIsAdministrator);
		}
		else if (settingsDialog.AppViewModeChanged)
			ToggleResourceSheme();

		// Refresh the active page after the configuration changed
		PageOf(ActiveContent)?.OnNavigatedTo();
	}

	private static async Task RestartServiceForLoggingAsync()
	{
		CustomMessageWindow window = new(Strings.ActivateLogging_Message, false, true);
		if (window.ShowDialog() != true)
			return;

		// The restart runs on a worker thread under a wait cursor; only
		// ServiceRestartResult.Restarted counts as success.
		bool success;
		using (new WaitCursor())
			success = await Task.Run(App.RestartService) == App.ServiceRestartResult.Restarted;

		if (!success)
			MessageBoxEx.Show(Strings.RestartServiceFailed, SharedGlobals.ApplicationName, icon: MessageBoxImage.Error);
	}

	/// <summary>
	/// Non-null only while the About dialog is open; a second request activates it instead of
	/// opening another.
	/// </summary>
	private AboutDialog AboutDialog;

	private void OpenAboutDialog()
	{
		LoggingService.WriteToLog("Go to About");
		TasksToExecute.Clear();

		if (AboutDialog != null)
		{
			AboutDialog.Activate();
			return;
		}

		// ensure that EULA options are ok
		EULADialog.EULAOptions options = Configuration.Globals.DefaultEULAOptions;
		options.CallingAssembly = Assembly.GetExecutingAssembly();
		options.ShowEULAOnly = true;

		// set additional about dialog parameters
		AboutDialog.Parameters aboutParameters = CreateAboutParameters();

		// show the about dialog
		AboutDialog = new AboutDialog(aboutParameters);
		// ShowDialog blocks until the dialog closes; afterwards the registration wizard opens if
		// the dialog asked for it.
		AboutDialog.ShowDialog();
		if (AboutDialog.ShowRegWizard)
			_appLicensing.ShowRegWizardForced();

		// Cleared so the next request builds a fresh dialog.
		AboutDialog = null;
	}

	private AboutDialog.Parameters CreateAboutParameters()
	{
		// Common parameters are set first. The IsBlueCon edition then overrides the license and
		// update fields and returns before the licensing values are filled in.
		AboutDialog.Parameters aboutParameters = new(SharedGlobals.ApplicationNameFull, Product.VersionString)
		{
			OpenHomePageCallback = SharedGlobals.OpenHomePage,
			ApplicationIcon = "pack://application:,,,/;component/Resources/appicon.ico",
			GetSupportTextCallback = GetSupportText,
			AppStatus = GetAppStatus(),
			InstallPath = SharedConfig.InstallPath,
			ShowEULALink = true
		};

		if (Edition.IsBlueCon)
		{
			PresentAsPartOfBlueCon(aboutParameters);
			return aboutParameters;
		}

		aboutParameters.RevokeLicenseCallback = _appLicensing.RevokeLicense;
		// An update is flagged only when one is available and the product is known not to be
		// current; a null UpdateCheck yields false.
		aboutParameters.AppUpdateAvailable = SharedConfig.GlobalSettings.UpdateCheck?.IsUpdateAvailable == true && SharedConfig.GlobalSettings.UpdateCheck?.IsProductCurrent == false;
		aboutParameters.NewVersionAvailable = SharedConfig.GlobalSettings.UpdateCheck?.NewVersionAvailable;
		aboutParameters.LicenseValidity = MapLicenseValidity(_appLicensing.GetLicenseValidity);
		aboutParameters.LicenseEndTimeLocal = _appLicensing.GetLicenseEndTimeUtc;
		aboutParameters.LicenseSerialNoWithDashes = _appLicensing.GetSerialNoWithDashes;
		aboutParameters.DoUpdateCheckCallback = _appLicensing.DoUpdateCheck;
		return aboutParameters;
	}

	/// <summary>
	/// Presents the application as part of the BlueCon bundle: license
	/// fields show as licensed and no revocation or update actions are offered.
	/// </summary>
	private static void PresentAsPartOfBlueCon(AboutDialog.Parameters parameters)
	{
		parameters.LicenseValidity = AboutDialog.Parameters.LicenseValidityEnum.PartOfBlueCon;
		parameters.CopyrightText = string.Format(CultureInfo.CurrentCulture, Strings.About_License_BlueCon, SharedGlobals.ApplicationName, SharedGlobals.BlueConName)
			+ Environment.NewLine
			+ Environment.NewLine
			+ UIResources.About_Copyright_Proprietary;
		parameters.RevokeLicenseCallback = null;
		parameters.DoUpdateCheckCallback = null;
		parameters.AppUpdateAvailable = false;
		parameters.NewVersionAvailable = null;
	}

	/// <summary>
	/// Any validity value not listed falls back to NotLicensed.
	/// </summary>
	private static AboutDialog.Parameters.LicenseValidityEnum MapLicenseValidity(OOLicenseResult.LicenseValidityEnum validity) => validity switch
	{
		OOLicenseResult.LicenseValidityEnum.NotLicensed => AboutDialog.Parameters.LicenseValidityEnum.NotLicensed,
		OOLicenseResult.LicenseValidityEnum.InvalidState => AboutDialog.Parameters.LicenseValidityEnum.InvalidState,
		OOLicenseResult.LicenseValidityEnum.Superseded => AboutDialog.Parameters.LicenseValidityEnum.Superseded,
		OOLicenseResult.LicenseValidityEnum.Ok => AboutDialog.Parameters.LicenseValidityEnum.Ok,
		_ => AboutDialog.Parameters.LicenseValidityEnum.NotLicensed
	};

	/// <summary>
	/// Builds the copyable support text: status, update and license lines from the dialog, then the
	/// Windows version details, the startup path, the system and app data folders, and both
	/// settings files.
	/// </summary>
	private string GetSupportText(AboutDialog.Parameters parameters)
	{
		SupportText supportText = new(SharedGlobals.ApplicationNameFull, Product.VersionString);
		supportText.AddText("Status", parameters.AppStatusText);
		supportText.AddText("Update", parameters.AppUpdateText);
		supportText.AddText("License", parameters.AppLicenseText);
		supportText.AddSeparator();
		supportText.AddText(RegWizardResources.About_WindowsVersion);
		supportText.AddText(RegWizardResources.WindowsVersion_Edition, SystemInfo.ProductName);
		supportText.AddText(RegWizardResources.WindowsVersion_Version, SystemInfo.ReleaseId);
		supportText.AddText(RegWizardResources.WindowsVersion_OSBuild, SystemInfo.OSBuildText);
		supportText.AddText(RegWizardResources.WindowsVersion_Codename, SystemInfo.Codename);
		supportText.AddText(RegWizardResources.WindowsVersion_SystemType, SystemInfo.SystemTypeText);
		supportText.AddSeparator();
		supportText.AddText("StartupPath", SharedConfig.StartupPath);
		supportText.AddSeparator();
		supportText.AddText("LocalApplicationData (System)", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
		supportText.AddText("CommonApplicationData (System)", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
		supportText.AddSeparator();
		supportText.AddText("LocalApplicationData (App)", SharedConfig.LocalApplicationData);
		supportText.AddText("CommonApplicationData (App)", SharedConfig.CommonApplicationData);
		supportText.AddSeparator();
		supportText.AddFile("UserSettings", SharedConfig.UserSettings.GetConfigFilename());
		supportText.AddSeparator();
		supportText.AddFile("GlobalSettings", SharedConfig.GlobalSettings.GetConfigFilename());

		return supportText.Text;
	}

	/// <summary>
	/// Checked in order, so an IsBlueCon build reports BlueConItem even in Fortress Mode.
	/// </summary>
	private static AboutDialog.Parameters.AppStatusEnum GetAppStatus()
	{
		if (SharedConfig.IsBlueCon)
			return AboutDialog.Parameters.AppStatusEnum.BlueConItem;

		if (SharedConfig.IsFortressMode)
			return AboutDialog.Parameters.AppStatusEnum.FortressMode;

		if (SharedConfig.IsInstalled)
			return AboutDialog.Parameters.AppStatusEnum.Installed;

		return AboutDialog.Parameters.AppStatusEnum.Portable;
	}

	public void OpenReports()
	{
		LoggingService.WriteToLog("Go to Report");
		// Queued tasks are dropped before the reports page opens.
		TasksToExecute.Clear();
		NavigateTo(NavTarget.Reports);
	}

	protected override void OnSourceInitialized(EventArgs e)
	{
		base.OnSourceInitialized(e);

		// Adjust maximized size
		this.InitMaximizeWindow();

		// Single instance and restart
		this.InitSingleInstance();

		// Snap-Layout
		this.InitSnapLayout();

		// Fitted to the work area before any saved placement is applied.
		WindowPlacement.FitToWorkArea(this);

		// Fortress-Mode always fills the screen
		if (SharedConfig.IsFortressMode)
		{
			WindowState = WindowState.Maximized;
		}
		else if (!string.IsNullOrEmpty(SharedConfig.UserSettings.WindowPosition))
		{
			// The saved placement is restored only outside Fortress Mode and only when one was
			// saved.
			MainWindowEx.SetPlacement(this, SharedConfig.UserSettings.WindowPosition, false);
		}

		// Help
		HelpInitialize();
	}

	/// <summary>
	/// Init must run before Show, so the first page is ready when the window appears; the method
	/// always returns true.
	/// </summary>
	public bool Start()
	{
		Init();
		Show();
		return true;
	}

	private void Window_Closing(object sender, CancelEventArgs e)
	{
		// Settings are saved before anything can cancel the close, so they are also written when
		// the close is cancelled.
		SaveSettings();

		if (SharedConfig.IsFortressMode)
		{
			if (!FortressLogs.ConfirmLeave(this))
			{
				e.Cancel = true;
				return;
			}

			// Restart and Shutdown request a power action and let the close proceed; any other
			// answer cancels it.
			switch (FortressModeExit.AskUserForRestartOrShutdown())
			{
				case FortressModeExit.ExitAction.Restart:
					Restart();
					return;
				case FortressModeExit.ExitAction.Shutdown:
					Shutdown();
					return;
				default:
					e.Cancel = true;
					return;
			}
		}

		// A forced close skips the live update check below; Fortress Mode never reaches this
		// point, because its branch always returns.
		if (ForceClose)
			return;

		if (!App.RunInBackground && !SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon)
			_appLicensing.CheckForLiveUpdateAfterExit();
	}

	private bool ForceClose;

	public void CloseMainWindow(bool forceClose)
	{
		// Stores the flag read by Window_Closing, then closes the window.
		ForceClose = forceClose;
		Close();
	}

	private static void Shutdown() => App.RequestPowerAction(restart: false);

	private static void Restart() => App.RequestPowerAction(restart: true);

	// ---------------------------------------------------------------- Logic

	private void SaveSettings()
	{
		if (!SharedConfig.IsFortressMode)
		{
			// Persist shell changes pending since the last closing
			string placement = MainWindowEx.GetPlacement(this);
			// Written only when the placement differs, so an unchanged placement does not rewrite
			// the user settings on every close.
			if (placement != null && SharedConfig.UserSettings.WindowPosition != placement)
			{
				SharedConfig.UserSettings.WindowPosition = placement;
				SharedConfig.UserSettings.Save();
			}
		}

		// Global settings are saved on every close, Fortress Mode included.
		SharedConfig.GlobalSettings.Save();
	}

	/// <summary>
	/// Compared with each message in ShowHelp_WindowProc, next to the F1 key check.
	/// </summary>
	private static int WindowsMessageShowHelp = -1;

	private static nint SessionEnding_WindowProc(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
	{
		// WM_ENDSESSION with wParam == 0 is the confirmed veto of a restart: the
		// system is not shutting down after all.
		if (msg == 0x16 /*WM_ENDSESSION*/ && wparam == IntPtr.Zero && RestartWatchdog.IsArmed)
			RestartWatchdog.NotifyRestartCancelled();

		// handled is not set, so the message still reaches the default handling.
		return IntPtr.Zero;
	}

	public void ShowOnlineHelp(int helpID)
	{
		// A negative id means the help topic of the active page.
		if (helpID < 0)
			helpID = GetActiveHelpTopicId();

		GoID.OpenHelpID(helpID);
	}

	private static nint ShowHelp_WindowProc(nint hwnd, int msg, nint wparam, nint lparam, ref bool handled)
	{
		// An F1 key-down or the registered help message opens online help for the window handle
		// and marks the message as handled.
		if (msg == WindowsMessageShowHelp || (msg == 0x100 /*WM_KEYDOWN*/ && wparam.ToInt32() == 0x70 /*VK_F1*/))
		{
			HelpProviderBase.ShowOnlineHelpWnd(hwnd);
			handled = true;
		}

		return IntPtr.Zero;
	}
}
