using System;
using System.Drawing;

namespace LorlaLor.Companion;

/// Brand palette — the web app tokens (`--app-primary` #00F2FF, `--app-secondary`
/// #FF9F00, dark background, muted grey, green/red P&L).
internal static class SpikeBrand
{
    public const string ProductName = "LORLALOR";

    /// Friendly name shown in the companion UI.
    public const string PartnerName = "LorlaLor";

    /// Unique per partner platform. Blank here.
    public const string PartnerCode = "";
    public const string Monogram = "TZ";

    /// The working defaults.
    public static readonly Color DefaultAccent = Color.FromArgb(0, 242, 255);
    public static readonly Color DefaultSecondary = Color.FromArgb(255, 159, 0);

    /// The platform accent — every action, hover and highlight comes from this.
    /// Mutable: ApplyPartner recolours the whole surface (PaletteChanged tells
    /// listeners to repaint).
    public static Color Accent { get; private set; } = DefaultAccent;
    public static Color Secondary { get; private set; } = DefaultSecondary;

    /// A fixed rule allows three losses in one day.
    public const int MaxLosingTrades = 3;

    public static event EventHandler PaletteChanged;

    // ── Surfaces ──
    /// The whole HUD ground — near-black with a faint blue cast.
    public static readonly Color Bg = Color.FromArgb(10, 14, 18);
    public static readonly Color Panel = Color.FromArgb(20, 27, 34);

    // ── Text ──
    public static readonly Color Text = Color.FromArgb(232, 238, 242);
    public static readonly Color Muted = Color.FromArgb(139, 152, 165);

    // ── P&L + states ──
    public static readonly Color Win = Color.FromArgb(57, 255, 20);
    public static readonly Color Loss = Color.FromArgb(255, 59, 74);
    public static readonly Color Danger = Color.FromArgb(255, 45, 45);
    public static readonly Color DangerBg = Color.FromArgb(58, 20, 22);
    public static readonly Color Amber = Color.FromArgb(255, 176, 32);

    /// A translucent yellow highlight.
    public static readonly Color Highlight = Color.FromArgb(96, 255, 214, 0);

    /// The accent as a surface wash for selected rows / shot cards.
    public static Color AccentWash => Mix(Bg, Accent, 0.16f);
    /// Ink that reads on the accent — a dark partner colour gets white type.
    public static Color OnAccent => Luma(Accent) > 150 ? Bg : Color.White;

    /// Recolour the surface from partner colours. Fires PaletteChanged only
    /// when a colour actually changes.
    public static void ApplyPartner(string accentHex, string secondaryHex)
    {
        // A missing or malformed hex value falls back to the default colour, not to the current
        // one.
        Color a = ParseHex(accentHex) ?? DefaultAccent;
        Color s = ParseHex(secondaryHex) ?? DefaultSecondary;
        // Colours are compared by ARGB value, so the same colour from a different source does not
        // fire the event.
        if (a.ToArgb() == Accent.ToArgb() && s.ToArgb() == Secondary.ToArgb())
            return;
        Accent = a;
        Secondary = s;
        PaletteChanged?.Invoke(null, EventArgs.Empty);
    }

    private static Color Mix(Color ground, Color ink, float amount)
    {
        float k = 1 - amount;
        // A linear blend. With amount 0.16, 84% of the ground colour is mixed with 16% of the ink.
        return Color.FromArgb((int)(ground.R * k + ink.R * amount),
            (int)(ground.G * k + ink.G * amount),
            (int)(ground.B * k + ink.B * amount));
    }

    /// <summary>
    /// A weighted sum of 0.299R + 0.587G + 0.114B, giving 0–255. For the default accent it is (0 +
    /// 142054 + 29070)/1000 = 171, above 150, so OnAccent returns the dark Bg.
    /// </summary>
    private static int Luma(Color color) => (color.R * 299 + color.G * 587 + color.B * 114) / 1000;

    private static Color? ParseHex(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        string v = hex.Trim();
        if (v.StartsWith('#')) v = v[1..];
        // Six digits are treated as opaque RGB. Eight digits are read as AARRGGBB. Any other
        // length gives null.
        if (v.Length == 6) v = "FF" + v;
        return v.Length == 8 && uint.TryParse(v, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out uint argb)
            ? Color.FromArgb((int)argb)
            : null;
    }

    public static readonly (string, string)[] SampleRules =
    [
        ("ENTRY", "Wait for the setup"),
        ("STOP", "Stop is placed"),
        ("EXIT", "Target is planned")
    ];
}
