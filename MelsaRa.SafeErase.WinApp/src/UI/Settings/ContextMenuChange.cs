namespace MelsaRa.SafeErase.WinApp.UI.Settings;

/// <summary>Outcome of the Explorer context-menu (un)registration.</summary>
internal enum ContextMenuChange
{
    /// <summary>
    /// Done is 0, so an unset ContextMenuChange reads as Done.
    /// </summary>
    Done,
    Failed,
    AfterSignIn,

    // ShellIntegration's names for the same outcome: registered, shown once the shell picks it up.
    DoneAfterRestart = AfterSignIn,
    DoneNotImmediately = AfterSignIn
}
