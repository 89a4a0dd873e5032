/*
 * Pins SessionClock's candle-close and countdown math, and CandleAlertPrefs' range rules and chart
 * sync, to fixed local times so results never depend on when the tests run.
 */
namespace LorlaLor.Companion.Tests;

public class ClockTests
{
    private static DateTime At(int h, int m, int s) => new(2026, 12, 14, h, m, s, DateTimeKind.Local);

    [Fact]
    public void NextCloseIsTheNextBoundaryStrictlyAfterNow()
    {
        Assert.Equal(At(10, 15, 0), SessionClock.NextClose(At(10, 7, 30), 15));
        // A time exactly on a boundary moves to the next one: 10:15 gives 10:30, not 10:15.
        Assert.Equal(At(10, 30, 0), SessionClock.NextClose(At(10, 15, 0), 15));
    }

    [Fact]
    public void NextCloseOfA4HCandleRollsPastMidnight()
        => Assert.Equal(new DateTime(2026, 12, 15, 0, 0, 0), SessionClock.NextClose(At(22, 1, 0), 240));

    [Fact]
    public void RemainingReadsMinutesUnderAnHourHoursAboveAndNeverNegative()
    {
        Assert.Equal("1:15", SessionClock.Remaining(TimeSpan.FromSeconds(75)));
        // 3900 s is 1 h 5 min, shown as hours:minutes; 75 s, under an hour, shows as
        // minutes:seconds.
        Assert.Equal("1:05", SessionClock.Remaining(TimeSpan.FromSeconds(3900)));
        Assert.Equal("0:00", SessionClock.Remaining(TimeSpan.FromSeconds(-5)));
    }

    [Fact]
    public void NormalizeBringsEverySettingBackIntoRange()
    {
        var p = new CandleAlertPrefs { CandleMinutes = 7, LeadSeconds = 900, Paused = true, ChartOffsetSeconds = 5000 };
        p.Normalize();
        // 7 isn't an offered candle, so it becomes 15; a 900 s lead isn't shorter than a 15-minute
        // candle, so it becomes 30; Paused is cleared and 5000 is clamped to 1800.
        Assert.Equal((15, 30, false, 1800), (p.CandleMinutes, p.LeadSeconds, p.Paused, p.ChartOffsetSeconds));
    }

    [Fact]
    public void LeadMustBeAnOfferedLeadShorterThanTheCandle()
    {
        Assert.False(CandleAlertPrefs.IsLeadValid(5, 300));   // not shorter than a 5M candle
        Assert.False(CandleAlertPrefs.IsLeadValid(30, 900));  // 15M lead only on 1H and 4H
        Assert.True(CandleAlertPrefs.IsLeadValid(60, 900));
        Assert.False(CandleAlertPrefs.IsLeadValid(60, 45));   // not one of the offered leads
    }

    [Fact]
    public void SyncTakesTheNearestCloseOnEitherSide()
    {
        var p = new CandleAlertPrefs();
        p.SyncToChartClose(At(10, 15, 20));
        // 10:15:20 is 20 s past the nearest close, so the offset is 20 and ChartNow subtracts it.
        Assert.Equal((20, true), (p.ChartOffsetSeconds, p.ChartSynced));
        Assert.Equal(At(10, 15, 0), p.ChartNow(At(10, 15, 20)));
        p.SyncToChartClose(At(10, 29, 50));
        // At 10:29:50 the nearest close is 10:30, 10 s ahead, so the offset turns negative.
        Assert.Equal(-10, p.ChartOffsetSeconds);
    }

    [Fact]
    public void SyncOnA4HCandleIsClampedToHalfAnHour()
    {
        var p = new CandleAlertPrefs { CandleMinutes = 240 };
        p.SyncToChartClose(At(10, 0, 0));
        // At 10:00 the nearest 4H closes, 08:00 and 12:00, are two hours away, past the clamp.
        Assert.Equal(CandleAlertPrefs.MaxOffsetSeconds, p.ChartOffsetSeconds);
    }
}
