namespace LorlaLor.Companion;

// One poll of what the companion shows on the HUD. A null SessionId means no
// session is live.
internal sealed class LiveSnapshot
{
    public string State { get; init; } = "";
    public bool Linked { get; init; }
    public int? SessionId { get; init; }
    public DateTime? StartedAtUtc { get; init; }
    public DateTime? PlannedEndUtc { get; init; }
    public double CumulativeR { get; init; }
    public int TradeCount { get; init; }
    public int FollowedCount { get; init; }
    public int DeviatedCount { get; init; }
    public int LossCount { get; init; }
    public int MaxLoss { get; init; }
    public int CandleMinutes { get; init; }
    public int LeadSeconds { get; init; }
    public string Keystone { get; init; } = "";
    public IReadOnlyList<FocusRule> Rules { get; init; } = Array.Empty<FocusRule>();

    // Which strategy this session is gated on, and the strategies it can be
    // switched to.
    public int StrategyId { get; init; }

    // Identity of the rules the strip is currently showing — strategy plus its
    // keystone and rows. Lets the window rebuild its gate only when the rules
    // actually change, instead of every poll.
    public string RulesKey =>
        StrategyId + "\n" + StrategyName + "\n" + string.Join("\n", Rules.Select(r => r.Section + "|" + r.Text).Prepend(Keystone));

    /// <summary>
    /// Copies every field except the rules and strategy identity, which come from the chosen
    /// option.
    /// </summary>
    public LiveSnapshot WithStrategy(StrategyOption choice) => new()
    {
        Linked = Linked, SessionId = SessionId, State = State, StartedAtUtc = StartedAtUtc,
        PlannedEndUtc = PlannedEndUtc, CumulativeR = CumulativeR, TradeCount = TradeCount,
        FollowedCount = FollowedCount, DeviatedCount = DeviatedCount, LossCount = LossCount, MaxLoss = MaxLoss,
        CandleMinutes = CandleMinutes, LeadSeconds = LeadSeconds, Keystone = Keystone,
        Rules = choice.Rules, StrategyId = choice.Id, StrategyName = choice.Name, Strategies = Strategies
    };

    public string StrategyName { get; init; } = "";

    // Applies the desk's candle and quiet lead. A given plannedEndUtc replaces the
    // snapshot's own planned end; otherwise the existing one is kept.
    public LiveSnapshot WithDesk(int candleMinutes, int leadSeconds, DateTime? plannedEndUtc = null) => new()
    {
        Linked = Linked, SessionId = SessionId, State = State, StartedAtUtc = StartedAtUtc,
        PlannedEndUtc = plannedEndUtc ?? PlannedEndUtc, CumulativeR = CumulativeR, TradeCount = TradeCount,
        FollowedCount = FollowedCount, DeviatedCount = DeviatedCount, LossCount = LossCount,
        MaxLoss = MaxLoss, CandleMinutes = candleMinutes, LeadSeconds = leadSeconds,
        Keystone = Keystone, Rules = Rules, StrategyId = StrategyId, StrategyName = StrategyName,
        Strategies = Strategies
    };

    public IReadOnlyList<StrategyOption> Strategies { get; init; } = Array.Empty<StrategyOption>();

    /// <summary>
    /// Live depends only on SessionId; State and Linked are not consulted.
    /// </summary>
    public bool Live => SessionId.HasValue;
    /// <summary>
    /// A MaxLoss of zero or less means no cap, so neither AtCap nor NearCap can be true.
    /// </summary>
    public bool AtCap => MaxLoss > 0 && LossCount >= MaxLoss;
    /// <summary>
    /// Only exactly one loss short counts; with MaxLoss 3, NearCap holds at 2 losses and AtCap from
    /// 3.
    /// </summary>
    public bool NearCap => MaxLoss > 0 && LossCount == MaxLoss - 1;
    /// <summary>
    /// One deviated trade is enough to flag a rule break.
    /// </summary>
    public bool RuleBreak => DeviatedCount >= 1;
}

// A gateable strategy on the desk's switchable list — the row id plus the row
// checks behind it, so switching immediately regates the checklist.
internal sealed class StrategyOption
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string SetupChartUrl { get; init; } = "";
    public string SetupChartAt { get; init; } = "";
    public IReadOnlyList<FocusRule> Rules { get; init; } = Array.Empty<FocusRule>();
}

internal readonly record struct FocusRule(string Section, string Text);
