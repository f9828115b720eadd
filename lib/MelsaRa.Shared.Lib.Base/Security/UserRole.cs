using System.Security.Principal;

namespace MelsaRa.Shared.Lib.Base.Security;

/// <summary>
/// The rights of the user the program runs as.
/// </summary>
public static class UserRole
{
    /// <summary>True when the process runs with the Administrators group in its token (elevated).</summary>
    public static bool IsAdministrator
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
