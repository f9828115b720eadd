// Stand-in for LiveUpdateInfo of the maker's live update library (MelsaRa.License.LiveUpdateLib),
// which can't be had. Only the members its callers use.
namespace MelsaRa.License.LiveUpdateLib.Logic;

/// <summary>
/// Information passed between the live update and the program.
/// </summary>
public class LiveUpdateInfo
{
    /// <summary>
    /// What the program is asked to do while an update downloads and installs.
    /// </summary>
    public enum DownloadRequestEnum
    {
        Launch,
        Shutdown,
        UpdateAndShutdown
    }
}
