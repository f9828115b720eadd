namespace MelsaRa.SafeErase.Function.Utilities.Registry;

/// <summary>
/// The uninstall keys programs are listed under, in the order they are searched: the machine's
/// (64- and 32-bit view), then the user's.
/// </summary>
public enum UninstallHive
{
    LocalMachine,
    LocalMachineWow,
    CurrentUser,
    CurrentUserWow
}
