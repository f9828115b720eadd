// Stand-in for FingerPrint of the maker's licence client library (MelsaRa.License.ClientLib),
// which can't be had. It identifies this machine and user to the licence server; the stand-in
// has no server, so it is never given a user ID. Only the members its callers use.
namespace MelsaRa.License.ClientLib;

/// <summary>
/// Identity of this machine and user for licensing.
/// </summary>
public static class FingerPrint
{
    /// <summary>
    /// The user ID in use: one set with <see cref="UseUserID"/>, else none.
    /// </summary>
    public static string UserID { get; private set; } = string.Empty;

    public static string MachineID => Environment.MachineName;

    /// <summary>
    /// Uses a remembered user ID instead of this user's own.
    /// </summary>
    public static void UseUserID(string userID) => UserID = userID;
}
