namespace MelsaRa.Shared.Lib.UI.Grouping;

/// <summary>How long ago something happened, in the steps a list groups by (newest first).</summary>
public enum RecencyBucket
{
    Today,
    Yesterday,
    ThisWeek,
    LastWeek,
    ThisMonth,
    Older
}

public static class RecencyGrouping
{
    /// <summary>The bucket of <paramref name="time"/> seen from <paramref name="now"/> (weeks start on Monday).</summary>
    public static RecencyBucket Classify(DateTime time, DateTime now)
    {
        DateTime today = now.Date;
        DateTime weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        if (time.Date >= today)
            return RecencyBucket.Today;
        if (time.Date == today.AddDays(-1))
            return RecencyBucket.Yesterday;
        if (time.Date >= weekStart)
            return RecencyBucket.ThisWeek;
        if (time.Date >= weekStart.AddDays(-7))
            return RecencyBucket.LastWeek;
        if (time.Year == today.Year && time.Month == today.Month)
            return RecencyBucket.ThisMonth;
        return RecencyBucket.Older;
    }

    public static string Label(RecencyBucket bucket) => bucket switch
    {
        RecencyBucket.Today => UIRes.Grouping_Today,
        RecencyBucket.Yesterday => UIRes.Grouping_Yesterday,
        RecencyBucket.ThisWeek => UIRes.Grouping_ThisWeek,
        RecencyBucket.LastWeek => UIRes.Grouping_LastWeek,
        RecencyBucket.ThisMonth => UIRes.Grouping_ThisMonth,
        _ => UIRes.Grouping_Older,
    };
}
