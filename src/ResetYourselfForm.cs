/*
 * Shows a borderless offer window with two checkout buttons, whose heading, text and button order
 * depend on the ask kind and on the trial state read from DeskEntitlement. ShowNear is the entry
 * point: it skips Zen users and closes any earlier window tracked in the static _open. It ties the
 * new window to the host's form, so hiding or closing that form closes it, and attaches a
 * HudSideDock. A button click logs the choice, fetches a URL from TzApi, opens it and closes the
 * window; on the caught failures the buttons come back with the error shown.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LorlaLor.Companion;

// Trial prompt for "Reset Yourself". Handles pain, soft and hard variants.
internal sealed class ResetYourselfForm : Form
{
    /// <summary>
    /// The one window ShowNear last opened; it is cleared on close only when it still points at the
    /// closing instance, so an older window closing never clears a newer one.
    /// </summary>
    private static ResetYourselfForm? _open;
    private readonly AccountStore _account;
    private readonly TrialAskKind _kind;
    private readonly Label _status;
    private readonly BrandButton _week;
    private readonly BrandButton _zen;
    private Form? _ownerHud;
    private HudSideDock? _dock;
    private bool _busy;
    /// <summary>
    /// Set once checkout has a URL, so owner hide or close events stop calling Close while checkout
    /// itself hides and closes the window.
    /// </summary>
    private bool _closing;

    public ResetYourselfForm(AccountStore account, TrialAskKind kind)
    {
        _account = account;
        _kind = kind;
        Text = "Reset Yourself";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = false;
        ClientSize = new Size(320, 280);
        BackColor = SpikeBrand.Bg;
        ForeColor = SpikeBrand.Text;
        KeyPreview = true;
        DoubleBuffered = true;

        var (title, blurb, zenPrimary) = CopyFor(kind);

        var heading = new Label
        {
            Text = title,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            ForeColor = SpikeBrand.Accent,
            BackColor = SpikeBrand.Bg,
            Bounds = new Rectangle(20, 18, 280, 28),
        };
        var body = new Label
        {
            Text = blurb,
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = SpikeBrand.Muted,
            BackColor = SpikeBrand.Bg,
            Bounds = new Rectangle(20, 50, 280, 52),
        };
        // The two offers swap places: when zenPrimary is true Zen sits at y 112 and the week offer
        // at 162, otherwise the reverse, and the true flag goes to whichever button is on top.
        _week = new BrandButton("7-DAY RESET  ·  $9.99 once", !zenPrimary) { Bounds = new Rectangle(20, zenPrimary ? 162 : 112, 280, 40) };
        _zen = new BrandButton("ZEN PERFORMANCE  ·  $24.99/mo", zenPrimary) { Bounds = new Rectangle(20, zenPrimary ? 112 : 162, 280, 40) };
        var close = new BrandButton("CLOSE", false) { Bounds = new Rectangle(20, 230, 100, 32) };
        _status = new Label
        {
            ForeColor = SpikeBrand.Muted,
            BackColor = SpikeBrand.Bg,
            Font = new Font("Segoe UI", 8f),
            Bounds = new Rectangle(130, 234, 170, 28),
            AutoEllipsis = true,
        };

        _week.Click += async (_, _) => await StartCheckoutAsync("reset_week");
        _zen.Click += async (_, _) => await StartCheckoutAsync("zen_monthly");
        close.Click += (_, _) => Close();

        Controls.Add(heading);
        Controls.Add(body);
        Controls.Add(_week);
        Controls.Add(_zen);
        Controls.Add(close);
        Controls.Add(_status);

        // Not awaited, so building the window does not wait on the log call; the kind is sent
        // lowercase, for example "soft".
        TzApi.LogEventAsync(account, "companion_ask_shown", kind.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Picks the copy from the kind plus the current trial figures. Soft and Hard put Zen on top;
    /// any other kind, Pain included, gets the generic copy with the week offer on top. For Hard,
    /// day 8 gives "MISSION OVER" even when MissionOver is false, while day 7 gives "LAST DAY".
    /// </summary>
    private static (string Title, string Blurb, bool ZenPrimary) CopyFor(TrialAskKind kind)
    {
        var left = DeskEntitlement.MissionDaysLeft;
        var day = DeskEntitlement.MissionDay;
        switch (kind)
        {
            case TrialAskKind.Soft:
                // With 3 days left the title reads "3 DAYS LEFT"; at 0 or below it falls back to
                // the fixed title.
                return (left > 0 ? $"{left} DAYS LEFT" : "KEEP THE SHIFT",
                    "You're trading differently this week. Stay on Zen so it sticks - don't let things slip back to how they were.",
                    true);
            case TrialAskKind.Hard:
                return (DeskEntitlement.MissionOver || day >= 8 ? "MISSION OVER" : "LAST DAY",
                    DeskEntitlement.MissionOver || day >= 8
                        ? "The free week is done. Keep Zen Performance - or go back to trading without the system on your chart."
                        : "Tomorrow the free week ends. Lock in Zen now so this shift doesn't disappear mid-session.",
                    true);
            default:
                return ("Get Back In Control",
                    "When tilt, fear, or greed takes the wheel - get back before the next click. Unlock the full desk toolkit.",
                    false);
        }
    }

    /// <summary>
    /// True only while the tracked window exists, is not disposed and is showing; a hidden window
    /// counts as inactive.
    /// </summary>
    public static bool IsActive => _open is { IsDisposed: false, Visible: true };

    public static void ShowNear(Control host, AccountStore account, TrialAskKind kind = TrialAskKind.Pain)
    {
        if (DeskEntitlement.IsZen)
            return;
        // Closing the previous window first keeps at most one of these forms tracked in _open.
        CloseActive();
        var form = new ResetYourselfForm(account, kind);
        _open = form;
        form.FormClosed += (_, _) =>
        {
            if (ReferenceEquals(_open, form))
                _open = null;
        };
        var owner = host.FindForm();
        form._ownerHud = owner;
        if (owner is not null)
        {
            owner.VisibleChanged += form.OnOwnerVisibleChanged;
            owner.FormClosed += form.OnOwnerClosed;
        }
        // Docked to the owning form when there is one, otherwise to the host control itself.
        form._dock = HudSideDock.Attach(form, owner ?? host);
        if (owner is not null)
            form.Show(owner);
        else
            form.Show();
    }

    public static void CloseActive()
    {
        var prior = _open;
        if (prior is null || prior.IsDisposed)
        {
            _open = null;
            return;
        }
        try
        {
            // Close raises FormClosed, whose handlers clear _open; if Close throws, the reference
            // is dropped here instead.
            prior.Close();
        }
        catch
        {
            _open = null;
        }
    }

    private void OnOwnerVisibleChanged(object? sender, EventArgs e)
    {
        if (_ownerHud is not null && !_ownerHud.Visible)
            CloseSafe();
    }

    private void OnOwnerClosed(object? sender, EventArgs e) => CloseSafe();

    private void CloseSafe()
    {
        // Skips windows already disposed or already being closed by checkout, and swallows Close
        // errors so an owner event handler never throws.
        if (_closing || IsDisposed)
            return;
        try { Close(); } catch { /* ignore */ }
    }

    /// <summary>
    /// Undoes the dock and the owner subscriptions made in ShowNear, so the owner form keeps no
    /// handlers pointing into a closed window.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _dock?.Dispose();
        _dock = null;
        if (_ownerHud is not null)
        {
            _ownerHud.VisibleChanged -= OnOwnerVisibleChanged;
            _ownerHud.FormClosed -= OnOwnerClosed;
            _ownerHud = null;
        }
        if (ReferenceEquals(_open, this))
            _open = null;
        base.OnFormClosed(e);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The path spans the whole window size and is disposed once the Region has been created
        // from it.
        using var path = TzChrome.Path(0, 0, Width, Height, 12);
        Region = new Region(path);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape closes the window; returning true marks the key as handled so it goes no further.
        if (keyData == Keys.Escape)
        {
            Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private async Task StartCheckoutAsync(string offer)
    {
        // Ignores a second click, or a click on the other offer, while a checkout request is in
        // flight.
        if (_busy) return;
        _busy = true;
        _week.Enabled = false;
        _zen.Enabled = false;
        _status.ForeColor = SpikeBrand.Muted;
        _status.Text = "Opening Stripe…";
        // Logged before the request, tagging offer and kind, for example "zen_monthly:soft".
        TzApi.LogEventAsync(_account, "companion_ask_checkout", $"{offer}:{_kind.ToString().ToLowerInvariant()}");
        try
        {
            var url = await TzApi.CreateBillingCheckoutAsync(_account, offer);
            // Hiding before launching the browser makes the window vanish at once; UseShellExecute
            // is needed to open a URL with the default handler.
            _closing = true;
            Hide();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            Close();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            _status.ForeColor = SpikeBrand.Danger;
            _status.Text = ex.Message;
            _busy = false;
            _week.Enabled = true;
            _zen.Enabled = true;
        }
    }
}
