using System.Diagnostics;

namespace MelsaRa.Shared.Lib.Web;

/// <summary>Opens web pages in the user's default browser.</summary>
public static class Browser
{
    /// <summary>Opens <paramref name="uri"/>; a failure is logged, not thrown.</summary>
    public static void OpenBrowser(string uri)
    {
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Base.Logging.Internals.Log?.Error(ex, "Could not open {0}", uri);
        }
    }
}
