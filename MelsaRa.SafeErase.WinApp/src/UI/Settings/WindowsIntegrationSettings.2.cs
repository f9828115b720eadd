/*
 * Presents two shell-integration toggles and a restart-as-admin action as one settings group,
 * keeping a snapshot of the live state beside the values the toggles edit. ReadAsync must run
 * before the group is used, because it fills both the snapshot and the edited values. The toggles'
 * getters and setters touch only the edited fields. ApplyAsync compares edited values with the
 * snapshot, writes only what differs and warns the user when a write fails. The restart action
 * sets RestartAsAdminRequested and closes the dialog host for the caller to read afterwards.
 */
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Settings;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.SafeErase.Resources.Properties;
using System;
using System.Threading.Tasks;
using System.Windows;


namespace MelsaRa.SafeErase.WinApp.UI.Settings
{
    /// <summary>
    /// The context-menu integration and the Recycle Bin context-menu entry,
    /// offered as toggles.
    /// </summary>
    internal sealed class WindowsIntegrationSettings
    {
        /// <summary>The live state, read when the dialog opens.</summary>
        private bool? _contextMenuActive;
        /// <summary>
        /// Snapshot of the Recycle Bin entry, compared with _recycleBin to decide whether
        /// ApplyAsync writes anything.
        /// </summary>
        private bool _recycleBinActive;

        /// <summary>
        /// Edited values bound to the toggles; they are never null, so an unknown context-menu
        /// state shows as off.
        /// </summary>
        private bool _contextMenu;
        private bool _recycleBin;

        private static bool IsAdministrator => CommonUtilities.UserIsAdministrator;

        /// <summary>True when the restart-as-admin action was taken.</summary>
        public bool RestartAsAdminRequested
        {
            get;

            private set;
        }

        /// <summary>
        /// A null live state counts as false: if _contextMenuActive is null and the toggle stays
        /// off, false != false is false and nothing is applied; switching it on gives true !=
        /// false, so the change is applied.
        /// </summary>
        private bool ContextMenuChanged => _contextMenu != _contextMenuActive.GetValueOrDefault();

        private bool RecycleBinChanged => _recycleBin != _recycleBinActive;

        /// <summary>Reads the live state; call before the dialog is shown.</summary>
        public async Task ReadAsync()
        {
            // Both shell queries run together on a worker thread so the UI thread is not blocked;
            // the fields are assigned only after the await.
            var (contextMenu, recycleBin) = await Task.Run(() =>
                (ShellIntegration.IsContextMenuActive(), ShellIntegration.IsRecycleBinMenuActive()));

            _contextMenuActive = contextMenu;
            _recycleBinActive = recycleBin;
            _contextMenu = contextMenu ?? false;
            _recycleBin = recycleBin;
        }

        /// <summary>
        /// visibleWhen is passed straight to the group; the Recycle Bin toggle is enabled, and the
        /// restart action hidden, only while the process runs as administrator.
        /// </summary>
        public SettingsGroup CreateGroup(Func<bool> visibleWhen) =>
            new SettingsGroup(new SettingsItem[]
            {
                new SettingsToggle
                {
                    Key = "integration.contextmenu",
                    Title = Strings.Settings_ContextMenu,
                    Description = Strings.Settings_ContextMenu_Desc,
                    Getter = () => _contextMenu,
                    Setter = value => _contextMenu = value,
                    Explain = () => ContextMenuChanged ? Strings.Settings_ContextMenu_Uac : null
                },
                new SettingsToggle
                {
                    Key = "integration.recyclebin",
                    Title = Strings.Settings_RecycleBin,
                    Description = Strings.Settings_RecycleBin_Desc,
                    Getter = () => _recycleBin,
                    Setter = value => _recycleBin = value,
                    EnabledWhen = () => IsAdministrator,
                    Explain = () => IsAdministrator ? null : Strings.Settings_RecycleBin_NeedsAdmin
                },
                new SettingsAction
                {
                    Key = "integration.restartasadmin",
                    Title = Strings.FeatureLocked_RestartAsAdmin,
                    Description = Strings.Settings_RestartAsAdmin_Desc,
                    ButtonText = Strings.Settings_RestartAsAdmin_Button,
                    VisibleWhen = () => !IsAdministrator,
                    Invoke = RestartAsAdmin
                }
            })
            {
                Key = "integration",
                Header = Strings.Settings_Integration,
                VisibleWhen = visibleWhen
            };

        private void RestartAsAdmin(ISettingsDialogHost host)
        {
            var answer = MessageBoxEx.Show(
                Strings.Msg_RestartAsAdmin,
                Strings.Msg_RestartAsAdmin_Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes leaves the flag unset and the dialog open.
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            RestartAsAdminRequested = true;
            host.Close(true);
        }

        /// <summary>
        /// Applies whichever toggles changed; a failure is reported to the user.
        /// </summary>
        public async Task ApplyAsync()
        {
            if (ContextMenuChanged)
            {
                bool applied;

                using (new WaitCursor())
                {
                    // The wait cursor is disposed as soon as the worker-thread call returns, so it
                    // is gone before any warning box appears.
                    applied = await Task.Run(() => ShellIntegration.SetContextMenu(_contextMenu));
                }

                if (!applied)
                {
                    MessageBoxEx.Show(
                        Strings.Settings_Integration_Failed,
                        Strings.Settings_ContextMenu,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }

            // For non-administrators the write is skipped, so a changed value is dropped without a
            // message; unlike the context-menu write, this call runs on the calling thread.
            if (RecycleBinChanged && IsAdministrator && !ShellIntegration.SetRecycleBinMenu(_recycleBin))
            {
                MessageBoxEx.Show(
                    Strings.Settings_Integration_Failed,
                    Strings.Settings_RecycleBin,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }
}
