/*
 * Covers a single monitor with a borderless, topmost form and paints that monitor's captured
 * bitmap. It also tracks a left-button drag. The drag fields feed SelectionRect, which serves two
 * callers. OnPaint uses it to show the bright region, and OnMouseUp clips it and passes it to
 * SnipController.Complete. Short drags, a plain click, right-click and Esc all go to
 * SnipController.Cancel. The form owns both the dimmed copy and the ScreenShot and disposes them
 * on close, so the controller must read what it needs from the shot before closing overlays.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// One per monitor. Shows the captured bitmap dimmed outside the user's drag
/// selection. Esc or right-click cancels. Mouse up hands the crop to the snip controller.
internal sealed class SnipOverlayForm : Form
{
    private readonly ScreenShot _shot;
    /// <summary>
    /// Tinted once in the constructor, so each paint just draws two cached bitmaps instead of
    /// re-dimming.
    /// </summary>
    private readonly Bitmap _dimmed;
    private Point _start;
    private Point _current;
    private bool _dragging;
    /// <summary>
    /// Becomes true only after the pointer travels more than 2 pixels on either axis from _start.
    /// Until then OnPaint shows the hint and mouse-up cancels.
    /// </summary>
    private bool _moved;

    public SnipOverlayForm(ScreenShot shot)
    {
        _shot = shot;
        _dimmed = Dim(shot.Bitmap);

        // Prevents rescaling, so client coordinates can be used directly as pixel coordinates in
        // the shot bitmap.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        Cursor = Cursors.Cross;
        BackColor = Color.Black;
        DoubleBuffered = true;

        Bounds = shot.Screen.Bounds;
        Text = "LorlaLor snip";
    }

    protected override CreateParams CreateParams
    {
        get
        {
            // ToolWindow keeps it out of the taskbar / alt-tab while it's on top.
            // NoActivate would swallow keyboard focus and we'd lose the Esc hook.
            CreateParams cp = base.CreateParams;
            cp.ExStyle |= 0x80;   // WS_EX_TOOLWINDOW
            return cp;
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // reassert position in case the DPI / monitor changed between construction and show
        Bounds = _shot.Screen.Bounds;
        NativeMethods.KeepTopMost(Handle);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _dimmed.Dispose();
        _shot.Dispose();
        base.OnFormClosed(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            e.Handled = true;
            // Cancel closes this overlay and every other one, then restores the hidden windows.
            SnipController.Cancel();
        }
        base.OnKeyDown(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            SnipController.Cancel();
            return;
        }

        if (e.Button != MouseButtons.Left)
        {
            base.OnMouseDown(e);
            return;
        }

        _dragging = true;
        _moved = false;
        _start = e.Location;
        _current = e.Location;
        // Capturing the mouse keeps move and up events coming here even if the pointer leaves this
        // monitor. Such points are clipped to the bitmap on release.
        Capture = true;
        Invalidate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragging)
        {
            _current = e.Location;
            if (Math.Abs(_current.X - _start.X) > 2 || Math.Abs(_current.Y - _start.Y) > 2)
                _moved = true;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // A mouse-up without a left-button drag begun on this form is passed through unchanged.
        if (!_dragging || e.Button != MouseButtons.Left)
        {
            base.OnMouseUp(e);
            return;
        }

        _dragging = false;
        Capture = false;
        _current = e.Location;

        Rectangle rect = SelectionRect();
        // Clips to the bitmap. For example, on a 1920-wide capture a drag from (1900,50) to
        // (2100,300) becomes X 1900, Y 50, 20×250.
        rect.Intersect(new Rectangle(0, 0, _shot.Bitmap.Width, _shot.Bitmap.Height));

        // Anything under 8 pixels on a side, or a drag that never passed the move threshold, is
        // treated as a stray click. The 20×250 example above passes.
        if (!_moved || rect.Width < 8 || rect.Height < 8)
        {
            SnipController.Cancel();
            return;
        }

        SnipController.Complete(_shot, rect);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.DrawImage(_dimmed, 0, 0);

        if (_moved)
        {
            Rectangle rect = SelectionRect();
            // Zero width or height occurs when start and current share an X or Y.
            if (rect.Width > 0 && rect.Height > 0)
            {
                // punch through to the bright screenshot inside the selection
                g.SetClip(rect);
                // Both bitmaps are drawn at the origin, so clipping to the selection shows the
                // undimmed pixels in exactly that area.
                g.DrawImage(_shot.Bitmap, 0, 0);
                g.ResetClip();

                using var border = new Pen(SpikeBrand.Accent, 2f);
                // DrawRectangle covers width+1 by height+1 pixels, so 1 is subtracted. The floor
                // of 1 keeps a very thin selection visible.
                g.DrawRectangle(border, rect.X, rect.Y, Math.Max(1, rect.Width - 1), Math.Max(1, rect.Height - 1));

                DrawSizeLabel(g, rect);
            }
        }
        else
        {
            DrawHint(g);
        }
    }

    private Rectangle SelectionRect()
    {
        int x = Math.Min(_start.X, _current.X);
        int y = Math.Min(_start.Y, _current.Y);
        int r = Math.Max(_start.X, _current.X);
        int b = Math.Max(_start.Y, _current.Y);
        // Min/max makes drag direction irrelevant. Dragging from (300,200) to (100,50) gives X
        // 100, Y 50, 200×150.
        return Rectangle.FromLTRB(x, y, r, b);
    }

    private static void DrawSizeLabel(Graphics g, Rectangle rect)
    {
        string text = $"{rect.Width} × {rect.Height}";
        using var font = new Font("Segoe UI", 9f, FontStyle.Bold);
        SizeF sz = g.MeasureString(text, font);

        // The label is right-aligned under the selection. If it would run past the bottom of the
        // visible area it flips above the selection, and x is held at least 4 from the left edge.
        float x = rect.Right - sz.Width - 10;
        float y = rect.Bottom + 6;
        if (y + sz.Height > g.VisibleClipBounds.Height)
            y = rect.Top - sz.Height - 6;
        if (x < 4)
            x = 4;

        var bg = new RectangleF(x - 4, y - 2, sz.Width + 8, sz.Height + 4);
        using var bgBrush = new SolidBrush(Color.FromArgb(180, 0, 0, 0));
        using var txtBrush = new SolidBrush(SpikeBrand.Text);
        g.FillRectangle(bgBrush, bg);
        g.DrawString(text, font, txtBrush, x, y);
    }

    private static void DrawHint(Graphics g)
    {
        using var font = new Font("Segoe UI", 16f, FontStyle.Bold);
        const string hint = "Drag a region     Esc cancels";
        SizeF sz = g.MeasureString(hint, font);
        // Centred horizontally, but never closer than 16 pixels to the left edge.
        float x = Math.Max(16, (g.VisibleClipBounds.Width - sz.Width) / 2);
        float y = 28;
        using var bg = new SolidBrush(Color.FromArgb(160, 0, 0, 0));
        using var fg = new SolidBrush(Color.White);
        g.FillRectangle(bg, x - 12, y - 6, sz.Width + 24, sz.Height + 12);
        g.DrawString(hint, font, fg, x, y);
    }

    /// multiply-tint the whole bitmap down to ~57% brightness.
    private static Bitmap Dim(Bitmap source)
    {
        var copy = new Bitmap(source.Width, source.Height, source.PixelFormat);
        using Graphics g = Graphics.FromImage(copy);
        g.DrawImage(source, 0, 0);
        // Black at alpha 110 leaves 145/255 of each channel, about 57% brightness.
        using var brush = new SolidBrush(Color.FromArgb(110, 0, 0, 0));
        g.FillRectangle(brush, 0, 0, copy.Width, copy.Height);
        return copy;
    }
}
