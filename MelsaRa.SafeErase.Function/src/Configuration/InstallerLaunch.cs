namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// Maintenance calls (/PREPAREUNINSTALL:&lt;token&gt;) are made by the installer, which passes the
/// product's maintenance id as the token; a start without it, or with another, is no
/// maintenance call.
/// </summary>
public static class InstallerLaunch
{
    public static bool IsAuthorizedMaintenanceCall(string? token, string maintenanceId)
        => Guid.TryParse(token, out Guid given) && Guid.TryParse(maintenanceId, out Guid expected) && given == expected;
}
