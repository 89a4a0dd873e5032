using System.Text.Json;

namespace LorlaLor.Companion;

/// <summary>
/// What the candle icon is showing: nothing, a set session, or a paused one.
/// </summary>
internal enum SessionCandleCue
{
    /// <summary>
    /// None is 0, so a new or unassigned cue shows nothing.
    /// </summary>
    None,
    Set,
    Paused,
}
