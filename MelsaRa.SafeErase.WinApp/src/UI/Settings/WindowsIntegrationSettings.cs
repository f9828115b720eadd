using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Settings;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace MelsaRa.SafeErase.WinApp.UI.Settings
{
    /// <summary>
    /// The context-menu registration and the recycle-bin menu, as shown in the settings dialog.
    /// </summary>
    internal sealed class WindowsIntegrationSettings
    {
        #region Fields

        /// <summary>
        /// What the registration really says now; may be null.
        /// </summary>
        private bool? _contextMenuActive;

        /// <summary>
        /// What the key really says now.
        /// </summary>
        private bool _recycleBinActive;

        /// <summary>
        /// Pending value bound to the toggle; it is written on apply only if it differs from
        /// _contextMenuActive.
        /// </summary>
        private bool _contextMenu;

        /// <summary>
        /// Pending value bound to the toggle; it is written on apply only if it differs from
        /// _recycleBinActive.
        /// </summary>
        private bool _recycleBin;

        #endregion

        #region Properties

        /// <summary>
        /// Reads the current state off the UI thread and takes it as the starting values.
        /// </summary>
        public async Task ReadAsync()
        {
            (bool? contextMenu, bool recycleBin) = await Task.Run(() =>
                (ShellIntegration.IsContextMenuActive(), ShellIntegration.IsRecycleBinMenuActive()));

            // Both values are read together, so the toggles start from one consistent snapshot.
            _contextMenuActive = contextMenu;
            _recycleBinActive = recycleBin;
            // An unknown state (null) starts the toggle as off, so leaving it off counts as no
            // change and writes nothing.
            _contextMenu = _contextMenuActive ?? false;
            _recycleBin = _recycleBinActive;
        }

        /// <summary>
        /// True while this process runs elevated.
        /// </summary>
        private static bool IsAdministrator => CommonUtilities.UserIsAdministrator;

        /// <summary>
        /// Set once the user asked to restart elevated.
        /// </summary>
        public bool RestartAsAdminRequested { get; private set; }

        /// <summary>
        /// Null counts as false here, matching the starting value; with an unknown state only
        /// switching the toggle on triggers a write.
        /// </summary>
        private bool ContextMenuChanged => _contextMenu != _contextMenuActive.GetValueOrDefault();

        private bool RecycleBinChanged => _recycleBin != _recycleBinActive;

        #endregion

        #region Setup

        /// <summary>
        /// The "Windows integration" block.
        /// </summary>
        public SettingsGroup CreateGroup(Func<bool>? visibleWhen) =>
            new(
                new SettingsToggle
                {
                    Key = "integration.contextmenu",
                    Title = Strings.Settings_ContextMenu,
                    Description = Strings.Settings_ContextMenu_Desc,
                    Getter = () => _contextMenu,
                    Setter = value => _contextMenu = value,
                    Explain = () => ContextMenuChanged ? Strings.Settings_ContextMenu_Uac : null,
                },
                new SettingsToggle
                {
                    Key = "integration.recyclebin",
                    Title = Strings.Settings_RecycleBin,
                    Description = Strings.Settings_RecycleBin_Desc,
                    Getter = () => _recycleBin,
                    Setter = value => _recycleBin = value,
                    EnabledWhen = () => IsAdministrator,
                    Explain = () => IsAdministrator ? null : Strings.Settings_RecycleBin_NeedsAdmin,
                },
                new SettingsAction
                {
                    Key = "integration.restartasadmin",
                    Title = Strings.FeatureLocked_RestartAsAdmin,
                    Description = Strings.Settings_RestartAsAdmin_Desc,
                    ButtonText = Strings.Settings_RestartAsAdmin_Button,
                    VisibleWhen = () => !IsAdministrator,
                    Invoke = RestartAsAdmin,
                })
            {
                Key = "integration",
                Header = Strings.Settings_Integration,
                VisibleWhen = visibleWhen,
            };

        /// <summary>
        /// Asks before requesting an elevated restart; on yes the dialog is closed as confirmed.
        /// </summary>
        private void RestartAsAdmin(ISettingsDialogHost host)
        {
            // Any answer but Yes, including closing the box, leaves everything as it was.
            if (MessageBoxEx.Show(Strings.Msg_RestartAsAdmin, Strings.Msg_RestartAsAdmin_Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Question, false) != MessageBoxResult.Yes)
                return;

            // The flag is set before closing so the caller can read it once the dialog has
            // returned.
            RestartAsAdminRequested = true;
            host.Close(ok: true);
        }

        #endregion

        #region User interaction

        /// <summary>
        /// Writes what the user changed; the recycle-bin menu only while elevated.
        /// </summary>
        public async Task ApplyAsync()
        {
            if (ContextMenuChanged)
            {
                ContextMenuChange change;
                // The wait cursor stays until the background write finishes and is restored before
                // any message box appears.
                using (new WaitCursor())
                    change = await Task.Run(() => ShellIntegration.SetContextMenu(_contextMenu));
                if (change == ContextMenuChange.Failed)
                    MessageBoxEx.Show(Strings.Settings_Integration_Failed, Strings.Settings_ContextMenu,
                        MessageBoxButton.OK, MessageBoxImage.Warning, false);
                else if (change == ContextMenuChange.AfterSignIn)
                    // The registration is there; the running shell has not picked it up.
                    MessageBoxEx.Show(Strings.Settings_ContextMenu_AfterSignIn, Strings.Settings_ContextMenu,
                        MessageBoxButton.OK, MessageBoxImage.Information, false);
            }

            // IsAdministrator is checked before the write, so an unelevated process never attempts
            // it and a pending change is dropped without a message.
            if (RecycleBinChanged && IsAdministrator && !ShellIntegration.SetRecycleBinMenu(_recycleBin))
                MessageBoxEx.Show(Strings.Settings_Integration_Failed, Strings.Settings_RecycleBin,
                    MessageBoxButton.OK, MessageBoxImage.Warning, false);
        }

        #endregion
    }
}
