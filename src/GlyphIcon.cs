namespace LorlaLor.Companion;

/// <summary>
/// The vector glyphs the shell draws.
/// </summary>
internal enum GlyphIcon
{
    /// <summary>
    /// Numbered from 0 in this order, so inserting a member shifts every later value.
    /// </summary>
    Pen,
    Line,
    Arrow,
    Box,
    Highlight,
    Text,
    Undo,
    Copy,
    Save,
    ToSession,
    Close,
    Minimize,
    Snip,
    Setup,
    Chevron,
    Primer,
    Minus,
    Plus,
    Settings,
    Pin,
    Lock,
    Journal,
}
