using System.Runtime.InteropServices;
using System.Security.Principal;

namespace MelsaRa.SafeErase.Function.Utilities.Common;

/// <summary>
/// What elevating this (unelevated) program would do: an administrator running with the limited
/// half of a split token gets an elevated token of the same user; anyone else is asked for other
/// credentials and the elevated program runs as another user.
/// </summary>
public static class UnelevatedProcess
{
    private const int TokenElevationType = 18;
    private const int TokenElevationTypeLimited = 3;

    public static bool CanElevateAsSameUser
    {
        get
        {
            if (!OperatingSystem.IsWindows())
                return false;
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            int size = sizeof(int);
            nint buffer = Marshal.AllocHGlobal(size);
            try
            {
                return GetTokenInformation(identity.Token, TokenElevationType, buffer, size, out _)
                    && Marshal.ReadInt32(buffer) == TokenElevationTypeLimited;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint tokenHandle, int tokenInformationClass, nint tokenInformation, int tokenInformationLength, out int returnLength);
}
