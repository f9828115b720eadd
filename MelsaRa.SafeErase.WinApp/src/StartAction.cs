namespace MelsaRa.SafeErase.WinApp;

/// <summary>
/// The only member, so its implicit value 0 is also the enum default.
/// </summary>
public enum StartAction
{
    /// <summary>Run a Security Check at start.</summary>
    RunSecurityCheck
}
