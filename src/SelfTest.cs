/*
 * Runs three checks in order and collects failure messages instead of stopping: a rendered markup
 * PNG, a PNG of a screen region, and whether the HUD window is topmost once shown. Output goes to
 * a spike-out folder found by walking up from the executable, or else to a temp folder. The
 * summary line is written to result.txt and to the console. Run returns 0 when there are no
 * failures and 1 otherwise.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace LorlaLor.Companion;

// Self-checks: renders sample markup, captures part of the primary screen and
// checks that the HUD is topmost, then writes the result and exits.
internal static class SelfTest
{
    public static int Run()
    {
        // The argument -1 attaches to the parent process's console so output appears in the
        // launching terminal; when there is none, a new console is allocated.
        if (!NativeMethods.AttachConsole(-1))
            NativeMethods.AllocConsole();

        var outDir = OutputDir();
        var failures = new List<string>();

        // 1. Markup renders and writes a valid PNG.
        try
        {
            var path = Path.Combine(outDir, "markup.png");
            RenderMarkupSample(path);
            if (!IsPng(path))
                failures.Add("markup png missing or invalid");
        }
        catch (Exception ex)
        {
            failures.Add("markup render: " + ex.Message);
        }

        // 2. Screen capture of a region of the primary display writes a valid PNG.
        string captureNote;
        try
        {
            var primary = Screen.PrimaryScreen ?? Screen.AllScreens[0];
            // Centres a strip of at most 360 by 200 pixels, placed 80 pixels below the top of the
            // primary display. On a 1920x1080 screen at the origin that gives left 780, top 80,
            // 360 by 200; on a 300-pixel-wide screen the width shrinks to 300 with no offset.
            var region = new Rectangle(
                primary.Bounds.Left + Math.Max(0, (primary.Bounds.Width - Math.Min(360, primary.Bounds.Width)) / 2),
                primary.Bounds.Top + 80,
                Math.Min(360, primary.Bounds.Width),
                Math.Min(200, primary.Bounds.Height));
            using var bmp = ScreenCapture.Capture(region);
            var path = Path.Combine(outDir, "capture.png");
            bmp.Save(path, ImageFormat.Png);
            var luma = AverageLuma(bmp);
            captureNote = $"capture {region.Width}x{region.Height} luma={luma:0.0} screens={Screen.AllScreens.Length}";
            if (!IsPng(path))
                failures.Add("capture png invalid");
            // Fullscreen-exclusive charts read as black; the spike only reports it.
            if (luma < 2)
                captureNote += " WARN near-black (possible exclusive-fullscreen or a dark desktop)";
        }
        catch (Exception ex)
        {
            captureNote = "capture failed: " + ex.Message;
            failures.Add(captureNote);
        }

        // 3. The HUD form is TOPMOST at the window level.
        bool topmost = false, hudShown = false;
        var hud = new HudForm();
        // Reads the topmost state once the window is shown, then queues ExitApp with BeginInvoke
        // so it runs after this handler and lets Application.Run return.
        hud.Shown += (_, _) =>
        {
            hudShown = true;
            topmost = hud.IsTopMostWindow();
            hud.BeginInvoke(new Action(hud.ExitApp));
        };
        Application.Run(hud);
        if (!hudShown)
            failures.Add("hud did not show");
        else if (!topmost)
            failures.Add("hud window is not WS_EX_TOPMOST");

        // A clean run yields something like "PASS topmost=yes capture 360x200 luma=…", with
        // failures appended after " | ".
        var summary = (failures.Count == 0 ? "PASS" : "FAIL")
            + " topmost=" + (topmost ? "yes" : "no")
            + " " + captureNote
            + (failures.Count == 0 ? "" : " | " + string.Join("; ", failures));
        File.WriteAllText(Path.Combine(outDir, "result.txt"), summary);
        Console.WriteLine(summary);
        return failures.Count == 0 ? 0 : 1;
    }

    private static void RenderMarkupSample(string path)
    {
        using var canvas = new Bitmap(640, 360, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(canvas))
        {
            g.Clear(Color.FromArgb(20, 28, 36));
            using var box = new SolidBrush(Color.FromArgb(40, 90, 110));
            g.FillRectangle(box, 40, 40, 560, 280);
        }
        // One mark of each of the four kinds, all placed inside the 640 by 360 canvas.
        var marks = new List<Mark>
        {
            new PenMark { Points = { new PointF(80, 80), new PointF(160, 140), new PointF(140, 200), new PointF(220, 180) } },
            new ArrowMark { Start = new PointF(260, 240), End = new PointF(420, 120) },
            new RectMark { Bounds = new RectangleF(450, 70, 140, 90) },
            new HighlightMark { Bounds = new RectangleF(300, 200, 180, 48) },
        };
        using var rendered = MarkRenderer.Render(canvas, marks);
        rendered.Save(path, ImageFormat.Png);
    }

    private static bool IsPng(string path)
    {
        // Requires at least 64 bytes and checks only the first four signature bytes, 0x89 followed
        // by P, N, G.
        if (!File.Exists(path) || new FileInfo(path).Length < 64)
            return false;
        var header = new byte[8];
        using var fs = File.OpenRead(path);
        return fs.Read(header, 0, 8) == 8
            && header[0] == 0x89 && header[1] == (byte)'P' && header[2] == (byte)'N' && header[3] == (byte)'G';
    }

    private static double AverageLuma(Bitmap bmp)
    {
        long sum = 0;
        int n = 0;
        for (int y = 0; y < bmp.Height; y += 4)
        {
            for (int x = 0; x < bmp.Width; x += 4)
            {
                var p = bmp.GetPixel(x, y);
                // Uses integer weights 3:6:1 over 10 per pixel, so white (255,255,255) gives 255
                // and red 10 alone gives 3; only every fourth pixel in each direction is sampled.
                sum += (p.R * 3 + p.G * 6 + p.B) / 10;
                n++;
            }
        }
        return n == 0 ? 0 : (double)sum / n;
    }

    private static string OutputDir()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null)
        {
            if (File.Exists(Path.Combine(dir.FullName, "LorlaLor.Companion.csproj")))
            {
                // The output folder sits two levels above the project folder; if there is no
                // grandparent, the project folder itself is used.
                var repoRoot = dir.Parent?.Parent?.FullName ?? dir.FullName;
                var outDir = Path.Combine(repoRoot, "spike-out");
                Directory.CreateDirectory(outDir);
                return outDir;
            }
            dir = dir.Parent;
        }
        // Used when no project file is found in any folder above the executable.
        var fallback = Path.Combine(Path.GetTempPath(), "LorlaLorCompanionSpike");
        Directory.CreateDirectory(fallback);
        return fallback;
    }
}
