namespace MelsaRa.SafeErase.Function.Reporting.Records.Signing;

/// <summary>
/// Erasure records whose timestamp authority could not be reached when they were written stay
/// pending; the program asks the engine to stamp them when it starts.
/// </summary>
public static class PendingTimestamps
{
    /// <summary>
    /// Stamps the pending records (ServiceInterface.StampPendingErasureRecords) and returns how many
    /// were stamped; <paramref name="stamped"/> hears the count, <paramref name="failed"/> an error.
    /// The records are kept in the engine's store, not in <paramref name="reportsFolder"/>, which
    /// is only named in the log.
    /// </summary>
    public static int StampOnProgramStart(string reportsFolder, Action<int>? stamped, Action<Exception>? failed)
    {
        try
        {
            int count = ServiceInterface.StampPendingErasureRecords();
            ServiceInterface.WriteToLog($"Pending erasure record timestamps stamped at program start: {count} (reports in {reportsFolder})");
            stamped?.Invoke(count);
            return count;
        }
        catch (Exception ex)
        {
            failed?.Invoke(ex);
            return 0;
        }
    }
}
