using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Grouping;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.Shared.Lib.Base.Tests;

public class UiLogicTests
{
    [Fact]
    public void PlacementListRoundTripsAndRestoresMinimizedWindowsNormal()
    {
        const string list = "2,-32000,-32000,-1,-1,100,50,900,650,0";

        Assert.True(WindowPlacement.TryParse(list, out var placement));
        Assert.Equal(list, WindowPlacement.ToList(placement));
        Assert.Equal(1, WindowPlacement.ForRestore(placement, minimizeWindow: false).showCmd);
        Assert.Equal(2, WindowPlacement.ForRestore(placement, minimizeWindow: true).showCmd);
        placement.showCmd = 3;
        Assert.Equal(3, WindowPlacement.ForRestore(placement, minimizeWindow: false).showCmd);
    }

    [Theory]
    [InlineData("")]
    [InlineData("1,0,0,0,0,100,50,900,650")]
    [InlineData("1,0,0,0,0,100,50,x,650,0")]
    [InlineData("1,0,0,0,0,900,50,100,650,0")]
    public void UnreadableOrEmptyPlacementListsAreRefused(string list)
        => Assert.False(WindowPlacement.TryParse(list, out _));

    [Theory]
    [InlineData("2026-12-16 08:00", RecencyBucket.Today)]
    [InlineData("2026-12-15 23:59", RecencyBucket.Yesterday)]
    [InlineData("2026-12-14 00:00", RecencyBucket.ThisWeek)]
    [InlineData("2026-12-07 00:00", RecencyBucket.LastWeek)]
    [InlineData("2026-12-06 23:00", RecencyBucket.ThisMonth)]
    [InlineData("2026-11-30 12:00", RecencyBucket.Older)]
    public void ReportsAreGroupedByDayWeekAndMonth(string time, RecencyBucket expected)
        => Assert.Equal(expected, RecencyGrouping.Classify(DateTime.Parse(time), new DateTime(2026, 12, 16, 18, 0, 0)));

    [Fact]
    public void RemainingTimeIsUnknownAtFirstThenFollowsTheProgressSmoothly()
    {
        var estimator = new RemainingTimeEstimator();

        Assert.Null(estimator.Update(TimeSpan.FromSeconds(2), 10));
        Assert.Null(estimator.Update(TimeSpan.FromSeconds(20), 0));
        Assert.Equal(TimeSpan.FromSeconds(180), estimator.Update(TimeSpan.FromSeconds(20), 10));
        Assert.Equal(TimeSpan.FromSeconds(152), estimator.Update(TimeSpan.FromSeconds(40), 50));
        Assert.Equal(TimeSpan.Zero, estimator.Update(TimeSpan.FromSeconds(60), 100));
    }
}
