namespace LorlaLor.Companion;

/// <summary>The desk's type: Segoe UI, as the rest of the forms name it.</summary>
internal static class TzFonts
{
    /// <summary>The regular UI font.</summary>
    public static readonly Font R = new("Segoe UI", 8.25f, FontStyle.Regular);

    /// <summary>A new regular font sized in pixels; the caller disposes it.</summary>
    public static Font Pixel(float size) => new(R.FontFamily, size, FontStyle.Regular, GraphicsUnit.Pixel);
}
