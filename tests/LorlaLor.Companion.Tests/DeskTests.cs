/*
 * Checks pure logic: version comparison, the weighted creative pick with a fixed random source,
 * tag merging, market history, HUD anchor resolution, loss-cap and rule-break flags, and
 * MarkRenderer. MarketHistoryStore writes markets.json under the user's AppData folder, so its
 * tests read back what was actually saved.
 */
using System.Text.Json;

namespace LorlaLor.Companion.Tests;

public class DeskTests
{
    /// <summary>
    /// NextDouble always returns the given value, which makes the weighted pick predictable.
    /// </summary>
    private sealed class FixedRandom(double value) : Random
    {
        public override double NextDouble() => value;
    }

    [Fact]
    public void VersionsCompareByNumberIgnoringSuffixes()
    {
        Assert.True(CompanionPolicyStore.Compare("1.10.0", "1.9.9") > 0);
        Assert.True(CompanionPolicyStore.Compare("0.9", "1.0.0") < 0);
        // "1.2" compares as 1.2.0 and the "-beta+7" suffix is ignored, so the two versions are
        // equal.
        Assert.Equal(0, CompanionPolicyStore.Compare("1.2", "1.2.0-beta+7"));
    }

    [Fact]
    public void PickCreativeFollowsTheWeights()
    {
        var heavy = new CompanionAdCreative { Id = "a", Weight = 3 };
        var light = new CompanionAdCreative { Id = "b", Weight = 1 };
        // Weights 3 and 1 sum to 4, so the heavy creative covers [0, 0.75): 0.74 lands in it and
        // 0.76 falls to the light one.
        Assert.Same(heavy, CompanionPolicyStore.PickCreative(new[] { heavy, light }, new FixedRandom(0.74)));
        Assert.Same(light, CompanionPolicyStore.PickCreative(new[] { heavy, light }, new FixedRandom(0.76)));
        // An empty list gives null.
        Assert.Null(CompanionPolicyStore.PickCreative(Array.Empty<CompanionAdCreative>()));
    }

    [Fact]
    public void TagMergeKeepsServerNamesFirstAndDropsBlanksAndDuplicates()
    {
        var merged = DeskTagDefaults.Merge(new[] { " a+ setup ", " ", "Scalp", "SCALP" });
        // Server names come first, trimmed; the blank is dropped, "SCALP" is a case-insensitive
        // duplicate of "Scalp", and the first default is dropped as a duplicate of "a+ setup".
        Assert.Equal(new[] { "a+ setup", "Scalp" }.Concat(DeskTagDefaults.All.Skip(1)), merged);
    }

    [Fact]
    public void RememberBubblesAMarketToTheFrontAndSavesAtOnce()
    {
        MarketHistoryStore.Remember("btcusd");
        MarketHistoryStore.Remember("ETHUSD");
        MarketHistoryStore.Remember(" BTCUSD ");
        var all = MarketHistoryStore.Load();
        // Remember trims and upper-cases, and remembering a market again moves it to the front,
        // leaving one copy.
        Assert.Equal(new[] { "BTCUSD", "ETHUSD" }, all.Take(2));
        Assert.Single(all, m => m.Equals("btcusd", StringComparison.OrdinalIgnoreCase));
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorlaLor", "Companion", "markets.json");
        // The file already matches, with no separate save call.
        Assert.Equal(all, JsonSerializer.Deserialize<List<string>>(File.ReadAllText(file)));
    }

    [Fact]
    public void RememberKeepsOnlyTheNewest24()
    {
        for (var i = 0; i < 30; i++) MarketHistoryStore.Remember("M" + i);
        var all = MarketHistoryStore.Load();
        Assert.Equal(24, all.Count);
        // After thirty entries, M29 is first and M6 is 24th, so M0 to M5 were dropped.
        Assert.Equal(("M29", "M6"), (all[0], all[23]));
    }

    private static Point SavedThenResolved(Point anchor)
    {
        // Only the anchor matters here; every other setting is saved as false or zero.
        HudPlacement.Save(anchor, false, false, 0, 0, false, false, false, false, false);
        return HudPlacement.Load().ResolveAnchor(300);
    }

    [Fact]
    public void ASavedAnchorOffEveryScreenFallsBackToTheDefaultCorner()
        => Assert.Equal(HudPlacement.DefaultAnchor(), SavedThenResolved(new Point(-20000, -20000)));

    [Fact]
    public void ASavedAnchorOnScreenIsKept()
    {
        var area = Screen.PrimaryScreen.WorkingArea;
        var anchor = new Point(area.Right - 40, area.Top + 60);
        Assert.Equal(anchor, SavedThenResolved(anchor));
    }

    [Fact]
    public void TheLossCapFlagsFollowTheLossCount()
    {
        var one = new LiveSnapshot { MaxLoss = 3, LossCount = 2 };
        var over = new LiveSnapshot { MaxLoss = 3, LossCount = 4 };
        // With a cap of 3, two losses is near the cap; four is at it and no longer counts as near.
        Assert.True(one.NearCap && !one.AtCap);
        Assert.True(over.AtCap && !over.NearCap);
        var uncapped = new LiveSnapshot { MaxLoss = 0, LossCount = 5 };
        // MaxLoss 0 means no cap, so neither flag is raised whatever the loss count.
        Assert.False(uncapped.AtCap || uncapped.NearCap);
    }

    [Fact]
    public void OneDeviatedTradeIsARuleBreak()
    {
        Assert.False(new LiveSnapshot { TradeCount = 2, FollowedCount = 2 }.RuleBreak);
        // A single deviated trade is enough to flag a rule break.
        Assert.True(new LiveSnapshot { TradeCount = 2, DeviatedCount = 1 }.RuleBreak);
    }

    [Fact]
    public void RenderDrawsAMarkOverTheSourcePixels()
    {
        using var source = new Bitmap(100, 100);
        using (var g = Graphics.FromImage(source)) g.Clear(Color.Blue);
        using var rendered = MarkRenderer.Render(source, new Mark[] { new HighlightMark { Bounds = new RectangleF(10, 10, 40, 40) } });
        var inside = rendered.GetPixel(30, 30);
        Assert.True(inside.R > 80 && inside.B > 80, inside.ToString()); // yellow wash with the blue showing through
        // Outside the highlight the pixel stays pure blue.
        Assert.Equal(Color.Blue.ToArgb(), rendered.GetPixel(80, 80).ToArgb());
        // The source bitmap is untouched, so Render draws on a copy.
        Assert.Equal(Color.Blue.ToArgb(), source.GetPixel(30, 30).ToArgb());
    }
}
