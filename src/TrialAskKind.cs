namespace LorlaLor.Companion;

/// <summary>
/// How a trial prompt is put to the trader.
/// </summary>
internal enum TrialAskKind
{
    /// <summary>
    /// Pain is 0, the value of any TrialAskKind never explicitly set.
    /// </summary>
    Pain,
    Soft,
    Hard,
}
