/*
 * Copies screen pixels into 32-bit ARGB bitmaps, either for one rectangle or for every display in
 * turn, pairing each display's bitmap with its Screen in a ScreenShot that disposes the bitmap.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace LorlaLor.Companion;

internal sealed class ScreenShot : IDisposable
{
    public ScreenShot(Screen screen, Bitmap bitmap)
    {
        Screen = screen;
        Bitmap = bitmap;
    }

    public Screen Screen { get; }
    public Bitmap Bitmap { get; }

    public void Dispose() => Bitmap.Dispose();
}

internal static class ScreenCapture
{
    // One capture per display.
    public static List<ScreenShot> CaptureAll()
    {
        var shots = new List<ScreenShot>();
        foreach (var screen in Screen.AllScreens)
        {
            // Displays reporting zero or negative size are skipped; if none remain, CaptureAll
            // throws rather than returning an empty list.
            if (screen.Bounds.Width <= 0 || screen.Bounds.Height <= 0)
                continue;
            shots.Add(new ScreenShot(screen, Capture(screen.Bounds)));
        }
        if (shots.Count == 0)
            throw new InvalidOperationException("No displays to capture.");
        return shots;
    }

    public static Bitmap Capture(Rectangle pixelBounds)
    {
        var bmp = new Bitmap(pixelBounds.Width, pixelBounds.Height, PixelFormat.Format32bppArgb);
        try
        {
            using (var g = Graphics.FromImage(bmp))
                g.CopyFromScreen(pixelBounds.Left, pixelBounds.Top, 0, 0, pixelBounds.Size, CopyPixelOperation.SourceCopy);
            return bmp;
        }
        catch
        {
            // The bitmap is disposed on failure, so ownership passes to the caller only when a
            // bitmap is returned.
            bmp.Dispose();
            throw;
        }
    }
}
