/*
 * Keeps a borderless panel placed beside its host's window and moves it again whenever the host
 * moves or resizes, or the panel resizes. Attach subscribes to those events and places the panel
 * once. PlaceBeside works out the point: right of the host if that fits, otherwise left, otherwise
 * whichever side has more room, then clamped into the work area. Repositioning pauses while a text
 * box inside the panel has focus. Closing the panel calls Dispose, which unsubscribes every
 * handler.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LorlaLor.Companion;

// Keeps a borderless helper panel attached beside its host window, following it
// as the host moves or resizes.
internal sealed class HudSideDock : IDisposable
{
    // Space kept between the panel, its host and the work-area edges.
    private const int Gap = 8;

    private readonly Form _panel;
    private readonly Control _track;
    private bool _disposed;
    /// <summary>
    /// Set only while Place runs, so an event raised by moving the panel cannot start a second
    /// Place inside the first.
    /// </summary>
    private bool _placing;

    private HudSideDock(Form panel, Control host)
    {
        _panel = panel;
        // Tracks the host's top-level form, so dragging the window, not just moving the control
        // within it, triggers placement; a control with no form is tracked itself.
        _track = host as Form ?? host.FindForm() ?? host;
        _track.LocationChanged += OnHostChanged;
        _track.SizeChanged += OnHostChanged;
        _panel.SizeChanged += OnPanelChanged;
        _panel.FormClosed += OnPanelClosed;
        Place();
    }

    public static HudSideDock Attach(Form panel, Control host)
    {
        return new HudSideDock(panel, host);
    }

    /// <summary>Right of the host when that fits on its screen, else left, shifted to stay inside the work area.</summary>
    public static Point PlaceBeside(Control host, Size panelSize, int gap = Gap)
    {
        var area = Screen.FromControl(host).WorkingArea;
        var bounds = HostBounds(host);

        var rightX = bounds.Right + gap;
        var leftX = bounds.Left - gap - panelSize.Width;
        var rightFits = rightX + panelSize.Width <= area.Right - gap;
        var leftFits = leftX >= area.Left + gap;

        int x;
        if (rightFits)
        {
            x = rightX;
        }
        else if (leftFits)
        {
            x = leftX;
        }
        else
        {
            // Neither side fits whole; keep it on whichever side has the room.
            var roomRight = area.Right - bounds.Right;
            // Example: work area 0–1920, host 300–1700, panel 400 wide. Right needs 2108, which is
            // past 1912; left starts at -108, which is below 8. Room on the left is 300 and on the
            // right 220, so the left side is chosen and the next line clamps x to 8.
            x = bounds.Left - area.Left > roomRight ? leftX : rightX;
        }

        x = Math.Max(area.Left + gap, Math.Min(x, area.Right - panelSize.Width - gap));
        // Aligns the panel's top with the host's top but keeps its whole height inside the work
        // area.
        var y = Math.Max(area.Top + gap, Math.Min(bounds.Top, area.Bottom - panelSize.Height - gap));
        return new Point(x, y);
    }

    public void Place()
    {
        if (_disposed || _panel.IsDisposed || _placing) return;
        _placing = true;
        try
        {
            var target = PlaceBeside(_track, _panel.Size);
            if (_panel.Location != target) _panel.Location = target;
        }
        finally
        {
            _placing = false;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _track.LocationChanged -= OnHostChanged;
        _track.SizeChanged -= OnHostChanged;
        _panel.SizeChanged -= OnPanelChanged;
        _panel.FormClosed -= OnPanelClosed;
    }

    private void OnHostChanged(object? sender, EventArgs e)
    {
        // The panel is not moved while the user is typing in one of its text boxes.
        if (IsTypingInPanel()) return;
        Place();
    }

    private void OnPanelChanged(object? sender, EventArgs e)
    {
        if (IsTypingInPanel()) return;
        Place();
    }

    private void OnPanelClosed(object? sender, FormClosedEventArgs e)
    {
        Dispose();
    }

    private bool IsTypingInPanel()
    {
        if (_panel.IsDisposed || !_panel.ContainsFocus) return false;
        var active = _panel.ActiveControl;
        while (active != null)
        {
            if (active is TextBox or RichTextBox) return true;
            if (active.Controls.Count > 0)
            {
                foreach (Control child in active.Controls)
                    if (child is TextBox && child.Focused) return true;
            }

            // Descends through nested containers to their innermost active control; it stops when
            // a control is not a container.
            active = (active as ContainerControl)?.ActiveControl;
        }

        return false;
    }

    private static Rectangle HostBounds(Control host)
    {
        if (host is Form form) return form.Bounds;

        try
        {
            // A child control's screen rectangle. If that call throws, it falls back to the form's
            // bounds or the control's own parent-relative bounds.
            return new Rectangle(host.PointToScreen(Point.Empty), host.Size);
        }
        catch
        {
            return host.FindForm()?.Bounds ?? host.Bounds;
        }
    }
}
