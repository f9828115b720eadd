using System.Diagnostics;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.Function.Utilities;

/// <summary>Closes running programs (browsers) before their data is erased.</summary>
public static class ProgramCloser
{
    /// <summary>
    /// Asks every process of the named programs to close its main window and waits up to the
    /// timeout; true when none of them runs any more.
    /// </summary>
    public static bool Close(IEnumerable<string> processNames, TimeSpan timeout)
    {
        var processes = processNames.SelectMany(Process.GetProcessesByName).ToList();
        try
        {
            foreach (var process in processes)
            {
                try { process.CloseMainWindow(); }
                catch (InvalidOperationException) { } // already gone
            }

            var deadline = DateTime.UtcNow + timeout;
            foreach (var process in processes)
            {
                var left = deadline - DateTime.UtcNow;
                if (!process.WaitForExit(left > TimeSpan.Zero ? left : TimeSpan.Zero)) return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            CommonUtilities.LogException(ex);
            return false;
        }
        finally
        {
            processes.ForEach(process => process.Dispose());
        }
    }
}
