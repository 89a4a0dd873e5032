using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// <summary>
/// A thin scrollbar in the desk's colours: Value runs 0..Maximum in rows, the thumb drags and a
/// click on the track pages by the visible rows.
/// </summary>
internal sealed class BrandVScroll : Control
{
    private int _maximum, _visible = 1, _value;
    private bool _hot, _dragging;
    private int _dragY, _dragValue;

    public BrandVScroll()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        BackColor = SpikeBrand.Bg;
    }

    public int Maximum => _maximum;

    /// <summary>Kept inside 0..Maximum; a real change raises ValueChanged.</summary>
    public int Value
    {
        get => _value;
        set
        {
            var v = Math.Clamp(value, 0, _maximum);
            if (v == _value) return;
            _value = v;
            Invalidate();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? ValueChanged;

    /// <summary>Follows the list it scrolls: no ValueChanged, since the list is already there.</summary>
    public void SetRange(int maximum, int visible, int value)
    {
        _maximum = Math.Max(0, maximum);
        _visible = Math.Max(1, visible);
        _value = Math.Clamp(value, 0, _maximum);
        Invalidate();
    }

    /// <summary>
    /// The thumb's share of the track is the visible share of the rows, never under 12 px. Example:
    /// 5 of 12 rows on a 96 px track gives a 40 px thumb.
    /// </summary>
    private Rectangle Thumb()
    {
        int h = Math.Min(Height, Math.Max(12, Height * _visible / (_maximum + _visible)));
        int top = _maximum == 0 ? 0 : (Height - h) * _value / _maximum;
        return new Rectangle(1, top, Width - 2, h);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && _maximum > 0)
        {
            var thumb = Thumb();
            if (thumb.Contains(e.Location))
            {
                _dragging = true;
                _dragY = e.Y;
                _dragValue = _value;
                Capture = true;
            }
            else Value += e.Y < thumb.Top ? -_visible : _visible;
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragging)
        {
            // Pixels moved map onto rows over the track the thumb can travel.
            int travel = Math.Max(1, Height - Thumb().Height);
            Value = _dragValue + (int)Math.Round((e.Y - _dragY) * (double)_maximum / travel);
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (_dragging)
        {
            _dragging = false;
            Capture = false;
            Invalidate();
        }
        base.OnMouseUp(e);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hot = true; Invalidate(); base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hot = false; Invalidate(); base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SpikeBrand.Bg);
        using (var track = TzChrome.Path(2, 0, Width - 5, Height - 1, 2))
        using (var fill = new SolidBrush(SpikeBrand.Panel))
            g.FillPath(fill, track);
        var t = Thumb();
        using var thumb = TzChrome.Path(t.X, t.Y, t.Width - 1, t.Height - 1, 3);
        using var ink = new SolidBrush(_hot || _dragging ? SpikeBrand.Accent : SpikeBrand.Muted);
        g.FillPath(ink, thumb);
    }
}
