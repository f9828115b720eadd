using MelsaRa.SafeErase.Function;

namespace MelsaRa.SafeErase.WinApp;

public partial class App
{
    /// <summary>True while the start creates the task instances (pages wait for it).</summary>
    public static bool CreatingInstances { get; private set; }

    /// <summary>True once a Windows restart or shutdown was asked for (RequestPowerAction).</summary>
    public static bool IsPowerActionPending => _PendingPowerAction != null;

    /// <summary>
    /// Creates the operation executor (agent or in-process, see CreateOperationExecutor) before
    /// anything needs it. Without one the program cannot erase: the agent error is shown and the
    /// program closes.
    /// </summary>
    private bool InitializeOperationExecutor()
    {
        try
        {
            ServiceInterface.GetExecutor();
            return true;
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "The operation executor could not be created");
            InterfaceCallback(ServiceInterface.ServiceAction.CannotAccessEngine, 0, ex.Message);
            return false;
        }
    }
}
