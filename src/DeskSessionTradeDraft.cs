namespace LorlaLor.Companion;

// One trade note typed on the desk, ready to be saved against the running session.
internal sealed class DeskSessionTradeDraft
{
    public string Outcome { get; init; } = "";
    public bool Followed { get; init; }
    /// <summary>
    /// These strings have no initializer, so they are null unless set.
    /// </summary>
    public string LeakCategoryKey { get; init; }
    public string LeakLabel { get; init; }
    public string Market { get; init; }
    public string Direction { get; init; }
    public string Tags { get; init; }
    public string Notes { get; init; }
    public double? RResult { get; init; }

    // The session's strategy and which of its rules were confirmed or skipped.
    public int? StrategyId { get; init; }
    public IReadOnlyList<string> ConfirmedRules { get; init; }
    public IReadOnlyList<string> SkippedRules { get; init; }
}
