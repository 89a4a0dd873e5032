namespace LorlaLor.Companion.Tests;

public class ClockTests
{
    [Fact]
    public void NextCloseIsTheNextBoundaryFromMidnight()
    {
        var at = new DateTime(2026, 12, 14, 10, 7, 30, DateTimeKind.Local);
        Assert.Equal(new DateTime(2026, 12, 14, 10, 15, 0), SessionClock.NextClose(at, 15));
    }
}
