namespace MelsaRa.SafeErase.Function.Utilities.Registry;

/// <summary>
/// What became of a registry trace RegistryTraceEraser was asked to delete.
/// </summary>
public enum RegistryTraceResult
{
    Deleted,
    NotFound,
    NotAllowed,
    Failed
}
