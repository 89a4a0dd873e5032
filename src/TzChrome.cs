/*
 * Builds the beveled outline used for cards and chips, a rectangle with its top-left and
 * bottom-right corners cut at 45 degrees.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LorlaLor.Companion;

internal static class TzChrome
{
    public static GraphicsPath Path(int x, int y, int width, int height, int cut)
    {
        // Caps the cut at half the shorter side, so a 44x16 chip turns a cut of 10 into 8.
        var c = Math.Min(cut, Math.Min(width, height) / 2);
        var right = x + width;
        var bottom = y + height;
        var p = new GraphicsPath();
        if (c <= 0)
        {
            p.AddRectangle(new Rectangle(x, y, width, height));
            return p;
        }
        p.AddPolygon(new[]
        {
            new Point(x + c, y),
            new Point(right, y),
            new Point(right, bottom - c),
            new Point(right - c, bottom),
            new Point(x, bottom),
            new Point(x, y + c),
        });
        return p;
    }
}
