/*
 * Starts the companion desktop app and supplies its Week 1 checklist window. Main either runs the
 * self-test, wakes an already running instance through a named event and exits, or runs the launch
 * steps and then the HUD's message loop. The checklist is a borderless form whose open instance is
 * tracked through a static reference. ShowNear builds it, ties it to the HUD's visibility and
 * closing, and docks it beside the HUD. NotifyProgress lets other code make it reload progress
 * from TrialWeekStore and rebuild its four steps, each a custom-painted panel whose look follows
 * its done, clickable and hover state.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace LorlaLor.Companion;

internal static class Program
{
    /// <summary>
    /// STAThread puts the UI thread in the single-threaded apartment that Windows Forms expects.
    /// </summary>
    [System.STAThread]
    private static int Main(string[] args)
    {
        // In self-test mode the instance check and UI are skipped, and SelfTest's return value
        // becomes the process exit code.
        if (args.Contains("--selftest")) return SelfTest.Run();
        // One desk per session: a second launch wakes the running one (HudForm.WaitForShow) and leaves.
        using var show = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "Local\\LorlaLor.Companion.Show", out var first);
        if (!first)
        {
            // Setting the auto-reset event releases one waiting thread; this launch then exits
            // with 0 without showing any window.
            show.Set();
            return 0;
        }

        // Launch steps run before visual styles are enabled and before the HUD form exists.
        StartupLaunch.Run();
        System.Windows.Forms.Application.EnableVisualStyles();
        // Application.Run blocks until the HUD form closes; only then does Main return 0.
        System.Windows.Forms.Application.Run(new HudForm());
        return 0;
    }
}

// Week 1 checklist. It follows the HUD: while the HUD is open and visible it stays attached to it, and it
// goes away the moment the HUD hides or closes.
internal sealed class Week1ChecklistForm : System.Windows.Forms.Form
{
    /// <summary>
    /// ShowNear sets this. The FormClosed handler and OnFormClosed clear it only while it still
    /// points at their own instance, so closing an older checklist never forgets a newer one.
    /// </summary>
    static Week1ChecklistForm _open;

    // IsActive answers for the whole process.
    public static bool IsActive => _open is { IsDisposed: false, Visible: true };

    /// <summary>
    /// Step i sits at StepsTop + i * (StepH + StepGap), so the four steps start at 74, 148, 222 and
    /// 296, and the last ends at 362, above the footer at 378.
    /// </summary>
    const int StepH = 66;
    const int StepGap = 8;
    const int StepsTop = 74;

    readonly AccountStore _account;
    readonly Action _openZone;
    readonly Action _openRules;   // "open Rules" — where the first-rule step lands
    readonly Action _openShots;    // "open Shots" — where the chart-shot step lands
    readonly Action _openLog;      // "open Log" — where Log-a-trade lands
    readonly Action _onLater;
    readonly List<System.Windows.Forms.Control> _stepControls = new();
    System.Windows.Forms.Label _progress;
    BrandButton _later;

    // HUD attachment — when the HUD isn't shown, the checklist closes.
    System.Windows.Forms.Form _ownerHud;      // the Companion form we're attached to
    /// <summary>
    /// Created by HudSideDock.Attach in ShowNear and disposed in OnFormClosed.
    /// </summary>
    HudSideDock _dock;
    /// <summary>
    /// Set by CloseSafe so that a second HUD event arriving while the form closes does not call
    /// Close again.
    /// </summary>
    bool _closing;

    public Week1ChecklistForm(AccountStore account, Action openZone = null, Action openRules = null,
        Action openShots = null, Action openLog = null, Action onLater = null)
    {
        _account = account;
        _openZone = openZone;
        _openRules = openRules;
        _openShots = openShots;
        _openLog = openLog;
        _onLater = onLater;

        Text = "Week 1";
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        StartPosition = System.Windows.Forms.FormStartPosition.Manual;   // HUD-relative placement, not screen-centre
        ShowInTaskbar = false;
        TopMost = false;                                  // follows the Companion window, never stands alone
        ClientSize = new System.Drawing.Size(360, 430);
        BackColor = SpikeBrand.Bg;
        ForeColor = SpikeBrand.Text;
        KeyPreview = true;
        DoubleBuffered = true;

        // A MissionDay of zero or less is shown as day 1.
        var day = DeskEntitlement.MissionDay > 0 ? DeskEntitlement.MissionDay : 1;
        Controls.Add(new System.Windows.Forms.Label
        {
            Text = $"MISSION DAY {day}",
            Font = new System.Drawing.Font("Segoe UI", 11f, System.Drawing.FontStyle.Bold),
            ForeColor = SpikeBrand.Accent,
            BackColor = SpikeBrand.Bg,
            Bounds = new System.Drawing.Rectangle(20, 16, 320, 22)
        });
        Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Shift your trading in 7 days.",
            Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold),
            ForeColor = SpikeBrand.Text,
            BackColor = SpikeBrand.Bg,
            Bounds = new System.Drawing.Rectangle(20, 42, 320, 22)
        });

        _later = new BrandButton("LATER", false);
        // LATER closes the form before calling onLater. Escape and HUD-driven closing never call
        // onLater.
        _later.Click += (_, _) => { Close(); onLater?.Invoke(); };
        Controls.Add(_later);

        // BuildSteps runs here once and again on each NotifyProgress.
        BuildSteps();
    }

    /// <summary>
    /// Rebuilds the step panels and the progress label from a fresh TrialWeekStore.Load. Old
    /// controls are removed and disposed first so repeat calls neither stack nor leak them. The
    /// headings and the LATER button stay as they are.
    /// </summary>
    void BuildSteps()
    {
        foreach (var c in _stepControls)
        {
            Controls.Remove(c);
            c.Dispose();
        }

        _stepControls.Clear();
        if (_progress != null)
        {
            Controls.Remove(_progress);
            _progress.Dispose();
            _progress = null;
        }

        var trial = TrialWeekStore.Load();

        // This step has no action, so it is never clickable and only shows as done or not done.
        MakeGiftStep(0, "Open your chart", null, null, trial.DockDone, null);
        MakeGiftStep(1, "Sign in + add a rule", "TRADE IN THE ZONE", "Audio designed to fix your trading issues",
            trial.RulesDone, () => { Close(); _openRules?.Invoke(); });
        MakeGiftStep(2, "Take a chart shot", "REWIRE", "Sharpen your mind while you trade",
            trial.ShotDone, () => { Close(); _openShots?.Invoke(); });
        MakeGiftStep(3, "Log a trade", "ZONE", "Stay in the zone whatever happens",
            trial.LogTradeDone, () => { Close(); _openLog?.Invoke(); });

        // The footer row is fixed, so the client height becomes 378 + 48 = 426.
        var footerY = 378;
        if (_later != null)
        {
            _later.Bounds = new System.Drawing.Rectangle(20, footerY, 100, 32);
        }

        var n = TrialWeekStore.CompletedCount(trial);
        _progress = new System.Windows.Forms.Label
        {
            Text = $"{n} / 4 done",
            Font = new System.Drawing.Font("Segoe UI", 8f),
            ForeColor = SpikeBrand.Muted,
            BackColor = SpikeBrand.Bg,
            Bounds = new System.Drawing.Rectangle(140, footerY + 4, 200, 24),
            TextAlign = System.Drawing.ContentAlignment.MiddleRight
        };
        Controls.Add(_progress);
        ClientSize = new System.Drawing.Size(360, footerY + 48);
        // The rounded Region is rebuilt because the size may have changed; before a handle exists,
        // OnHandleCreated builds it instead.
        if (IsHandleCreated)
        {
            using var path = TzChrome.Path(0, 0, Width, Height, 12);
            Region = new System.Drawing.Region(path);
        }

        if (TrialWeekStore.IsComplete(trial))
        {
            // When all steps are done, the form closes itself. The close is posted through
            // BeginInvoke so it runs after this rebuild rather than inside it, and the IsDisposed
            // check skips a form closed in between.
            BeginInvoke(() => { if (!IsDisposed) Close(); });
        }
    }

    void MakeGiftStep(int index, string title, string unlockName, string unlockValue, bool done, Action action)
    {
        // Index 2, for example, gives 74 + 2 * (66 + 8) = 222.
        var y = StepsTop + index * (StepH + StepGap);
        var panel = new GiftStepPanel
        {
            Bounds = new System.Drawing.Rectangle(20, y, 320, StepH),
            Title = title,
            UnlockName = unlockName ?? "",
            UnlockValue = unlockValue ?? "",
            Done = done,
            CanAct = !done && action != null,
            Cursor = !done && action != null ? System.Windows.Forms.Cursors.Hand : System.Windows.Forms.Cursors.Default
        };

        // Click and hover are wired only for steps that are still open and have an action; other
        // steps keep the default cursor and do nothing on click.
        if (!done && action != null)
        {
            panel.Click += (_, _) => action();
            panel.MouseEnter += (_, _) =>
            {
                panel.Hot = true;
                panel.Invalidate();
            };
            panel.MouseLeave += (_, _) =>
            {
                panel.Hot = false;
                panel.Invalidate();
            };
        }

        _stepControls.Add(panel);
        Controls.Add(panel);
    }

    /// <summary>
    /// Can be called from a worker thread: the rebuild is marshalled onto the form's UI thread, and
    /// nothing happens when no checklist is open.
    /// </summary>
    public static void NotifyProgress()
    {
        var dialog = _open;
        if (dialog is null || dialog.IsDisposed)
        {
            return;
        }

        if (dialog.InvokeRequired)
        {
            // BeginInvoke throws InvalidOperationException once the window handle is gone; that
            // case is ignored.
            try { dialog.BeginInvoke(() => { if (!dialog.IsDisposed) dialog.BuildSteps(); }); }
            catch (InvalidOperationException) { }
        }
        else
        {
            dialog.BuildSteps();
        }
    }

    public static void ShowNear(System.Windows.Forms.Control host, AccountStore account,
        Action openZone = null, Action openRules = null, Action openShots = null, Action openLog = null,
        Action onLater = null)
    {
        // Any earlier checklist is closed first, so a call replaces the window rather than adding
        // a second one.
        CloseActive();
        var dialog = new Week1ChecklistForm(account, openZone, openRules, openShots, openLog, onLater);
        _open = dialog;
        // Clears the static only if no newer checklist has replaced this one since.
        dialog.FormClosed += (_, _) =>
        {
            if (ReferenceEquals(_open, dialog))
            {
                _open = null;
            }
        };

        var hud = host.FindForm();
        dialog._ownerHud = hud;
        // Track the HUD's visibility: when the HUD hides or closes, the checklist goes with it.
        if (hud != null)
        {
            // These handlers are removed in OnFormClosed, so the HUD's event lists do not keep a
            // closed checklist alive.
            hud.VisibleChanged += dialog.OnOwnerVisibleChanged;
            hud.FormClosed += dialog.OnOwnerClosed;
        }

        // The dock follows the HUD form when one is found, and otherwise the host control itself.
        dialog._dock = HudSideDock.Attach(dialog, hud ?? host);

        if (hud != null)
        {
            // With TopMost off, showing the checklist with the HUD as owner keeps it tied to the
            // HUD window for z-order and minimising.
            dialog.Show(hud);
        }
        else
        {
            dialog.Show();
        }
    }

    /// <summary>
    /// A normal close clears the static in OnFormClosed. If Close throws, the reference is dropped
    /// here so the next ShowNear does not retry that form.
    /// </summary>
    public static void CloseActive()
    {
        var d = _open;
        if (d is null || d.IsDisposed)
        {
            _open = null;
            return;
        }

        try
        {
            d.Close();
        }
        catch
        {
            _open = null;
        }
    }

    void OnOwnerVisibleChanged(object sender, EventArgs e)
    {
        // VisibleChanged fires on both show and hide, so visibility is checked; only hiding closes
        // the checklist.
        if (_ownerHud is not null && !_ownerHud.Visible)
        {
            CloseSafe();
        }
    }

    void OnOwnerClosed(object sender, EventArgs e) => CloseSafe();

    void CloseSafe()
    {
        // Stops a second close when both hide and close events from the HUD arrive.
        if (_closing || IsDisposed)
        {
            return;
        }

        _closing = true;
        try
        {
            Close();
        }
        catch
        {
        }
    }

    protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
    {
        // The dock is released and the HUD handlers are removed before base handling, so no later
        // HUD event reaches this closed form.
        _dock?.Dispose();
        _dock = null;
        if (_ownerHud is not null)
        {
            _ownerHud.VisibleChanged -= OnOwnerVisibleChanged;
            _ownerHud.FormClosed -= OnOwnerClosed;
            _ownerHud = null;
        }

        if (ReferenceEquals(_open, this))
        {
            _open = null;
        }

        base.OnFormClosed(e);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        using var path = TzChrome.Path(0, 0, Width, Height, 12);
        Region = new System.Drawing.Region(path);
    }

    protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
    {
        // Escape closes the form without calling onLater.
        if (keyData == System.Windows.Forms.Keys.Escape)
        {
            Close();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        base.OnPaint(e);
        // The border is inset by 1 and shrunk by 3 so the 1.2-pixel pen falls inside the rounded
        // Region, which clips anything outside it.
        using var path = TzChrome.Path(1, 1, Width - 3, Height - 3, 12);
        using var pen = new System.Drawing.Pen(SpikeBrand.Accent, 1.2f);
        e.Graphics.DrawPath(pen, path);
    }

    sealed class GiftStepPanel : System.Windows.Forms.Control
    {
        public bool Done { get; set; }
        public bool CanAct { get; set; }
        public bool Hot { get; set; }
        public string Title { get; set; } = "";
        public string UnlockName { get; set; } = "";
        public string UnlockValue { get; set; } = "";

        public GiftStepPanel()
        {
            // The panel paints itself completely with double buffering, and ResizeRedraw repaints
            // it whole whenever its bounds change.
            SetStyle(System.Windows.Forms.ControlStyles.AllPaintingInWmPaint |
                     System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer |
                     System.Windows.Forms.ControlStyles.UserPaint |
                     System.Windows.Forms.ControlStyles.ResizeRedraw, true);
            BackColor = SpikeBrand.Bg;
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var r = new System.Drawing.Rectangle(0, 0, Width - 1, Height - 1);
            using var path = TzChrome.Path(r.X, r.Y, r.Width, r.Height, 8);

            // A done step gets panel fill with muted text. An open clickable step gets the accent
            // wash, and on hover switches to accent fill with background-coloured text and mark.
            // An open step without an action is drawn muted, like a done one.
            var fill = Done ? SpikeBrand.Panel : (CanAct ? (Hot ? SpikeBrand.Accent : SpikeBrand.AccentWash) : SpikeBrand.Panel);
            var ink = Done ? SpikeBrand.Muted : (CanAct ? (Hot ? SpikeBrand.Bg : SpikeBrand.Text) : SpikeBrand.Muted);
            var accent = Done ? SpikeBrand.Accent : (CanAct ? (Hot ? SpikeBrand.Bg : SpikeBrand.Accent) : SpikeBrand.Muted);

            using (var bg = new System.Drawing.SolidBrush(fill))
            {
                g.FillPath(bg, path);
            }

            // The border is a faint muted line (alpha 80) unless the step can be acted on, in
            // which case it is accent.
            using var pen = new System.Drawing.Pen(Done || !CanAct ? System.Drawing.Color.FromArgb(80, SpikeBrand.Muted) : SpikeBrand.Accent, 1.2f);
            g.DrawPath(pen, path);

            // The 22-pixel mark is centred vertically; in a 66-pixel step its top is (66 - 22) / 2
            // = 22.
            DrawGiftMark(g, new System.Drawing.Rectangle(10, (Height - 22) / 2, 22, 22), accent, Done);

            using var bold = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold);
            using var tag = new System.Drawing.Font("Segoe UI", 7.5f, System.Drawing.FontStyle.Bold);
            using var prod = new System.Drawing.Font("Segoe UI", 7.5f);
            const int left = 40;
            // Text starts right of the mark; in a 320-wide panel textW is 320 - 40 - 12 = 268.
            var textW = Width - left - 12;

            System.Windows.Forms.TextRenderer.DrawText(g, Title, bold, new System.Drawing.Rectangle(left, 6, textW, 18), ink,
                System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.VerticalCenter);
            // With an unlock name, the title is followed by an UNLOCKS or UNLOCKED tag at y 26 and
            // the value at y 42. Without a name, a value alone moves up to y 28 in the accent
            // colour. With both fields blank, only the title is drawn.
            if (!string.IsNullOrWhiteSpace(UnlockName))
            {
                var tagText = (Done ? "UNLOCKED  " : "UNLOCKS  ") + UnlockName.ToUpperInvariant();
                System.Windows.Forms.TextRenderer.DrawText(g, tagText, tag, new System.Drawing.Rectangle(left, 26, textW, 14), accent,
                    System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.VerticalCenter);
                if (!string.IsNullOrWhiteSpace(UnlockValue))
                {
                    System.Windows.Forms.TextRenderer.DrawText(g, UnlockValue, prod, new System.Drawing.Rectangle(left, 42, textW, 16), ink,
                        System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.VerticalCenter);
                }
            }
            else if (!string.IsNullOrWhiteSpace(UnlockValue))
            {
                System.Windows.Forms.TextRenderer.DrawText(g, UnlockValue, prod, new System.Drawing.Rectangle(left, 28, textW, 18), accent,
                    System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.VerticalCenter);
            }
        }

        // A reward gift box — lid, ribbon, bow - drawn in the step's accent. The "done" state keeps the ✓.
        static void DrawGiftMark(System.Drawing.Graphics g, System.Drawing.Rectangle box, System.Drawing.Color ink, bool done)
        {
            if (done)
            {
                using var f = new System.Drawing.Font("Segoe UI", 12f, System.Drawing.FontStyle.Bold);
                System.Windows.Forms.TextRenderer.DrawText(g, "✓", f, box, ink, System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);
                return;
            }

            // For the 22-pixel box at (10, 22), cx = 21 and cy = 34, so the body spans x 14 to 28
            // and y 30 to 41, and the two bow loops sit just above its top edge.
            var cx = box.X + box.Width / 2;
            var cy = box.Y + box.Height / 2 + 1;
            using var pen = new System.Drawing.Pen(ink, 1.6f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
            using var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(40, ink));
            var body = new System.Drawing.Rectangle(cx - 7, cy - 4, 14, 11);
            g.FillRectangle(fill, body);
            g.DrawRectangle(pen, body);
            // The vertical ribbon runs through the centre; the horizontal ribbon sits one pixel
            // below cy.
            g.DrawLine(pen, cx, cy - 4, cx, cy + 7);
            g.DrawLine(pen, cx - 7, cy + 1, cx + 7, cy + 1);
            g.DrawEllipse(pen, cx - 6, cy - 9, 6, 5);
            g.DrawEllipse(pen, cx, cy - 9, 6, 5);
        }
    }
}
