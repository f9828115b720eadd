// Stand-in for LiveUpdate of the maker's live update library (MelsaRa.License.LiveUpdateLib),
// which can't be had, nor the update server it asks. The stand-in's update check finds no newer
// version, so nothing is downloaded or started. Only the members its callers use.
using MelsaRa.License.ClientLib;

namespace MelsaRa.License.LiveUpdateLib.Logic;

/// <summary>
/// Checks the update server for a newer version of the licensed product.
/// </summary>
public class LiveUpdate
{
    public LiveUpdate()
    {
    }

    /// <param name="license">The licence whose product is checked.</param>
    public LiveUpdate(ClientLicense license)
    {
        License = license;
    }

    public ClientLicense? License { get; }

    /// <summary>
    /// True when the last check found a newer version; the stand-in never finds one.
    /// </summary>
    public bool IsUpdateAvailable { get; private set; }

    /// <summary>
    /// Asks for a newer version. There is no update server, so none is found.
    /// </summary>
    /// <param name="force">True to check now even if the last check is recent.</param>
    public void DoUpdateCheck(bool force)
    {
        IsUpdateAvailable = false;
    }

    /// <summary>
    /// Starts an update that was chosen to run after the program exits.
    /// </summary>
    /// <returns>True if an update was started; none ever is, since none is found.</returns>
    public bool CheckForLiveUpdateAfterExit() => IsUpdateAvailable;
}
