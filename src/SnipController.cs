/*
 * Runs one screen snip from start to finish. It hides the HUD and an optional extra window,
 * captures every monitor, and shows one overlay per capture. When a drag completes, it crops the
 * selection and opens a markup dialog on that monitor. All state is static and shared: IsSnipping
 * blocks re-entry, _attachAfter carries the callback from BeginCore to Complete, and
 * _hideWhileSnipping remembers the extra window to bring back. Overlays call Cancel or Complete.
 * Both close every overlay and clear the flag. Hidden windows return at once on cancel or failure,
 * and otherwise only when the markup dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace LorlaLor.Companion;

internal static class SnipController
{
    public static bool IsSnipping { get; private set; }
    public static HudForm Hud { get; private set; }

    public static void BindHud(HudForm hud) => Hud = hud;

    public static void Begin(HudForm hud) => BeginCore(hud, attachAfter: null, hideExtra: null);

    /// Snip → markup dialog on the snipped monitor → the image is handed to onAttached.
    public static void BeginForTradeAfter(HudForm hud, Form? hideExtra, Action<byte[]> onAttached) =>
        BeginCore(hud, attachAfter: onAttached, hideExtra);

    private static Action<byte[]>? _attachAfter;
    private static Form? _hideWhileSnipping;

    private static void BeginCore(HudForm hud, Action<byte[]>? attachAfter, Form? hideExtra)
    {
        // A second start while overlays are up is ignored rather than stacking a new capture.
        if (IsSnipping)
            return;
        Hud = hud;

        // Only one markup: a fresh snip restarts it.
        if (Markup is { IsDisposed: false } m && m.HasMarks)
        {
            // The prompt appears only when the open markup has marks; an unmarked one is closed
            // silently. Answering Cancel leaves the existing markup, its callback and its hidden
            // window untouched.
            DialogResult discard = MessageBox.Show(
                Markup, "Discard the current markup?", "LorlaLor Companion",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            if (discard != DialogResult.OK)
                return;
        }
        if (Markup is { IsDisposed: false } doomed)
        {
            // Markup is cleared first so the closing form's handler sees it is no longer current
            // and leaves the property alone.
            Markup = null;
            doomed.Close();
        }
        // Set once the old markup is gone: its close restores and clears the window it hid, and a
        // kept markup still owns it.
        _attachAfter = attachAfter;
        _hideWhileSnipping = hideExtra;

        IsSnipping = true;
        hud.Hide();
        if (hideExtra is { IsDisposed: false })
            hideExtra.Hide();
        // Pumps messages so the hides actually take effect before the capture, keeping the panels
        // out of the screenshot.
        Application.DoEvents();

        // give the desktop a beat to repaint now that the panel is away
        Thread.Sleep(160);

        List<ScreenShot> shots;
        try
        {
            shots = ScreenCapture.CaptureAll();
        }
        catch (Exception ex)
        {
            // Capture failed: undo the flag, the callback and the hidden windows before reporting.
            IsSnipping = false;
            _attachAfter = null;
            RestoreHidden();
            hud.SetStatus($"Couldn't capture the screen. Exclusive fullscreen can block this — use windowed or borderless. {ex.Message}",
                clearAfterMs: 5000);
            return;
        }

        foreach (ScreenShot shot in shots)
        {
            var overlay = new SnipOverlayForm(shot);
            // Each overlay removes itself from Forms when it closes, so the list only ever holds
            // live overlays.
            overlay.FormClosed += (_, _) => Forms.Remove(overlay);
            Forms.Add(overlay);
        }

        foreach (SnipOverlayForm f in Forms)
            f.Show();

        // focus the monitor the cursor is on so ESC works immediately
        SnipOverlayForm focus = Forms.FirstOrDefault(f => f.Bounds.Contains(Cursor.Position)) ?? Forms[0];
        focus.Activate();
    }

    private static void RestoreHidden()
    {
        Hud?.ShowHud();
        if (_hideWhileSnipping is { IsDisposed: false })
        {
            _hideWhileSnipping.Show();
            _hideWhileSnipping.Activate();
        }
        // Cleared even when the window was already disposed, so a later restore cannot show it
        // again.
        _hideWhileSnipping = null;
    }

    public static void Cancel()
    {
        CloseOverlays();
        IsSnipping = false;
        _attachAfter = null;
        RestoreHidden();
        Hud?.SetStatus("Snip cancelled");
    }

    public static void Complete(ScreenShot shot, Rectangle cropRect)
    {
        Bitmap cropped;
        try
        {
            // This runs before CloseOverlays because closing an overlay disposes its ScreenShot,
            // bitmap included. A crop failure restores everything the same way Cancel does.
            cropped = shot.Bitmap.Clone(cropRect, PixelFormat.Format32bppArgb);
        }
        catch (Exception ex)
        {
            CloseOverlays();
            IsSnipping = false;
            _attachAfter = null;
            RestoreHidden();
            Hud?.SetStatus($"Couldn't crop that region. {ex.Message}");
            return;
        }

        Screen screen = shot.Screen;
        // The callback is taken and cleared here, so it reaches only this markup dialog and never
        // a later snip.
        Action<byte[]> attachAfter = _attachAfter;
        _attachAfter = null;

        // The snip is done; close its overlays. The markup dialog takes over.
        CloseOverlays();
        IsSnipping = false;

        var markup = new MarkupForm(cropped, screen, attachAfter);
        Markup = markup;
        markup.FormClosed += (_, _) =>
        {
            // Clears the property only if no newer markup has replaced this one.
            if (ReferenceEquals(Markup, markup))
                Markup = null;
            RestoreHidden();
        };
        markup.Show();
        markup.Activate();
    }

    private static void CloseOverlays()
    {
        // Iterates a copy because each Close raises FormClosed, which removes that overlay from
        // Forms.
        foreach (SnipOverlayForm f in Forms.ToArray())
            f.Close();
        Forms.Clear();
    }

    public static MarkupForm Markup { get; private set; }

    private static readonly List<SnipOverlayForm> Forms = new();
}
