using System.IO;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.FortressMode.Logic;
using Res = MelsaRa.Shared.FortressMode.Properties.Resources;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.FortressMode.Dialogs;

/// <summary>
/// Sets up, rebuilds and removes Fortress Mode, and restarts into it (the <c>OKButton</c>).
/// </summary>
public class FortressModeDialog : Window
{
    private readonly FortressModeParameters _parameters;
    private readonly TextBlock _state = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
    private readonly Button _build;
    private readonly Button _revert;
    private readonly Button _restart;
    private readonly Button _close;

    public FortressModeDialog(FortressModeParameters parameters)
    {
        _parameters = parameters;
        Title = string.Format(Res.Dialog_Title, parameters.ProductName, parameters.FortressMode);
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _build = DialogButton(string.Empty, Build);
        _revert = DialogButton(Res.Dialog_Revert, Revert);
        _restart = DialogButton(Res.RestartSystemNow, Restart);
        _restart.Name = "OKButton";
        _close = DialogButton(Res.Close, Close);
        _close.IsCancel = true;

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        foreach (var button in new[] { _build, _revert, _restart, _close })
            buttons.Children.Add(button);

        var panel = new StackPanel { Margin = new Thickness(16), MaxWidth = 520 };
        panel.Children.Add(new TextBlock { Text = string.Format(Res.Dialog_Text, parameters.ProductName, parameters.FortressMode), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(_state);
        panel.Children.Add(buttons);
        Content = panel;

        UpdateState();
    }

    private bool IsSetUp => MelsaRa.Shared.WinRE.WinRE.BootObjectExists(_parameters.ExclusiveModeIdentifier);

    private void UpdateState()
    {
        var registered = IsSetUp;
        var ready = registered && File.Exists(FortressModeLifecycle.GetImagePath(_parameters));
        _state.Text = ready ? string.Format(Res.Dialog_State_Ready, _parameters.FortressMode, _parameters.ExclusiveModeVersion)
            : registered ? string.Format(Res.Dialog_State_PayloadMissing, _parameters.FortressMode)
            : string.Format(Res.Dialog_State_NotConfigured, _parameters.FortressMode);
        _build.Content = registered ? Res.Dialog_Rebuild : Res.Dialog_SetUp;
        _revert.IsEnabled = registered || Directory.Exists(MelsaRa.Shared.WinRE.WinRE.GetProductPayloadDirectory(_parameters.ProductShort));
        _restart.IsEnabled = ready;
        _build.IsEnabled = _close.IsEnabled = true;
    }

    private async void Build()
    {
        SetBusy(string.Format(Res.Dialog_Building, _parameters.FortressMode));
        try
        {
            await Task.Run(() => FortressModeLifecycle.Build(_parameters));
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "FortressMode: set up failed");
            MessageBox.Show(this, string.Format(Res.Dialog_BuildFailed, _parameters.FortressMode, ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        UpdateState();
    }

    private async void Revert()
    {
        SetBusy(_state.Text);
        bool removed;
        try
        {
            removed = await Task.Run(() => FortressModeLifecycle.Remove(_parameters));
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "FortressMode: removal failed");
            removed = false;
        }

        MessageBox.Show(this, string.Format(removed ? Res.Dialog_Removed : Res.Dialog_RemoveFailed, _parameters.FortressMode), Title,
            MessageBoxButton.OK, removed ? MessageBoxImage.Information : MessageBoxImage.Warning);
        UpdateState();
    }

    private void Restart()
    {
        var restarting = FortressModeLifecycle.ActivateFortressMode(
            _parameters,
            string.Format(Res.Restart_Confirm, _parameters.FortressMode),
            skipMigration: null,
            onSkipMigrationChanged: null,
            new FortressModeLifecycle.Messages
            {
                ArmFailed = string.Format(Res.Restart_ArmFailed, _parameters.FortressMode),
                RestartFailed = Res.Restart_Failed,
                IncompatibleBitLocker = Res.Restart_BitLocker,
                RestartReason = string.Format(Res.Restart_Reason, _parameters.FortressMode),
            },
            confirm: question => MessageBox.Show(this, question, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);

        if (restarting)
            Close();
    }

    private void SetBusy(string text)
    {
        _state.Text = text;
        _build.IsEnabled = _revert.IsEnabled = _restart.IsEnabled = _close.IsEnabled = false;
    }

    private static Button DialogButton(string text, Action action)
    {
        var button = new Button { Content = text, MinWidth = 100, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
        button.Click += (_, _) => action();
        return button;
    }
}
