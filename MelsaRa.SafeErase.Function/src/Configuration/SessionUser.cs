using System.Runtime.InteropServices;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The account the program runs as against the account logged on to the session: elevated with
/// another administrator's credentials, the program's per-user tasks describe that other account's
/// files, not the session user's.
/// </summary>
public static class SessionUser
{
    private const int WTSUserName = 5;
    private const int WTSDomainName = 7;
    private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;
    private const int WTS_CURRENT_SESSION = -1;

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    /// <summary>DOMAIN\user of this process.</summary>
    public static string ProcessUserName => Environment.UserDomainName + "\\" + Environment.UserName;

    /// <summary>DOMAIN\user logged on to this process's session; the process user when it cannot be read.</summary>
    public static string SessionUserName
    {
        get
        {
            string? user = QuerySession(WTSUserName);
            return string.IsNullOrEmpty(user) ? ProcessUserName : QuerySession(WTSDomainName) + "\\" + user;
        }
    }

    public static bool IsOtherUser => !string.Equals(ProcessUserName, SessionUserName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A task whose targets (its own and its child tasks') all lie in this account's profile or
    /// its registry hive; a task without targets is not one.
    /// </summary>
    public static bool IsPerUserTask(BaseTask task)
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var targets = task.GetAllTargets().Concat(task.ChildTasks.SelectMany(child => child.GetAllTargets())).ToList();
        return targets.Count > 0 && targets.All(target =>
            target.Path.StartsWith("HKEY_CURRENT_USER\\", StringComparison.OrdinalIgnoreCase) ||
            (profile.Length > 0 && target.Path.StartsWith(Path.TrimEndingDirectorySeparator(profile) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)));
    }

    private static string? QuerySession(int infoClass)
    {
        if (!OperatingSystem.IsWindows() ||
            !WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, WTS_CURRENT_SESSION, infoClass, out IntPtr buffer, out _))
            return null;
        try
        {
            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }
}
