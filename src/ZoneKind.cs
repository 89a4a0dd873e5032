namespace LorlaLor.Companion;

/// <summary>
/// The kinds of practice zone.
/// </summary>
internal enum ZoneKind
{
    /// <summary>
    /// Beat is 0, the value any unassigned ZoneKind field holds.
    /// </summary>
    Beat,
    Rewire,
    Primer,
    Mine,
}
