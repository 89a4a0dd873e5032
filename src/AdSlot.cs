using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// <summary>
/// A house or partner ad: one creative's label and sublabel, rotating through the policy's
/// creatives. "bar" sits on the desk, "markup" on the markup window; each takes its own height
/// from the policy, and 0 while ads are not shown.
/// </summary>
internal sealed class AdSlot : Control
{
    private readonly string _placement;
    private readonly System.Windows.Forms.Timer _rotate = new();
    private readonly Font _subFont = new("Segoe UI", 7.5f);
    private CompanionAdCreative? _creative;
    private bool _paused, _hot;

    public AdSlot(string placement)
    {
        _placement = placement;
        Height = 0;
        Cursor = Cursors.Hand;
        Font = new Font("Segoe UI", 8.25f, FontStyle.Bold);
        BackColor = SpikeBrand.Bg;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        _rotate.Tick += (_, _) => Rotate();
        // The markup window is no child of the desk, so the slot repaints its own accent.
        SpikeBrand.PaletteChanged += OnPalette;
        Click += (_, _) => Open();
    }

    /// <summary>
    /// Sizes the slot from the policy and keeps its creative while the policy still serves it, so
    /// the desk can call this on every reflow without the ad flickering or its rotation restarting.
    /// </summary>
    public void ApplyPolicy()
    {
        var policy = CompanionPolicyStore.Current;
        var creatives = CompanionPolicyStore.ActiveCreatives;
        if (_creative is null || !creatives.Contains(_creative)) ShowCreative(CompanionPolicyStore.PickCreative(creatives));
        Height = CompanionPolicyStore.AdsVisible && _creative is not null
            ? (_placement == "markup" ? policy.AdMarkupHeight : policy.AdBarHeight)
            : 0;
        // A rotate time of 0 or less, or a single creative, means no rotation.
        var interval = policy.AdRotateSeconds * 1000;
        if (Height > 0 && interval > 0 && creatives.Count > 1)
        {
            if (_rotate.Interval != interval) _rotate.Interval = interval;
            if (!_paused) _rotate.Start();
        }
        else _rotate.Stop();
    }

    /// <summary>Holds the current creative, e.g. while a side panel owns the screen.</summary>
    public void PauseRotation()
    {
        _paused = true;
        _rotate.Stop();
    }

    public void ResumeRotation()
    {
        _paused = false;
        ApplyPolicy();
    }

    /// <summary>The next creative, by weight among the others, so each turn shows a new one.</summary>
    private void Rotate()
    {
        var others = CompanionPolicyStore.ActiveCreatives.Where(c => c != _creative).ToList();
        if (others.Count > 0) ShowCreative(CompanionPolicyStore.PickCreative(others));
        ApplyPolicy();
    }

    private void ShowCreative(CompanionAdCreative? creative)
    {
        _creative = creative;
        Text = creative?.Label ?? "";
        Invalidate();
    }

    private void Open()
    {
        var url = _creative?.ClickUrl;
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception) { }
    }

    private void OnPalette(object? sender, EventArgs e) => Invalidate();

    protected override void OnMouseEnter(EventArgs e)
    {
        _hot = true; Invalidate(); base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hot = false; Invalidate(); base.OnMouseLeave(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            SpikeBrand.PaletteChanged -= OnPalette;
            _rotate.Stop();
            _rotate.Dispose();
            _subFont.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SpikeBrand.Bg);
        if (_creative is null || Height < 8) return;
        using (var path = TzChrome.Path(0, 0, Width - 1, Height - 1, 6))
        {
            using (var fill = new SolidBrush(_hot ? SpikeBrand.AccentWash : SpikeBrand.Panel))
                g.FillPath(fill, path);
            using (var rim = new Pen(_hot ? SpikeBrand.Accent : Color.FromArgb(58, 74, 86)))
                g.DrawPath(rim, path);
        }

        // The AD tag keeps the slot honest about what it is.
        const TextFormatFlags singleLine = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
        TextRenderer.DrawText(g, "AD", _subFont, new Rectangle(Width - 24, 3, 20, 12), SpikeBrand.Muted, TextFormatFlags.Right | TextFormatFlags.NoPadding);
        // With a sublabel the two lines share the middle; without, the label is centred alone.
        bool sub = !string.IsNullOrWhiteSpace(_creative.Sublabel) && Height >= 32;
        var label = sub ? new Rectangle(8, Height / 2 - 15, Width - 36, 15) : new Rectangle(8, 0, Width - 36, Height);
        TextRenderer.DrawText(g, Text, Font, label, SpikeBrand.Accent, singleLine);
        if (sub)
            TextRenderer.DrawText(g, _creative.Sublabel, _subFont, new Rectangle(8, Height / 2 + 1, Width - 16, 14), SpikeBrand.Muted, singleLine);
    }
}
