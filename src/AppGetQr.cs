/*
 * Paints an embedded QR image and opens a fixed web page through the shell when clicked. The image
 * is loaded once per process into a static field and shared by every instance. Nothing here takes
 * a requestId, so the control works before any trade exists.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// <summary>Install page QR — no requestId, works before any trade exists.</summary>
internal sealed class AppGetQr : Control
{
    private const string Url = "https://mobile-install.example/get";

    public AppGetQr()
    {
        Cursor = Cursors.Hand;
        AccessibleName = "Scan to open the LorlaLor app";
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint,
            true);
        Click += (_, _) =>
        {
            try
            {
                // UseShellExecute hands the URL to the system's default handler. Only
                // Win32Exception is caught; any other exception leaves the click handler.
                Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // No browser registered — nothing else we can do from a click.
            }
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Color.White);
        // Nearest-neighbor sampling with a half-pixel offset keeps the QR modules as hard-edged
        // squares when the image is scaled.
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(Qr, new Rectangle(0, 0, Width, Height));
    }

    private static Image Load()
    {
        var assembly = typeof(AppGetQr).Assembly;
        // First throws when no resource name ends with the file name. Because Load runs in a
        // static initializer, that failure appears as a TypeInitializationException the first time
        // AppGetQr is used.
        var resource = assembly.GetManifestResourceNames().First(n => n.EndsWith("app-get-qr.png", StringComparison.OrdinalIgnoreCase));
        using var stream = assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("Missing app QR.");
        // GDI+ needs the source stream to stay open for the image's whole life. The resource
        // stream is disposed by the using, so its bytes are first copied into a MemoryStream that
        // is never disposed.
        var copy = new MemoryStream();
        stream.CopyTo(copy);
        copy.Position = 0;
        return Image.FromStream(copy);
    }

    private static readonly Image Qr = Load();
}
