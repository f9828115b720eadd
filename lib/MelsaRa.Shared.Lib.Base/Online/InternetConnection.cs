using System.Net.NetworkInformation;

namespace MelsaRa.Shared.Lib.Base.Online;

/// <summary>Whether this computer has a network connection to reach the online services with.</summary>
public static class InternetConnection
{
    /// <summary>True when a network interface other than loopback or a tunnel is up.</summary>
    public static bool IsConnected => NetworkInterface.GetIsNetworkAvailable();
}
