using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace LorlaLor.Companion;

// Remembers where the session HUD strip sat and whether it was compact, so the
// next launch returns to the same spot rather than jumping to the corner again.
// One small file under this user's roaming profile; nothing leaves the machine.
//
// The saved anchor is its right edge — the strip grows leftward when the
// checklist comes down, so right-edge is where it can stay put. The coordinate
// is checked against the connected screens, so a monitor that was detached in
// the meantime falls back to the default corner rather than opening off-screen.
internal sealed class HudPlacement
{
    /// <summary>Legacy top-left strip position; used only when no anchor was saved.</summary>
    public int X { get; set; }

    public int Y { get; set; }

    /// <summary>Right/top edges of the strip.</summary>
    public int AnchorX { get; set; }

    public int AnchorY { get; set; }

    /// <summary>True once an anchor has been saved.</summary>
    public bool Anchored { get; set; }

    public bool Compact { get; set; }

    /// <summary>True once the first-session card has been dismissed — never shown a second time.</summary>
    public bool Introduced { get; set; }

    /// <summary>True once the first-open strip+checklist tour sheet has been seen — shows at most once per install.</summary>
    public bool GuideSeen { get; set; }

    /// <summary>True once the “close this HUD, your session stays live” chart tip has played — shows at most once.</summary>
    public bool ChartLeaveTipSeen { get; set; }

    /// <summary>True while the HUD is minimized to its live summary line.</summary>
    public bool Hidden { get; set; }

    /// <summary>True once the user has explicitly stopped the strip (persists across launches).</summary>
    public bool Stopped { get; set; }

    public bool Pinned { get; set; }

    /// <summary>0 = no global show-HUD hotkey registered.</summary>
    public uint HotkeyModifiers { get; set; }

    public uint HotkeyKey { get; set; }

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorlaLor", "Companion", "hud.json");

    public static HudPlacement Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new HudPlacement();
            // A file holding the JSON literal null deserializes to null, which falls back to
            // defaults.
            return JsonSerializer.Deserialize<HudPlacement>(File.ReadAllText(FilePath)) ?? new HudPlacement();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable or corrupt files give default placement rather than stopping startup.
            return new HudPlacement();
        }
    }

    /// <summary>The fixed right-edge anchor, or the default corner when nothing valid is saved.</summary>
    public Point ResolveAnchor(int width)
    {
        // A saved anchor of exactly (0,0) counts as unset even when Anchored is true, so a strip
        // anchored at the origin falls through to the legacy or default position.
        if (Anchored && (AnchorX != 0 || AnchorY != 0))
        {
            var anchor = new Point(AnchorX, AnchorY);
            // The anchor is the right edge, so the probe starts one strip-width to its left; a
            // right edge at 1900 with width 300 probes from x = 1600.
            if (OnScreen(anchor.X - width, anchor.Y, width)) return anchor;
        }

        // Legacy files stored the top-left corner; zero in both means nothing was saved.
        if (X != 0 || Y != 0)
        {
            var legacy = new Point(X, Y);
            // Converts the legacy top-left into a right-edge anchor by adding the current width.
            if (OnScreen(legacy.X, legacy.Y, width)) return new Point(legacy.X + width, legacy.Y);
        }

        return DefaultAnchor();
    }

    public static Point DefaultAnchor()
    {
        // PrimaryScreen can be null, so the first connected screen stands in.
        var area = (Screen.PrimaryScreen ?? Screen.AllScreens[0]).WorkingArea;
        // Sits 16 pixels in from the top-right corner of the working area.
        return new Point(area.Right - 16, area.Top + 16);
    }

    public static void Save(
        Point anchor,
        bool compact,
        bool introduced,
        uint hotkeyModifiers,
        uint hotkeyKey,
        bool guideSeen,
        bool chartLeaveTipSeen,
        bool hidden,
        bool stopped,
        bool pinned)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            // Creates the LorlaLor\Companion folder on first save; existing folders are left as
            // they are.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // X and Y are never written, so after one save only the anchor is used.
            var data = new HudPlacement
            {
                AnchorX = anchor.X,
                AnchorY = anchor.Y,
                Anchored = true,
                Compact = compact,
                Introduced = introduced,
                GuideSeen = guideSeen,
                ChartLeaveTipSeen = chartLeaveTipSeen,
                Hidden = hidden,
                Stopped = stopped,
                Pinned = pinned,
                HotkeyModifiers = hotkeyModifiers,
                HotkeyKey = hotkeyKey
            };
            File.WriteAllText(FilePath, JsonSerializer.Serialize(data));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A profile that cannot be written to just keeps the previous placement.
        }
    }

    private static bool OnScreen(int x, int y, int width)
    {
        // At least 28 pixels wide and tall, so a zero or tiny width still needs a visible patch on
        // some screen.
        var probe = new Rectangle(x, y, Math.Max(28, width), 28);
        return Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(probe));
    }
}
