namespace LorlaLor.Companion;

/// <summary>
/// The annotation tools.
/// </summary>
internal enum MarkupTool
{
    /// <summary>
    /// Pen is 0, so a tool field never assigned holds Pen.
    /// </summary>
    Pen, Line, Arrow, Rect, Highlight, Text
}
