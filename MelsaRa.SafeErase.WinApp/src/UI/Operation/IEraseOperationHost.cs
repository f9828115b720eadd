namespace MelsaRa.SafeErase.WinApp.UI.Operation;

/// <summary>
/// What a running operation needs from its host.
/// </summary>
public interface IEraseOperationHost
{
    /// <summary>Collapses the operation into its small in-progress window; the erase keeps running.</summary>
    void RunInBackground();

    /// <summary>True when the "Close Safe Erase when done" switch is checked.</summary>
    bool CloseWhenFinished { get; }

    /// <summary>Text shown with the closing button once the operation is done.</summary>
    string LeaveResultText { get; }

    /// <summary>Closes the application.</summary>
    void CloseApplication();

    /// <summary>True in the background mode, where the host is the small in-progress window.</summary>
    bool IsCompact { get; }
}
