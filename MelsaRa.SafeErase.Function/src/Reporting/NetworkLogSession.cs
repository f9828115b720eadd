using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;

namespace MelsaRa.SafeErase.Function.Reporting;

/// <summary>Why a typed share path can't be used at all.</summary>
public enum NetworkSharePathError
{
    None,
    Empty,
    NotUnc,
}

/// <summary>Why connecting to a share, or writing to it, failed.</summary>
public enum NetworkShareFailure
{
    None,
    NoNetwork,
    NotFound,
    LogonFailed,
    AccessDenied,
    CredentialConflict,
    NotWritable,
    Unexpected,
}

/// <summary>A connected session, or why there is none (the Win32 error and its text).</summary>
public sealed record NetworkLogConnectResult(
    NetworkLogSession? Session,
    NetworkSharePathError PathError,
    NetworkShareFailure Failure,
    int Win32Error,
    string? Detail);

/// <summary>Connects and disconnects a share (\\server\share) through WNetAddConnection2 (Windows).</summary>
public class NetworkShareConnector
{
    public static NetworkShareConnector Instance { get; } = new();

    /// <summary>Returns the Win32 error, 0 when connected.</summary>
    public virtual int Connect(string remoteName, string? user, string? password)
    {
        var resource = new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpRemoteName = remoteName };
        return WNetAddConnection2(ref resource, password, user, 0);
    }

    public virtual int Disconnect(string remoteName) => WNetCancelConnection2(remoteName, 0, true);

    private const int RESOURCETYPE_DISK = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NETRESOURCE
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        public string? lpLocalName;
        public string? lpRemoteName;
        public string? lpComment;
        public string? lpProvider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(ref NETRESOURCE lpNetResource, string? lpPassword, string? lpUserName, int dwFlags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string lpName, int dwFlags, bool fForce);
}

/// <summary>
/// A share connected as log target: the typed folder (Path) on the share (RemoteName); Dispose
/// disconnects it.
/// </summary>
public sealed class NetworkLogSession : IDisposable
{
    private readonly NetworkShareConnector _connector;

    private NetworkLogSession(NetworkShareConnector connector, string path, string remoteName)
    {
        _connector = connector;
        Path = path;
        RemoteName = remoteName;
        IsConnected = true;
    }

    public string Path { get; }

    public string RemoteName { get; }

    public bool IsConnected { get; private set; }

    /// <summary>
    /// Connects the share of a \\server\share[\folder] path with the user and password (none when
    /// empty), then checks the folder can be written.
    /// </summary>
    public static NetworkLogConnectResult Connect(string input, string user, SecureString password, NetworkShareConnector connector)
    {
        string path = (input ?? string.Empty).Trim().TrimEnd('\\');
        if (path.Length == 0)
            return new NetworkLogConnectResult(null, NetworkSharePathError.Empty, NetworkShareFailure.None, 0, null);
        string[] parts = path.StartsWith(@"\\", StringComparison.Ordinal) ? path[2..].Split('\\') : [];
        if (parts.Length < 2 || parts.Any(string.IsNullOrWhiteSpace))
            return new NetworkLogConnectResult(null, NetworkSharePathError.NotUnc, NetworkShareFailure.None, 0, null);

        string remoteName = $@"\\{parts[0]}\{parts[1]}";
        string? plain = password.Length == 0 ? null : new NetworkCredential(string.Empty, password).Password;
        int error = connector.Connect(remoteName, string.IsNullOrWhiteSpace(user) ? null : user.Trim(), plain);
        if (error != 0)
            return new NetworkLogConnectResult(null, NetworkSharePathError.None, FailureOf(error), error, new Win32Exception(error).Message);

        var session = new NetworkLogSession(connector, path, remoteName);
        try
        {
            Directory.CreateDirectory(path);
            string probe = System.IO.Path.Combine(path, System.IO.Path.GetRandomFileName());
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            session.Dispose();
            return new NetworkLogConnectResult(null, NetworkSharePathError.None, NetworkShareFailure.NotWritable, ex.HResult, ex.Message);
        }
        return new NetworkLogConnectResult(session, NetworkSharePathError.None, NetworkShareFailure.None, 0, null);
    }

    private static NetworkShareFailure FailureOf(int error) => error switch
    {
        1222 => NetworkShareFailure.NoNetwork,              // ERROR_NO_NETWORK
        53 or 67 => NetworkShareFailure.NotFound,           // ERROR_BAD_NETPATH, ERROR_BAD_NET_NAME
        1326 => NetworkShareFailure.LogonFailed,            // ERROR_LOGON_FAILURE
        5 => NetworkShareFailure.AccessDenied,              // ERROR_ACCESS_DENIED
        1219 => NetworkShareFailure.CredentialConflict,     // ERROR_SESSION_CREDENTIAL_CONFLICT
        _ => NetworkShareFailure.Unexpected,
    };

    /// <summary>Creates this run's log folder in the share folder's Logs folder.</summary>
    public string CreateRunFolder(string machineName, DateTime started) => LogFolder.Create(System.IO.Path.Combine(Path, Configuration.SharedGlobals.LogsFolderName), machineName, started);

    public void Dispose()
    {
        if (!IsConnected) return;
        IsConnected = false;
        _connector.Disconnect(RemoteName);
    }
}
