using System.Drawing.Drawing2D;
using System.Text.Json;
using LorlaLor.Companion.Net;

namespace LorlaLor.Companion;

/// <summary>The floating desk — LorlaLor on live duty. One path: it finds the chart project's window, docks over its top-right, and goes quiet the moment you leave it.</summary>
internal sealed class HudForm : Form
{
    private const int BarWidth = 204, ChipCell = 24, ChipMain = 32, ChipGap = 14, ChipPadX = 10, ChipPadY = 4, ChipClose = 12, ChipCloseInset = 3, Frame = 1, ChipWidth = 119, ChipHeight = 34;
    /// <summary>Remote track playback feeds chart volume without opening the zone UI — keep the desk up until playback ends.</summary>
    private readonly ZoneAudioPlayer _zonePlayer = new();
    public static int? ActiveSessionId { get; private set; }
    public static bool PhoneLinked { get; private set; }

    /// <summary>True while signed out: the browser link row is shown.</summary>
    private bool _showGetApp = true;

    private readonly List<Control> _stack = [];
    private readonly Panel _sheet;
    private readonly Panel _chip;
    private GlyphButton? _pinBtn;
    private System.Windows.Forms.Timer? _guidePulse;
    private AdSlot? _barAd;
    private readonly AlertBanner _alert;
    private readonly UpdateBanner _update;
    private readonly ToolTip _tips = new();
    private readonly AccountStore _account = AccountStore.Load();
    private readonly System.Windows.Forms.Timer _clock = new() { Interval = 1000 };
    private readonly System.Windows.Forms.Timer _charts = new() { Interval = 400 };
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 20_000 };
    private readonly System.Windows.Forms.Timer _statusClear = new() { Interval = 5_000 };
    private bool _statusClearHeld;   // a status clear held back while a side panel is open
    private LiveSnapshot _live = new();

    private readonly Control _rulesHead;
    private readonly Panel _rulesBody;
    private readonly ZonePanel _zone;
    private Label? _strategyLabel;

    /// <summary>Bare chrome icon with a chart in it: a reminder is pinned for this strategy.</summary>
    private GlyphButton? _setupCue;
    private int _strategyId;
    private string _rulesKey = "", _rulesFold = "";
    private readonly SessionStrip _session;
    private readonly Label _status;
    private Label? _missionChip;
    private Control? _appLink;
    private Label _brandLabel;
    private GlyphButton? _barSnip;
    private GlyphButton? _chipSnip;
    private LogTradeButton? _logTradeBtn;
    private Panel? _sessionActions;
    private EndSessionButton? _endSessionBtn;
    private bool _endingSession;
    private string? _pollFault;
    private bool _awaitingDeskHandoff;
    private bool _polling, _toldTray, _chartFocus, _exit, _compact, _rulesOpen, _entryOpen = true, _stopOpen = true, _exitOpen = true, _showRules, _showAlert, _welcomePin;

    /// <summary>Your own exit. The HUD only comes back on a deliberate change of project.</summary>
    private bool _userHid, _autoPaused;

    /// <summary>Pinned stays on screen when the chart loses focus.</summary>
    private bool _pinned;

    /// <summary>Once per install: a tip about the pin.</summary>
    private bool _pinTipSeen;

    /// <summary>Once per install: a tip that it still runs after you leave the chart.</summary>
    private bool _chartLeaveTipSeen;

    /// <summary>
    /// Rule ticks are keyed by section+text, not canonical rule id: drafts mint fresh ids on every poll.
    /// That stays ephemeral — it is not state the signed-in checklist reports.
    /// </summary>
    private readonly HashSet<string> _metRules = new(StringComparer.Ordinal);
    private readonly HashSet<string> _brokeRules = new(StringComparer.Ordinal);
    private int? _metSessionId;

    /// <summary>The last close that chimed, so each candle close alerts once.</summary>
    private DateTime? _chimedClose;

    /// <summary>
    /// One default candle pref push per active trading session. Keeps server-side chart reminders flowing after the Companion
    /// stops polling; cleared when the session ends.
    /// </summary>
    private int? _candleAutoAppliedSessionId;

    private const string DeskRulesUrl = "https://lorlalor.example/journal/?path=desk&rules=1";

    // Placement of the docked popup, and whether the chart has been introduced yet.
    private bool _chartIntroduced, _guideSeen;
    private bool _hotkeyOn;
    /// <summary>
    /// MOD_CONTROL|MOD_SHIFT together with VK_S gives the Ctrl+Shift+S default named in
    /// _snipChord.
    /// </summary>
    private uint _hotkeyMods = NativeMethods.MOD_CONTROL | NativeMethods.MOD_SHIFT, _hotkeyKey = NativeMethods.VK_S;
    private string _snipChord = "Ctrl+Shift+S";
    private readonly NotifyIcon _tray;
    private readonly Icon _tzIcon;
    private ToolStripMenuItem? _traySnip;
    private ContextMenuStrip? _dockMenu;
    private ContextMenuStrip? _strategyMenu;

    // Docked to whatever chart you are working from, so the desk is always in arm's reach.
    private bool _chartLeft, _startHidden, _hideArmed;
    private IntPtr _chartHwnd;
    private Point _anchor;
    private string _chartKey = "", _hidKey = "", _brandKey = "";

    /// <summary>Opens the online journal.</summary>
    public void OpenJournal() => OpenJournalUrl(shots: false);

    /// <summary>Same host and sign-in — the chart shots view.</summary>
    public void OpenJournalShots() => OpenJournalUrl(shots: true);

    private void OpenJournalUrl(bool shots)
    {
        try
        {
            var ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var url = "https://lorlalor.example/journal/?t=" + ms;
            if (shots) url += "&shots=1";
            if (_live.StrategyId > 0) url += "&strategy=" + _live.StrategyId;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception) { /* no browser */ }
    }

    /// <summary>
    /// The desk: the day's own orders, all visible at once, in the LorlaLor brand that lives on this rail.
    /// </summary>
    public HudForm()
    {
        CloudShots.TouchInstall(_account);
        var c = HudPlacement.Load();
        _compact = false;
        _userHid = c.Hidden;
        _autoPaused = c.Stopped;
        _pinned = c.Pinned;
        // On a first run (neither guide seen nor introduced) the desk is pinned and forced
        // visible. That way it does not hide before a chart is ever found. WatchChart undoes the
        // pin on the first chart arrival.
        if (!c.GuideSeen && !c.Introduced)
        {
            _welcomePin = true;
            _pinned = true;
            _userHid = false;
            _autoPaused = false;
        }

        // This is read once by SetVisibleCore, so a hidden or stopped desk is never shown by
        // Application.Run.
        _startHidden = _userHid || _autoPaused;
        // A saved key of 0 means no chord was saved, so the default stays.
        if (c.HotkeyKey != 0)
        {
            _hotkeyMods = c.HotkeyModifiers;
            _hotkeyKey = c.HotkeyKey;
            _snipChord = FormatChord(_hotkeyMods, _hotkeyKey);
        }

        _strategyId = StrategyPick.Load();

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        ShowInTaskbar = true;
        BackColor = SpikeBrand.Accent;
        ForeColor = SpikeBrand.Text;
        Font = new Font("Segoe UI", 8.25f);
        Text = "LorlaLor Companion " + CompanionPolicyStore.InstalledVersion;
        _tzIcon = AppIcon.FromImage(TzShield.Image);
        Icon = _tzIcon;
        DoubleBuffered = true;

        SnipController.BindHud(this);
        _sheet = new Panel { BackColor = SpikeBrand.Bg };                    // expanded desk
        _chip = new Panel { BackColor = SpikeBrand.Bg, Visible = false };   // docked tray

        var head = BuildHeader();

        _session = new SessionStrip { Height = 36, Cursor = Cursors.Hand };
        WireDrag(_session, () =>
        {
            if (!_live.Linked) { OpenDeskRules(); return; }
            if (_session.LastClickInCandleColumn) OpenCandleAlerts();
        });
        _tips.SetToolTip(_session, "Opens the browser to create an account and add your rules.");
        _sessionActions = BuildSessionActions();
        _alert = new AlertBanner { Height = 26, Visible = false };
        _alert.Click += (_, _) =>
        {
            if (_alert.OpensSignIn) { ShowLink(signInPreferred: true); return; }
            if (_alert.OpensReset) _ = HandleResetAlertAsync();
            else if (_alert.OpensPhone) PhoneOpenForm.ToggleNear(this);
        };
        _zone = new ZonePanel(_account, _zonePlayer) { IsOpen = false };    // desk chrome - quiet until you want to trade from the zone
        _zone.LayoutChanged += (_, _) => Reflow();
        _zone.UpsellRequested += (_, _) =>
        {
            if (DeskEntitlement.MissionOver) { ResetYourselfForm.ShowNear(this, _account, TrialAskKind.Hard); return; }
            TrialAskController.ShowPain(this, _account);
        };
        _zone.PlaybackStarted += (_, _) => EnsurePinnedForZone();
        TrialWeekStore.ProgressToast += msg =>
        {
            void Toast()
            {
                if (IsDisposed) return;
                SetStatus(msg);
                _zone.RefreshWeek1Unlocks();
                SyncMissionChip();
                if (!_compact) Reflow();
            }

            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke(Toast);
            else Toast();
        };
        _update = new UpdateBanner();
        _update.GetClicked += (_, _) => CompanionPolicyStore.OpenDownload();
        _update.LaterClicked += (_, _) =>
        {
            CompanionPolicyStore.DismissSoft(_account);
            ApplyCompanionPolicy();
        };
        var snipRow = BuildSnipRow();
        _barAd = new AdSlot("bar");
        _barAd.ApplyPolicy();
        _rulesHead = BuildRulesHead();
        _rulesBody = BuildRulesBody();
        _status = new Label { ForeColor = SpikeBrand.Muted, BackColor = SpikeBrand.Bg, Height = ChipHeight, Padding = new Padding(8, 2, 8, 0), Visible = false };
        _missionChip = new Label
        {
            Text = "MISSION  0/4",
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = SpikeBrand.Accent,
            BackColor = SpikeBrand.AccentWash,
            Height = 26,
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand,
            Visible = false,
        };
        _missionChip.Click += (_, _) => OpenMissionChecklist();
        _tips.SetToolTip(_missionChip, "Week-1 mission - tap to open. LATER docks Companion.");
        _showGetApp = !_account.Linked;
        _appLink = BuildAppLink();
        _stack.AddRange(new Control[] { head, _update, _session, _sessionActions, _alert, snipRow, _barAd, _rulesHead, _rulesBody, _zone, _missionChip, _status, _appLink });
        foreach (var r in _stack) _sheet.Controls.Add(r);

        BuildChip();

        Controls.Add(_chip);
        Controls.Add(_sheet);

        _tray = new NotifyIcon { Icon = _tzIcon, Text = "LorlaLor Companion " + CompanionPolicyStore.InstalledVersion, Visible = true };
        var menu = new ContextMenuStrip();
        FillCompanionMenu(menu.Items, rememberSnip: true);
        // Filled again as it opens, so it shows the sign-in, live session and alerts of now.
        menu.Opening += (_, _) => { menu.Items.Clear(); FillCompanionMenu(menu.Items, rememberSnip: true); };
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => Expand();

        TopMostKeeper.Attach(this);

        CompanionPolicyStore.Changed += (_, _) =>
        {
            if (IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired) BeginInvoke(ApplyCompanionPolicy);
            else ApplyCompanionPolicy();
        };

        _anchor = c.ResolveAnchor(_compact ? ChipWidth : BarWidth);
        // The placement is seen as introduced if it has been introduced before or has a saved
        // anchor. An introduced desk is never moved to the top-right of the chart by WatchChart.
        _chartIntroduced = c.Introduced || c.Anchored;          // an existing install keeps where it was sent
        _guideSeen = c.GuideSeen;                               // show once after install
        _chartLeaveTipSeen = c.ChartLeaveTipSeen;

        _clock.Tick += (_, _) => PaintLive();
        _charts.Tick += (_, _) => WatchChart();
        _poll.Tick += (_, _) => PollAsync();
        _statusClear.Tick += (_, _) =>
        {
            _statusClear.Stop();
            if (!string.IsNullOrWhiteSpace(_status.Text)) SetStatus("", 0);
        };
        _clock.Start();
        _charts.Start();
        _poll.Start();
        SpikeBrand.PaletteChanged += OnPaletteChanged;

        Reflow();
        PollAsync();
        CompanionPolicyStore.RefreshAsync(true);

        // A second launch signals the running copy to come up.
        new Thread(WaitForShow) { IsBackground = true }.Start();
    }

    /// <summary>First show only — once <c>guideSeen</c> is saved, never automatic again.</summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        ApplyCompanionPolicy();
        if (_guideSeen) return;
        // Deferred so the guide opens after the first show has finished. guideSeen is saved before
        // the modal opens, so a crash inside it cannot bring the guide back.
        BeginInvoke(() =>
        {
            // Checked again because the posted call can run after the form has closed.
            if (_guideSeen || IsDisposed) return;
            _guideSeen = true;
            PersistPlacement();
            ShowGuide();
        });
    }

    /// <summary>The one keystroke that reaches every app you trade from — arms the snip hotkey.</summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ToastIdentity.Apply(Handle);
        var registered = TryRegisterSnipHotkey();
        ApplySnipTips();
        if (!registered)
        {
            SetStatus("Snip shortcut is already in use");
            // When the shortcut notice is shown, the desktop-icon hint is skipped, so the two do
            // not replace each other in the single status line.
            return; // exactly one notice at a time — never a second slot to fight for
        }

        if (StartupLaunch.DesktopAdded) SetStatus("Open it again from the desktop icon, or search Start for LorlaLor.");
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // Unregistered while the handle still exists. UnregisterHotKey needs the same window
        // handle.
        if (_hotkeyOn)
        {
            NativeMethods.UnregisterHotKey(Handle, 1);
            _hotkeyOn = false;
        }

        base.OnHandleDestroyed(e);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // the X is a minimize, not an exit — a live trade day cannot be shut with a click you did not mean
        if (!_exit && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; SetCompact(true); return; }
        _dockMenu?.Dispose();
        _strategyMenu?.Dispose();
        // Placement is saved before the timers and tray are disposed, while Location and Width are
        // still valid.
        PersistPlacement();
        SpikeBrand.PaletteChanged -= OnPaletteChanged;
        _clock.Stop(); _charts.Stop(); _poll.Stop();
        ResetYourselfForm.CloseActive();
        _statusClear.Stop();
        _clock.Dispose(); _charts.Dispose(); _poll.Dispose(); _statusClear.Dispose(); _tips.Dispose();
        _zonePlayer.Dispose();
        // The tray icon is hidden before disposal so no stale icon is left in the notification
        // area.
        _tray.Visible = false; _tray.Dispose();
        base.OnFormClosing(e);
    }

    protected override void WndProc(ref Message m)
    {
        // the desk button gets the one right gesture, minimize
        if (m.Msg == NativeMethods.WM_SYSCOMMAND && (m.WParam.ToInt32() & 0xFFF0) == NativeMethods.SC_MINIMIZE)
        {
            // Minimize becomes the docked chip. The window stays Normal and on screen.
            SetCompact(true);
            return;
        }

        // the keystroke you remember is the one the Companion answers to
        if (m.Msg == NativeMethods.WM_HOTKEY && m.WParam.ToInt32() == 1)
        {
            SnipController.Begin(this);
            return;
        }

        base.WndProc(ref m);
    }

    /// <summary>Brings the desk up above the chart.</summary>
    public void ShowHud()
    {
        if (IsDisposed) return;
        if (!Visible) Show();
        WindowState = FormWindowState.Normal;
        Reflow();
        // On a chart the keyboard belongs to, putting the desk above every window means it hides the window you are reading the keys from.
        if (!FocusGuard.TypingElsewhere) NativeMethods.KeepTopMost(Handle);
    }

    /// <summary>Freeze the desk while a DeskSidePanel owns the screen (one panel open at a time, hide companion status text).</summary>
    public void SuspendForSidePanel()
    {
        // Counts nested suspends. Status clearing and ad rotation pause only on the first one and
        // resume only when the count is back to 0.
        if (_sidePanelSuspend++ == 0)
        {
            _statusClearHeld = _statusClear.Enabled;
            _statusClear.Stop();
            _barAd?.PauseRotation();
        }
    }

    public void ResumeForSidePanel()
    {
        // An unmatched Resume is ignored, so the count never goes below zero.
        if (_sidePanelSuspend <= 0) return;
        if (--_sidePanelSuspend == 0)
        {
            _barAd?.ResumeRotation();
            // What changed while the panel was open is laid out now, and a held clear starts.
            Reflow();
            if (_statusClearHeld) _statusClear.Start();
        }
    }

    private bool SidePanelSuspended => _sidePanelSuspend > 0;

    /// <summary>Clears hide and stop, and reopens the expanded desk.</summary>
    public void Expand()
    {
        _userHid = false;
        _autoPaused = false;
        _chartLeft = false;
        _hideArmed = false;
        _compact = false;
        ShowHud();
        PersistPlacement();
    }

    private async Task PollAsync()
    {
        // The poll timer fires every 20 s, and other code also calls PollAsync. This flag drops
        // any call made while one is still running, instead of queueing it.
        if (_polling || IsDisposed) return;
        _polling = true;
        try
        {
            _live = await TzApi.FetchAsync(_account, _strategyId);
            // LorlaLor turns candle alerts off from the chart toolbar - host wins over any cached local timeframe.
            if (!CandleAlertPrefs.Load().Enabled && _live.CandleMinutes > 0)
                _live = _live.WithDesk(0, 0);
            await ApplyBrandAsync();
            await CompanionPolicyStore.RefreshAsync();
            if (_account.Linked)
            {
                CompanionUsage.Note(_account, UsageState());
                if (_live.Strategies.Count > 0) TrialWeekStore.MarkRules(_account);
                // Only past day 8 of a trial that is not Zen. The task is not awaited, so a slow
                // call does not hold up the poll.
                if (DeskEntitlement.IsTrial && DeskEntitlement.MissionDay >= 8 && !DeskEntitlement.IsZen)
                    _ = TzApi.FinalizeTrialTransitionAsync(_account);
            }
            // The status line is cleared only when it still shows this poll's last error text. An
            // unrelated message is left alone.
            if (_pollFault != null && string.Equals(_status.Text, _pollFault, StringComparison.Ordinal)) SetStatus("");
            _pollFault = null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            // A signed-in account whose fetch failed is still painted as linked, so the desk does
            // not fall back to the sign-up prompt.
            if (!_live.Linked && _account.Linked) _live = new LiveSnapshot { Linked = true };
            _pollFault = ex.Message;
            SetStatus(ex.Message);
        }
        finally { _polling = false; }

        if (!IsDisposed)
        {
            // Continuations may land off the UI thread, so painting is marshalled. The form can
            // close before the posted call runs, so IsDisposed is checked again inside.
            if (InvokeRequired) BeginInvoke(() => { if (!IsDisposed) { SyncBarAd(); PaintLive(); NoteTrialDebugStatus(); RunTrialWeekHooks(); } });
            else
            {
                SyncBarAd();
                PaintLive();
                NoteTrialDebugStatus();
                RunTrialWeekHooks();
            }
        }
    }

    /// <summary>While local trial debugging is on, the status line shows the simulated day.</summary>
    private void NoteTrialDebugStatus()
    {
        if (!TrialDebug.Active || IsDisposed) return;
        var day = DeskEntitlement.MissionDay;
        var state = DeskEntitlement.MissionOver ? "WALL" : DeskEntitlement.CanPlayZone ? "trial" : "locked";
        var text = "Trial debug · day " + day + " · " + state;
        if (!string.Equals(_status.Text, text, StringComparison.Ordinal)) SetStatus(text, 0);
    }

    /// <summary>Trial prompts and checklist refresh — runs on the UI thread after each desk poll.</summary>
    private void RunTrialWeekHooks()
    {
        // Hidden or signed-out desks skip trial prompts, so none open over a chart the user is not
        // on.
        if (IsDisposed || !_account.Linked || !Visible) return;
        SyncMissionChip();
        TrialAskController.MaybeShowChecklist(this, _account, HighlightZoneStep, OpenDeskRules, HighlightChartShotStep, HighlightLogTradeStep, MinimizeMissionForTrading);
        TrialAskController.MaybeScheduledAsk(this, _account);
    }

    private void EnsureExpandedForGuide()
    {
        if (_compact) SetCompact(false);
    }

    /// <summary>
    /// Drive a temporary highlight on a control without overwriting its idle color. <c>begin</c>/<c>end</c> let each scene
    /// start and stop its own pulse; one pulse runs at a time.
    /// </summary>
    private void PulseControl(Control? control, Action? begin, Action? end, int ms = 4500)
    {
        if (control is null || control.IsDisposed) return;
        begin?.Invoke();
        // Only one pulse timer exists. Starting a new pulse stops and disposes the last one before
        // its end callback runs, so that earlier highlight is left to its own control.
        _guidePulse?.Stop();
        _guidePulse?.Dispose();
        _guidePulse = new System.Windows.Forms.Timer { Interval = ms };
        // The end callback is skipped when the control has been disposed in the meantime.
        _guidePulse.Tick += (_, _) => { _guidePulse?.Stop(); if (!control.IsDisposed) end?.Invoke(); };
        _guidePulse.Start();
    }

    private void HighlightChartShotStep()
    {
        if (IsDisposed) return;
        EnsureExpandedForGuide();
        Reflow();
        SetStatus("Tap Snip on Companion, then send the chart shot.");
        var snip = _barSnip;
        PulseControl(snip, () => snip?.BeginPulse(), () => snip?.EndPulse());
    }

    /// <summary>Mission step 3: playable zone remote (trial Mon–Thu or LorlaLor).</summary>
    private void HighlightZoneStep()
    {
        if (IsDisposed) return;
        EnsureExpandedForGuide();
        if (!TrialWeekStore.UnlockZoneAudio(null))
        {
            SetStatus(TrialWeekStore.UnlockHint(ZoneKind.Beat),
                5000, SpikeBrand.Muted);
        }
        else SetStatus("Tap TRADE IN THE ZONE - then pick a track.");
        _zone.HighlightForMissionPlay();
        Reflow();
    }

    private void HighlightLogTradeStep()
    {
        if (IsDisposed) return;
        EnsureExpandedForGuide();
        // Open the rules panel so the LOG TRADE button is on screen for the pulse.
        _rulesOpen = true;
        ApplyRules();
        Reflow();
        SyncMissionChip();
        SetStatus("Tap LOG TRADE on Companion.");
        var btn = _logTradeBtn;
        // The button only exists after ApplyRules has built at least one rule row. With no rules
        // it is never created.
        if (btn is null || btn.IsDisposed)
        {
            if (_live.Rules.Count == 0) SetStatus("Add a rule first - then LOG TRADE appears here.");
            return;
        }

        PulseControl(btn, () => btn.BeginPulse(), () => btn.EndPulse());
    }

    private void MinimizeMissionForTrading()
    {
        if (IsDisposed) return;
        SyncMissionChip();
        SetCompact(true);
        SetStatus("Mission " + TrialWeekStore.CompletedCount(TrialWeekStore.Load()) + "/4 on the dock - tap to reopen.");
    }

    private void OpenMissionChecklist()
    {
        if (IsDisposed || !_account.Linked) return;
        if (_compact) SetCompact(false);
        TrialAskController.OpenChecklist(this, _account, HighlightZoneStep, OpenDeskRules, HighlightChartShotStep, HighlightLogTradeStep, MinimizeMissionForTrading);
    }

    /// <summary>Mission pill on the expanded desk.</summary>
    private void SyncMissionChip()
    {
        if (IsDisposed || _missionChip is null) return;
        var show = TrialWeekStore.ShouldShowMissionChip();
        _missionChip.Text = TrialWeekStore.MissionChipLabel();
        _missionChip.Visible = show && !_compact;
        _tips.SetToolTip(_missionChip, show
            ? "Week-1 mission - tap to open. LATER docks Companion so it stays out of the chart."
            : "");
        if (_compact && show)
            _tips.SetToolTip(_chip, "Mission " + TrialWeekStore.CompletedCount(TrialWeekStore.Load()) + "/4 - open Companion to continue");
    }

    private void SyncBarAd()
    {
        if (IsDisposed || _barAd is null) return;
        _barAd.ApplyPolicy();
    }

    private void PaintLive()
    {
        if (IsDisposed) return;
        // Static so other windows can read them. Updated on every one-second tick.
        ActiveSessionId = _live.SessionId;      // the broken-rule sound keys off a fresh one
        PhoneLinked = _live.Linked;

        var now = DateTime.UtcNow;

        if (!_live.Linked)
        {
            _session.ConnectPrompt = true;
            _session.Cursor = Cursors.Hand;
            _tips.SetToolTip(_session, "Opens the browser to create an account and add your rules.");
        }
        else if (!_live.Live)
        {
            _session.ConnectPrompt = false;
            SetCaptions("R", "CANDLE", "TRADES");
            _session.LeftValueText = "—";
            _session.LeftValueColor = SpikeBrand.Text;
            _session.CandleText = "—";
            _session.CandleCue = SessionCandleCue.Set;
            _session.DisciplineText = "—";
            _session.CandleDue = false;
            _session.TimeDue = false;
            _session.Cursor = Cursors.Hand;
            _tips.SetToolTip(_session, "Signed in. Tap CANDLE to set close alerts, or log a trade to start.");
        }
        else
        {
            _session.ConnectPrompt = false;
            _session.LeftValueText = FormatR(_live.CumulativeR);
            _session.LeftValueColor = RColor(_live.CumulativeR);
            _session.TimeDue = false; // R has no warning state — semantic green/red carries the sign
            var candlePrefs = CandleAlertPrefs.Load();
            if (candlePrefs.Enabled && _live.CandleMinutes > 0)
            {
                // The countdown uses the chart's clock from candle prefs, not UTC.
                var chartNow = candlePrefs.ChartNow(DateTime.Now);
                var nextClose = SessionClock.NextClose(chartNow, _live.CandleMinutes);
                var remaining = nextClose - chartNow;
                // The warn window is never under 1 s. Example: LeadSeconds 10 on a 5-minute candle
                // makes it due from 10 s before each close.
                var mark = TimeSpan.FromSeconds(Math.Max(1, _live.LeadSeconds));
                _session.CandleText = SessionClock.Remaining(remaining);
                _session.CandleCue = candlePrefs.Paused ? SessionCandleCue.Paused : SessionCandleCue.Set;
                _session.CandleDue = !candlePrefs.Paused && _live.LeadSeconds > 0 && remaining <= mark;
                // remaining > 0 skips the close instant itself. Keying on nextClose chimes once
                // per close, however many ticks fall inside the window.
                if (_session.CandleDue && remaining > TimeSpan.Zero && _chimedClose != nextClose)
                {
                    _chimedClose = nextClose;
                    FireCandleAlert(nextClose, remaining);
                }
            }
            else
            {
                // Desk snap can lag a PUT — local prefs off means stop chiming even if the desk still has a timeframe.
                if (!candlePrefs.Enabled && _live.CandleMinutes > 0) _live = _live.WithDesk(0, 0);
                _session.CandleText = "—";
                _session.CandleCue = SessionCandleCue.Set;
                _session.CandleDue = false;
                // The one-per-session default push only happens in this branch, where the desk has
                // no live timeframe.
                MaybeAutoApplyCandlePrefs();
            }

            if (_live.PlannedEndUtc is { } plannedEnd)
            {
                SetCaptions("R", "CANDLE", "TIME");
                var remaining = plannedEnd - now;
                // Past the planned end the cell shows END. The last five minutes before it are
                // marked as due.
                _session.DisciplineText = remaining < TimeSpan.Zero ? "END" : SessionClock.Remaining(remaining);
                _session.TimeDue = remaining >= TimeSpan.Zero && remaining <= TimeSpan.FromMinutes(5);
            }
            else
            {
                SetCaptions("R", "CANDLE", "TRADES");
                _session.DisciplineText = _live.TradeCount.ToString();
                _session.TimeDue = false;
            }
            _session.Cursor = Cursors.Hand;
            _tips.SetToolTip(_session, candlePrefs.Enabled && _live.CandleMinutes > 0
                ? candlePrefs.Paused
                    ? "Candle alerts paused — tap CANDLE to resume or change."
                    : "Next " + _live.CandleMinutes + "m close" + (_live.LeadSeconds > 0 ? " · warn " + CandleAlertPrefs.LeadLabel(_live.LeadSeconds) : "") + ". Tap CANDLE to pause or change."
                : "Tap CANDLE to set close alerts on this PC.");
        }
        // A leftover "Quick reset" status is cleared on each paint.
        if (_status.Text.StartsWith("Quick reset", StringComparison.Ordinal)) SetStatus("");
        _session.Invalidate();
        SyncSessionActions();
        ApplyAlert();
        ApplyRules();
        var showAppLink = !_account.Linked;
        // Reflow only runs when the sign-in state changes, not on every one-second tick.
        if (showAppLink != _showGetApp) { _showGetApp = showAppLink; Reflow(); }
    }

    private Panel BuildSessionActions()
    {
        var row = new Panel { BackColor = SpikeBrand.Bg, Height = 26, Visible = false };
        var end = new EndSessionButton { Bounds = new Rectangle(0, 0, BarWidth, 26), Dock = DockStyle.Fill };
        end.Click += (_, _) => EndSessionAsync();
        _tips.SetToolTip(end, "End the live Trade Control session and open the journal.");
        _endSessionBtn = end;
        row.Controls.Add(end);
        return row;
    }

    private void SyncSessionActions()
    {
        if (_sessionActions is null) return;
        var show = _account.Linked && _live.Live;
        if (_sessionActions.Visible == show) return;
        _sessionActions.Visible = show;
        Reflow();
    }

    private async Task EndSessionAsync()
    {
        // A second click while ending, or with no live session, does nothing.
        if (_endingSession || !_account.Linked || !_live.Live) return;
        // No is the default button, so Enter does not end the session.
        if (MessageBox.Show(this, "End this session?\n\nOpens the journal so you can review R and logged trades.",
                "End session", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        _endingSession = true;
        if (_endSessionBtn is not null) _endSessionBtn.Enabled = false;
        SetStatus("Ending session…", 5000, SpikeBrand.Amber);
        try
        {
            await TzApi.CloseSessionAsync(_account);
            if (IsDisposed) return;
            // These are reset so the next session chimes and auto-applies candle prefs afresh.
            _chimedClose = null;
            _candleAutoAppliedSessionId = null;
            // The session is cleared locally at once. Strategies and rules are carried over so the
            // checklist does not flicker empty before the next poll.
            _live = new LiveSnapshot { Linked = true, Strategies = _live.Strategies, StrategyId = _live.StrategyId, StrategyName = _live.StrategyName, Rules = _live.Rules };
            PaintLive();
            SetStatus("Session ended. Opening journal.", 5000, SpikeBrand.Accent);
            OpenJournal();
            _ = PollAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            if (!IsDisposed) SetStatus(ex.Message, 5000, SpikeBrand.Danger);
        }
        finally
        {
            _endingSession = false;
            // The button may have been disposed while the close call was awaited.
            if (_endSessionBtn is not null && !_endSessionBtn.IsDisposed) _endSessionBtn.Enabled = true;
        }
    }

    private void ApplyAlert()
    {
        string? message = null;
        var ink = SpikeBrand.Accent;        // body LorlaLor ink on white
        var fill = SpikeBrand.AccentWash;   // soft LorlaLor wash
        var opensPhone = false;
        var opensSignIn = false;
        var opensReset = false;

        // Priority runs top to bottom: loss cap, then rule break, then one loss left, then the
        // sign-in wait. Only the first that applies is shown.
        if (_live.Live && _live.AtCap)
        { message = "MAX " + _live.MaxLoss + " LOSSES"; ink = System.Drawing.Color.White; fill = SpikeBrand.DangerBg; }
        else if (_live.Live && _live.RuleBreak)
        {
            message = DeskEntitlement.CanPlayZone ? "RESET YOURSELF" : "UNLOCK RESET"; ink = SpikeBrand.Accent; fill = SpikeBrand.AccentWash; opensReset = true;
        }
        else if (_live.Live && _live.NearCap)
        { message = "1 LOSS LEFT"; ink = SpikeBrand.Amber; fill = System.Drawing.Color.FromArgb(58, 42, 16); }
        else if (_awaitingDeskHandoff && !_live.Linked)
        { message = "WAITING FOR BROWSER… TAP TO SIGN IN"; ink = SpikeBrand.Accent; fill = SpikeBrand.AccentWash; opensSignIn = true; }

        var show = message != null;
        // Nothing is repainted or reflowed when the banner state is unchanged. This runs every
        // second from PaintLive.
        if (_showAlert == show && (_alert.Message == (message ?? "")) && _alert.Ink == ink
            && _alert.OpensPhone == opensPhone && _alert.OpensSignIn == opensSignIn && _alert.OpensReset == opensReset)
            return;

        _showAlert = show;
        _alert.Message = message ?? ""; _alert.Ink = ink; _alert.Fill = fill; _alert.OpensPhone = opensPhone; _alert.OpensSignIn = opensSignIn; _alert.OpensReset = opensReset;
        _alert.Cursor = (opensPhone || opensSignIn || opensReset) ? Cursors.Hand : Cursors.Default;
        _tips.SetToolTip(_alert,
            opensSignIn ? "Usually links automatically after you create the account. Tap to sign in manually if needed." :
            opensReset
                ? (DeskEntitlement.CanPlayZone ? "Play TILT BREAKER Reset here on the desk." : "Unlock 7-Day Reset or Zen to play Reset on the desk.")
                : "");
        _alert.Invalidate();
        // No reflow while a side panel holds the screen. Stack picks up _showAlert at the next
        // reflow.
        if (!SidePanelSuspended) Reflow();
    }

    private async Task HandleResetAlertAsync()
    {
        if (!_account.Linked) { ShowLink(signInPreferred: true); return; }
        if (!DeskEntitlement.CanPlayZone)
        {
            if (DeskEntitlement.MissionOver) ResetYourselfForm.ShowNear(this, _account, TrialAskKind.Hard);
            else TrialAskController.ShowPain(this, _account);
            return;
        }
        if (_compact) SetCompact(false);
        await _zone.OpenAndPlayTiltBreakerAsync();
    }

    private void EnsurePinnedForZone()
    {
        if (_pinned) return;
        _pinned = true;
        PaintPin();
        PersistPlacement();
        if (_pinTipSeen) return;
        _pinTipSeen = true;
        _tray.ShowBalloonTip(4000, "Pinned", "Zone stays open when you leave the chart. Unpin from the header when you want it to hide again.", ToolTipIcon.Info);
    }

    private void ApplyRules()
    {
        PaintStrategyName();
        var show = _live.Rules.Count > 0;
        var folded = show && !_showRules;

        // Sections in the strategy's own order; consecutive rows under one heading, nothing between one rule and the next.

        // Ticks mark your own defence against one plan; a new session starts with a clean checklist.
        var session = _live.SessionId;
        // The first session after start never clears ticks, because _metSessionId starts null. A
        // change between two sessions, or from a session to none, does clear them.
        var sessionChanged = session != _metSessionId;
        if (sessionChanged && _metSessionId != null)
        {
            _metRules.Clear();
            _brokeRules.Clear();
        }
        if (sessionChanged) _metSessionId = session;

        // Three flags make one key. For example "101" means ENTRY and EXIT are open and STOP is
        // folded.
        var folds = (_entryOpen ? "1" : "0") + (_stopOpen ? "1" : "0") + (_exitOpen ? "1" : "0");
        // Rows are only rebuilt when the session, rule set, shown state or any fold changes. This
        // runs every second.
        if (!sessionChanged && _rulesKey == _live.RulesKey && _showRules == show && _rulesFold == folds) return;
        _rulesKey = _live.RulesKey;
        _rulesFold = folds;
        _showRules = show;

        // Old rows are removed and disposed one by one. Clear() alone would leave the controls
        // undisposed.
        while (_rulesBody.Controls.Count > 0) { var r = _rulesBody.Controls[0]; _rulesBody.Controls.RemoveAt(0); r.Dispose(); }
        if (!show)
        {
            _rulesOpen = false;
            Reflow();
            return;
        }

        // Rules that just arrived open the panel.
        if (folded) _rulesOpen = true;

        var y = 0;
        const int rowW = 188;
        string? lastSection = null;
        var sectionOpen = true;
        foreach (var r in _live.Rules)
        {
            // A heading is added whenever the section name changes between neighbouring rules. If
            // the same section appears twice apart, it gets two headings.
            if (!string.Equals(r.Section, lastSection, StringComparison.OrdinalIgnoreCase))
            {
                if (y > 0) y += 4; // breathing room before each heading after the first
                lastSection = r.Section;
                sectionOpen = SectionOpen(lastSection);
                var cap = string.IsNullOrWhiteSpace(lastSection) ? "RULES" : lastSection!;
                var captured = lastSection ?? ""; // lambda must not close over the loop variable
                var section = new RuleSectionLabel(cap, sectionOpen) { Bounds = new Rectangle(8, y, rowW, 16) };
                section.Click += (_, _) => { ToggleSection(captured); ApplyRules(); };
                _rulesBody.Controls.Add(section);
                y += 16;
            }

            // A folded section keeps its heading but skips its rows.
            if (!sectionOpen) continue;

            y += 2;
            var measure = RuleToggle.Measure(r.Text, rowW);
            // This key is what _metRules and _brokeRules store. ChecklistRuleTexts splits it at
            // the first "|".
            var key = r.Section + "|" + r.Text;
            var toggle = new RuleToggle(r.Text)
            {
                Bounds = new Rectangle(8, y, rowW, measure.Height),
                Met = _metRules.Contains(key),
                Broke = _brokeRules.Contains(key),
                Clipped = measure.Clipped,
            };
            // Met and broke exclude each other: setting one removes the same key from the other
            // set.
            toggle.MetChanged += (_, met) => { if (met) { _metRules.Add(key); _brokeRules.Remove(key); } else _metRules.Remove(key); };
            toggle.BrokeChanged += (_, broke) => { if (broke) { _brokeRules.Add(key); _metRules.Remove(key); } else _brokeRules.Remove(key); };
            // A measured glyph, not a guessed width — a shortened rule shows itself whole, words and all.
            if (measure.Clipped) _tips.SetToolTip(toggle, r.Text);
            _rulesBody.Controls.Add(toggle);
            y += measure.Height;
        }

        y += 8; // breathing room before the trade button
        var logTrade = new LogTradeButton { Bounds = new Rectangle(8, y, rowW, 26) };
        logTrade.Click += (_, _) => OpenLogTrade();
        _logTradeBtn = logTrade;
        _rulesBody.Controls.Add(logTrade);
        y += 26;

        // 6 px of bottom padding under the LOG TRADE button.
        _rulesBody.Height = y + 6;
        Reflow();
    }

    /// <summary>Shows the update banner when a newer Companion is required or available.</summary>
    private void ApplyCompanionPolicy()
    {
        if (IsDisposed) return;
        var hard = CompanionPolicyStore.NeedsHardUpdate;
        var soft = CompanionPolicyStore.NeedsSoftUpdate(_account);
        _update.Forced = hard;
        _update.Visible = hard || soft;
        _update.Invalidate();
        if (_tips is not null)
        {
            var msg = CompanionPolicyStore.Current.Message;
            _tips.SetToolTip(_update, string.IsNullOrWhiteSpace(msg)
                ? (hard ? "Update Chart Companion to keep using it." : "A newer Chart Companion is ready.")
                : msg);
        }

        SyncBarAd();
        Reflow();
    }

    /// <summary>Which rule groups are unfolded. Everything starts open, so nothing telling you what to watch goes away.</summary>
    private bool SectionOpen(string? section) =>
        string.Equals(section, "STOP", StringComparison.OrdinalIgnoreCase) ? _stopOpen
        : string.Equals(section, "EXIT", StringComparison.OrdinalIgnoreCase) ? _exitOpen
        : _entryOpen;

    private void ToggleSection(string section)
    {
        if (string.Equals(section, "STOP", StringComparison.OrdinalIgnoreCase)) _stopOpen = !_stopOpen;
        else if (string.Equals(section, "EXIT", StringComparison.OrdinalIgnoreCase)) _exitOpen = !_exitOpen;
        else _entryOpen = !_entryOpen;
    }

    /// <summary>The name is most of the panel now — everything else lives behind the arrow.</summary>
    private void PaintStrategyName()
    {
        var name = string.IsNullOrWhiteSpace(_live.StrategyName) ? "Rules" : _live.StrategyName!.Trim();
        if (_strategyLabel!.Text != name) _strategyLabel.Text = name;
        _tips.SetToolTip(_strategyLabel, name);
        RefreshSetupCue();
    }

    /// <summary>The desk's own pick — the same one the zone panel reports and the pinned screen follows.</summary>
    public int CurrentStrategyId => _live.StrategyId;

    /// <summary>A snip was just pinned — redraw this desk's reminder cue and any open reminder view.</summary>
    public void NoteSetupSaved()
    {
        if (InvokeRequired) { BeginInvoke(NoteSetupSaved); return; }
        RefreshSetupCue();
        SetupViewForm.RefreshOpen(_live.StrategyId);
    }

    private void RefreshSetupCue()
    {
        if (_setupCue is null) return;
        // The cue shows for any picked strategy, for any rules, or for a saved reminder. It is
        // only drawn in the accent colour when a reminder exists.
        var showCue = _live.StrategyId > 0 || _live.Rules.Count > 0 || SetupShots.Exists(_live.StrategyId);
        var hasReminder = SetupShots.Exists(_live.StrategyId);
        _setupCue.Visible = showCue;
        _setupCue.Ink = hasReminder ? SpikeBrand.Accent : SpikeBrand.Muted;
        _setupCue.Invalidate();
        _setupCue.SetTip(_tips, hasReminder ? "Open rules reminder" : "No rules reminder yet. Snip the chart, then pin reminder.");
        // The name is shortened from 120 to 96 px while the cue is showing, so it does not run
        // under the icon.
        _strategyLabel!.SetBounds(26, 3, showCue ? 96 : 120, 16);
    }

    private bool RulesHeadVisible() =>
        _live.Rules.Count > 0 || _live.StrategyId > 0 || SetupShots.Exists(_live.StrategyId);


    /// <summary>The saved sets, switchable right here — nobody finds the zone panel just to point the desk at another one.</summary>
    private void ShowStrategyMenu(Control anchor)
    {
        _strategyMenu?.Dispose();
        _strategyMenu = new ContextMenuStrip();
        foreach (var s in _live.Strategies)
        {
            var name = string.IsNullOrWhiteSpace(s.Name) ? "Rules" : s.Name!.Trim();
            var pick = new ToolStripMenuItem(name) { Checked = s.Id == _live.StrategyId };
            var id = s.Id;
            pick.Click += (_, _) => ChooseStrategy(id);
            _strategyMenu.Items.Add(pick);
        }

        _strategyMenu.Show(anchor, new Point(0, anchor.Height));
    }

    /// <summary>Points the desk at another saved strategy and remembers the pick on this PC.</summary>
    private void ChooseStrategy(int id)
    {
        // A repeat pick or an id not in the list changes nothing. Ticks are only cleared on a real
        // switch.
        if (id <= 0 || id == _live.StrategyId) return;
        StrategyOption? pick = null;
        foreach (var s in _live.Strategies) if (s.Id == id) { pick = s; break; }
        if (pick is null) return;

        _strategyId = id;
        StrategyPick.Save(id);
        ClearRuleTicks();
        // The snapshot is switched at once. Ticks are cleared first so they do not carry over to
        // the new plan.
        _live = _live.WithStrategy(pick);     // now, not at the next poll — this is one action, not a report
        ApplyRules();
    }

    /// <summary>Untick every rule on the list.</summary>
    private void ClearRuleTicks()
    {
        _metRules.Clear();
        _brokeRules.Clear();
        foreach (Control c in _rulesBody.Controls)
        {
            if (c is not RuleToggle t) continue;
            // Only ticked toggles are repainted.
            if (!t.Met && !t.Broke) continue;
            t.Met = false;
            t.Broke = false;
            t.Invalidate();
        }
    }

    /// <summary>Opens the trade log form with the picked set and its ticks.</summary>
    private void OpenLogTrade()
    {
        if (!_account.Linked) { SetStatus("Connect an account first - then log the trade here."); return; }
        SnipController.BindHud(this);
        // Falls back to the locally saved pick when the snapshot has no strategy yet.
        var strategyId = _live.StrategyId > 0 ? _live.StrategyId : _strategyId;
        LogTradeForm.ShowNear(this, _account, _live.Strategies, strategyId, ChecklistRuleTexts(_metRules), ChecklistRuleTexts(_brokeRules), () =>
        {
            if (IsDisposed) return;
            ClearRuleTicks();
            SetStatus("Trade logged.", 5000, SpikeBrand.Win);
            Week1ChecklistForm.NotifyProgress();
            SyncMissionChip();
            _ = PollAsync();
        });
    }

    /// <summary>One chime and one balloon for the coming candle close.</summary>
    private void FireCandleAlert(DateTime close, TimeSpan left)
    {
        var prefs = CandleAlertPrefs.Load();
        // Prefs are read again at fire time, so a pause made since the last tick stops both the
        // chime and the balloon.
        if (!prefs.Enabled || prefs.Paused) return;
        System.Media.SystemSounds.Exclamation.Play();
        try
        {
            var tf = CandleAlertPrefs.TimeframeLabel(_live.CandleMinutes);
            var rem = SessionClock.Remaining(left);
            _tray.ShowBalloonTip(6000, "Candle closing", tf + " close in " + rem + " · " + close.ToString("h:mm:ss tt"),
                ToolTipIcon.None);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { }
    }

    /// <summary>Open sessions often have <c>CandleMinutes == 0</c>; one default push per session keeps alerts on after Companion stops polling.</summary>
    private void MaybeAutoApplyCandlePrefs()
    {
        if (!_account.Linked || !_live.Live) return;
        // Needs a positive session id. The id is recorded before the push, so a slow call is not
        // started twice.
        if (_live.SessionId is not { } sid || sid <= 0) return;
        if (_live.CandleMinutes > 0) return;
        if (_candleAutoAppliedSessionId == sid) return;
        if (!CandleAlertPrefs.Load().Enabled) return;
        _candleAutoAppliedSessionId = sid;
        _ = AutoApplyCandlePrefsAsync(sid);
    }

    private async Task AutoApplyCandlePrefsAsync(int sessionId)
    {
        try
        {
            await TzApi.PublishCandleAlertPrefsAsync(_account, sessionId, false);
            if (IsDisposed) return;
            var prefs = CandleAlertPrefs.Load();
            if (prefs.Enabled)
            {
                _live = _live.WithDesk(prefs.CandleMinutes, prefs.LeadSeconds);
                PaintLive();
            }
            else await PollAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            // On failure the marker is cleared, so the next paint tries the push again.
            _candleAutoAppliedSessionId = null;
        }
    }

    /// <summary>CANDLE strip on the desk opens the candle alert settings.</summary>
    private void OpenCandleAlerts()
    {
        if (!_account.Linked) { SetStatus("Connect an account first - then set candle alerts."); return; }
        SnipController.BindHud(this);
        CandleAlertForm.ShowNear(this, _account, _live.SessionId, ApplyCandleAlertPrefs);
    }

    /// <summary>One-click enable/disable from the dock menu — no dialog for the common toggles.</summary>
    private void QuickSetCandleAlerts(bool enable, bool pause)
    {
        var current = CandleAlertPrefs.Load();
        current.Enabled = enable;
        // Pause only holds while enabled. Turning alerts off always clears it.
        current.Paused = enable && pause;
        current.Normalize();
        current.Save();
        ApplyCandleAlertPrefs(current);
        if (_live.Live && _live.SessionId is { } sid && sid > 0 && _account.Linked)
            _ = PublishCandleAlertPrefsQuietAsync(sid);
    }

    private async Task PublishCandleAlertPrefsQuietAsync(int sessionId)
    {
        try { await TzApi.PublishCandleAlertPrefsAsync(_account, sessionId, true); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException) { /* local prefs still apply */ }
    }

    private void ApplyCandleAlertPrefs(CandleAlertPrefs prefs)
    {
        if (IsDisposed) return;
        // The last chimed close is forgotten, so new prefs can chime for the current candle.
        _chimedClose = null;
        if (_live.Live && prefs.Enabled)
        {
            _live = _live.WithDesk(prefs.CandleMinutes, prefs.LeadSeconds);
            PaintLive();
            SetStatus(prefs.Paused
                ? "Candle alerts paused."
                : "Candle alerts · " + CandleAlertPrefs.TimeframeLabel(prefs.CandleMinutes) + " · warn " + CandleAlertPrefs.LeadLabel(prefs.LeadSeconds),
                5000, SpikeBrand.Accent);
        }
        else if (_live.Live && !prefs.Enabled)
        {
            _live = _live.WithDesk(0, 0);
            PaintLive();
            SetStatus("Candle alerts off.");
        }
        else
            SetStatus(prefs.Enabled
                ? (prefs.Paused ? "Candle alerts paused." : "Candle alerts on - start or open a session.")
                : "Candle alerts off.");
        // A pause skips the refresh poll. Every other change polls so the desk and server agree.
        if (!prefs.Paused) _ = PollAsync();
    }

    /// <summary>Ticked rule keys as upper-case checklist texts, prefixed with their canonical section.</summary>
    private static IReadOnlyList<string> ChecklistRuleTexts(HashSet<string> keys)
    {
        // An empty set returns a shared empty array rather than allocating.
        if (keys.Count == 0) return Array.Empty<string>();
        var list = new List<string>(keys.Count);
        foreach (var key in keys)
        {
            var sep = key.IndexOf('|');
            var section = sep >= 0 ? key[..sep].Trim() : "";
            var raw = sep >= 0 ? key[(sep + 1)..] : key;
            var text = raw.Trim();
            // Rules whose text is blank after trimming are left out.
            if (text.Length == 0) continue;
            text = text.ToUpperInvariant();
            section = CanonicalChecklistSection(section);
            // An empty section gives bare text. For example "take profit|Scale out" becomes
            // "TARGET|SCALE OUT".
            list.Add(section.Length == 0 ? text : section + "|" + text);
        }
        return list;
    }

    private static string CanonicalChecklistSection(string raw) =>
        (raw ?? "").Trim().ToUpperInvariant() switch
        {
            "EXIT" or "TAKE PROFIT" or "TAKEPROFIT" or "TP" => "TARGET",
            "STOP LOSS" or "STOPLOSS" => "STOP",
            var s => s,
        };

    private string EncodeRuleMarks()
    {
        if (_metRules.Count == 0 && _brokeRules.Count == 0) return "";
        var json = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string[]>
        {
            ["in"] = _metRules.ToArray(),
            ["out"] = _brokeRules.ToArray(),
        });
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private void SetCaptions(string left, string middle, string right)
    {
        _session.LeftCaption = left;
        _session.MiddleCaption = middle;
        _session.RightCaption = right;
    }

    /// <summary>Green while it stands, red when it does not — inside the R cell, not across the badge fill.</summary>
    private static Color RColor(double r) =>
        r > 0 ? SpikeBrand.Win : r < 0 ? SpikeBrand.Loss : Color.FromArgb(179, 179, 179);

    /// <summary>R to two places at most — -0.8, +0.5, -1.02 — with the sign up front and the R named, never a bare number to decode.</summary>
    private static string FormatR(double r)
    {
        // Rounds to whole hundredths first, away from zero, so the digits come from an integer and
        // not a double. Examples: -0.975 gives -98, shown as "-0.98R"; 0.5 gives 50, shown as
        // "+0.5R"; 2.0 gives "+2R"; 0.004 rounds to 0 and shows "0R" with no sign.
        var hundredths = (int)Math.Round(r * 100, MidpointRounding.AwayFromZero); // -98 → -0.98, not -0.97.999...
        var sign = hundredths > 0 ? "+" : hundredths < 0 ? "-" : "";
        var a = Math.Abs(hundredths);
        var whole = a / 100;
        var pennies = a % 100;
        // One trailing zero is dropped (50 becomes ".5"), but a non-zero second digit keeps two
        // places (7 becomes ".07").
        var num = pennies == 0 ? whole.ToString()
            : pennies % 10 == 0 ? whole + "." + (pennies / 10)
            : whole + "." + pennies.ToString("00");
        return sign + num + "R";
    }

    /// <summary>Opens the browser to add rules; while signed out it also starts the browser sign-in handoff.</summary>
    private void OpenDeskRules()
    {
        // A linked account with no strategy yet adds its entry rules on this PC instead.
        if (_live.Linked && _live.Strategies.Count == 0) { _ = AddFirstRulesAsync(); return; }
        try
        {
            var url = DeskRulesUrl;
            if (!_live.Linked)
            {
                // A handoff is started only while signed out. Its query fragment is appended to
                // the rules URL, and the token comes back through AcceptBrowserToken.
                var handoff = CompanionHandoffServer.Begin(AcceptBrowserToken);
                if (!string.IsNullOrWhiteSpace(handoff)) url += "&" + handoff;
                _awaitingDeskHandoff = true;
                ApplyAlert();
                SetStatus("Browser opened — create account there. Companion links automatically.");
            }
            else
            {
                // Once linked, any pending handoff is stopped.
                CompanionHandoffServer.Stop();
                SetStatus("Browser opened — add or edit rules there.");
            }

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception) { SetStatus("Could not open the browser."); }
    }

    /// <summary>Saves the rules typed into FirstRuleForm as the account's strategy; the poll then shows them.</summary>
    private async Task AddFirstRulesAsync()
    {
        using var form = new FirstRuleForm();
        if (form.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            await TzApi.SaveStrategyAsync(_account, form.StrategyName, form.EntryRules);
            SetStatus("Rules saved.");
            await PollAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException) { SetStatus(ex.Message); }
    }

    private void AcceptBrowserToken(string token)
    {
        if (IsDisposed || string.IsNullOrWhiteSpace(token)) return;
        // The handoff can call back from another thread, so the token is applied on the UI thread.
        if (InvokeRequired)
        {
            BeginInvoke(() => AcceptBrowserToken(token));
            return;
        }

        _account.Token = token.Trim();
        // A device id is created only if none is saved yet, and kept after that.
        if (string.IsNullOrWhiteSpace(_account.DeviceId)) _account.DeviceId = Guid.NewGuid().ToString("N");
        _account.Save();
        _awaitingDeskHandoff = false;
        SetStatus("Linked from browser.");
        ApplyAlert();
        _ = PollAsync();
    }

    internal void ShowLink(bool signInPreferred = false)
    {
        using var link = new AccountLinkForm(signInPreferred);
        if (link.ShowDialog(this) != DialogResult.OK) return;
        _ = AcceptLinkAsync(link.UseCode, link.IsSignUp, link.Code, link.Email, link.Password, link.FirstName);
    }

    private async Task AcceptLinkAsync(bool useCode, bool isSignUp, string? code, string? email, string? password, string? firstName)
    {
        try
        {
            if (useCode) await TzApi.LinkCodeAsync(_account, code);
            else if (isSignUp) { await TzApi.LinkSignUpAsync(_account, email, password, firstName); SetStatus("Account created."); }
            else { await TzApi.LinkPasswordAsync(_account, email, password); SetStatus("Signed in."); }
            if (useCode) SetStatus("Account linked.");
            _awaitingDeskHandoff = false;
            await PollAsync();
            ApplyAlert();
            // A new link with no strategies sends the user straight to add rules.
            if (_live.Strategies.Count == 0) OpenDeskRules();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException) { SetStatus(ex.Message); }
    }

    private void SignOut()
    {
        _account.SignOut();
        _live = new LiveSnapshot();
        _awaitingDeskHandoff = false;
        UseBrand(BrandMark.LorlaLor, TzShield.Image);
        PaintLive();
        SetStatus("Signed out.");
    }

    /// <summary>Shows a status line that clears itself after a delay; re-layouts only when the line appears or disappears.</summary>
    public void SetStatus(string text, int clearAfterMs = 5000, Color? ink = null)
    {
        if (IsDisposed) return;
        // Any pending auto-clear is cancelled, so an older message's timer cannot wipe this one.
        _statusClear.Stop();
        _statusClearHeld = false;
        var next = text ?? "";
        var hadText = !string.IsNullOrWhiteSpace(_status.Text);
        var hasText = !string.IsNullOrWhiteSpace(next);
        _status.ForeColor = ink ?? SpikeBrand.Muted;
        _status.Text = next;
        // Reflow runs only when the line appears or disappears. A text change while it stays shown
        // just repaints.
        if (!_compact && hadText != hasText && !SidePanelSuspended) Reflow();
        else if (hasText) _status.Invalidate();
        // While a side panel is open the text is set, and its clear timer starts when the panel closes.
        if (hasText && clearAfterMs > 0)
        {
            // Never clears sooner than 1.5 s. A clearAfterMs of 0 keeps the text until it is
            // replaced.
            _statusClear.Interval = Math.Max(1500, clearAfterMs);
            if (SidePanelSuspended) _statusClearHeld = true;
            else _statusClear.Start();
        }
    }

    public void ExitApp()
    {
        _exit = true;
        Close();
    }

    public bool IsTopMostWindow() => IsHandleCreated && NativeMethods.IsTopMost(Handle);

    /// <summary>Never steal activation — chart apps keep keyboard focus while the desk paints above them.</summary>
    protected override bool ShowWithoutActivation => true;

    protected override void SetVisibleCore(bool value)
    {
        // The first Show is turned into a hide, only once. Later Show calls go through as asked.
        if (_startHidden)
        {
            _startHidden = false;
            value = false;
        }

        base.SetVisibleCore(value);
    }

    /// <summary>
    /// A chart window that is shown on screen: not minimized, not cloaked, visible, and recognised as a chart.
    /// </summary>
    private static bool ChartWindowInView(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || !NativeMethods.IsWindow(hwnd)) return false;
        if (NativeMethods.IsIconic(hwnd) || NativeMethods.IsCloaked(hwnd) || !NativeMethods.IsWindowVisible(hwnd)) return false;
        return ChartApps.IsChart(hwnd);
    }

    private bool FocusIsCompanion(IntPtr hwnd)
    {
        // A null handle returns false, this form's own handle returns true, and any other window
        // counts when it belongs to a process with the Companion's name.
        if (hwnd == IntPtr.Zero || hwnd == Handle) return hwnd == Handle;
        return NativeMethods.ProcessName(hwnd).Equals("LorlaLor.Companion", StringComparison.OrdinalIgnoreCase);
    }

    private void WatchChart()
    {
        // While you are typing elsewhere, neither show nor hide — moving the window under your hand is worse than missing the chart once.
        if (FocusGuard.TypingElsewhere) return;

        var fg = NativeMethods.GetForegroundWindow();
        if (fg == IntPtr.Zero || FocusIsCompanion(fg))
        {
            // Your cursor may have crossed onto the Companion panel — don't treat that as leaving the chart.
            if (_chartHwnd != IntPtr.Zero && ChartWindowInView(_chartHwnd)) return;
            if (!_autoPaused && !_userHid) { _chartFocus = false; HideWhenChartLeaves(); }
            return;
        }

        // While stopped, chart focus never reopens the desk. Only the focus flag is tracked.
        if (_autoPaused) { if (!ChartApps.IsChart(fg)) _chartFocus = false; return; }

        if (_userHid)
        {
            var onChart = ChartApps.IsChart(fg);
            // The high bit of GetAsyncKeyState means the left button is down right now.
            var mouseDown = (NativeMethods.GetAsyncKeyState(NativeMethods.VK_LBUTTON) & 0x8000) != 0;

            // Explicit Hide must stay hidden even when the chart you were already on regains focus.
            // Only reopen on a fresh click after you left a chart, or after landing on another chart window.
            if (!mouseDown) _hideArmed = true; // mouse released since Hide — allow the next chart click to reopen
            if (!onChart) { _chartLeft = true; _chartFocus = false; return; }
            // Reopens after leaving for a non-chart window, or on a fresh click on a chart.
            if (!_chartLeft && !(_hideArmed && mouseDown)) return;

            _userHid = false;
            _chartLeft = false;
            _hideArmed = false;
            // Reopens as the chip, not the full desk.
            _compact = true; // the dock chip, not jump to the expanded desk — reopening from the library expands deliberately
        }

        // Leaving the chart hides the desk.
        if (!ChartWindowInView(fg))
        {
            _chartFocus = false;
            HideWhenChartLeaves();
            return;
        }

        _chartHwnd = fg;
        var key = ChartApps.Key(fg);

        // A fresh focus / chart change is still an arrival — place it, then stay home while you flick between chart tabs.
        var arrival = !_chartFocus || !string.Equals(key, _chartKey, StringComparison.Ordinal);
        _chartFocus = true;
        _chartKey = key;
        // Still shown when the window is hidden, even without an arrival.
        if (!arrival && Visible) return;

        if (!_chartIntroduced)
        {
            _chartIntroduced = true;                            // docks top right of the chart
            _compact = false;
            var screen = Screen.FromHandle(fg);
            // The first-ever arrival anchors the right edge 16 px in from the top-right of that
            // screen's working area.
            _anchor = new Point(screen.WorkingArea.Right - 16, screen.WorkingArea.Top + 16);
        }

        ShowHud();
        PersistPlacement();
        if (_account.Linked) TrialWeekStore.MarkDock(_account);
        else
        {
            var tw = TrialWeekStore.Load();
            // Signed out, the dock step is saved locally, and only once.
            if (!tw.DockDone)
            {
                tw.DockDone = true;
                TrialWeekStore.Save(tw);
                Week1ChecklistForm.NotifyProgress();
            }
        }

        if (_welcomePin)
        {
            // The welcome pin ends at the first chart arrival, so from then on leaving the chart
            // hides the desk.
            _welcomePin = false;
            _pinned = false;
            PaintPin();
            PersistPlacement();
            SetStatus("Chart open - Companion will meet you here next time.");
        }
    }

    private void HideWhenChartLeaves()
    {
        // Pinned, welcome-pinned, stopped or hidden desks are not auto-hidden.
        if (!Visible || _userHid || _autoPaused || _pinned || _welcomePin) return;
        // Hiding is held off while any of these dialogs is open.
        if (LogTradeForm.IsActive || CandleAlertForm.IsActive || Week1ChecklistForm.IsActive || ResetYourselfForm.IsActive) return;
        // Markup bar can hold the foreground briefly while the bitmap was made — do not pop the desk away mid-snip.
        if (SnipController.Markup is { IsDisposed: false }) return;
        ResetYourselfForm.CloseActive();
        Week1ChecklistForm.CloseActive();
        PersistPlacement();
        Hide();
        TellChartLeaveOnce();
    }

    private void TellChartLeaveOnce()
    {
        if (_chartLeaveTipSeen) return;
        _chartLeaveTipSeen = true;
        PersistPlacement();
        _tray.ShowBalloonTip(4500, "Chart Companion", "Still running. Click your chart and it comes back — or the tray icon → Show.", ToolTipIcon.Info);
    }

    /// <summary>Stop wins over hide — both are user choices, neither opens on chart focus. Show brings you back.</summary>
    private void PauseAutoOpen()
    {
        // Stop also sets hidden, and _autoPaused is checked first in WatchChart. Only Show
        // (Expand) clears both.
        _autoPaused = true;
        _userHid = true;
        ResetYourselfForm.CloseActive();
        if (Visible) Hide();
        PersistPlacement();
        // The tray balloon is shown once per run.
        if (_toldTray) return;
        _toldTray = true;
        _tray.ShowBalloonTip(2500, "LorlaLor Companion", "Stopped. It will not open when you click a chart. Show turns that back on.", ToolTipIcon.Info);
    }

    private void HideToDock()
    {
        _compact = true;
        _userHid = true;
        _chartLeft = false;
        // Cleared so the next chart click only reopens after the mouse has been released.
        _hideArmed = false; // must click away from chart once before focus can bring this back
        _hidKey = _chartKey;
        ResetYourselfForm.CloseActive();
        if (Visible) Hide();
        PersistPlacement();
        _tray.ShowBalloonTip(2500, "Chart Companion", "Hidden. Click your chart and it comes back.", ToolTipIcon.Info);
    }

    /// <summary>
    /// A second launch signals the named show event; this running copy answers by expanding the desk.
    /// </summary>
    private void WaitForShow()
    {
        try
        {
            using var wake = System.Threading.EventWaitHandle.OpenExisting("Local\\LorlaLor.Companion.Show");
            while (!_exit)
            {
                // Waits in 400 ms slices so that _exit is checked often. A missed signal just
                // loops.
                if (!wake.WaitOne(400) || IsDisposed) continue;
                // The form may be torn down between the check and the invoke.
                try { BeginInvoke(Expand); } catch (InvalidOperationException) { break; }
            }
        }
        catch (System.Threading.WaitHandleCannotBeOpenedException) { /* no show event to wait on */ }
    }

    private void SetCompact(bool compact)
    {
        _compact = compact;

        // Minimize must leave a window behind — never an empty taskbar on a trading monitor.
        if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
        if (!Visible) Show();

        Reflow();

        KeepOnScreen();
        PersistPlacement();
        if (IsHandleCreated) NativeMethods.KeepTopMost(Handle);
    }

    /// <summary>Browser link row, shown while signed out.</summary>
    private Control BuildAppLink()
    {
        var holder = new Panel { BackColor = SpikeBrand.Bg, Height = 22, Cursor = Cursors.Hand };

        var link = new Label
        {
            Text = "Open journal in browser",
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = SpikeBrand.DefaultAccent,
            BackColor = SpikeBrand.Bg,
            AutoEllipsis = true,
            Cursor = Cursors.Hand,
            TextAlign = ContentAlignment.MiddleLeft,
            Bounds = new Rectangle(8, 2, BarWidth - 16, 18),
        };
        link.Click += (_, _) => OpenDeskRules();
        holder.Click += (_, _) => OpenDeskRules();
        _tips.SetToolTip(link, "Create an account and add rules in the browser");
        holder.Controls.Add(link);
        return holder;
    }

    /// <summary>
    /// Header: the mark, the brand name, and the pin, journal, settings and minimize buttons.
    /// </summary>
    private Control BuildHeader()
    {
        var header = new Panel { BackColor = SpikeBrand.Bg, Height = ChipMain };
        WireDrag(header);
        var shield = MarkLabel(new Rectangle(8, 5, 22, 22));
        WireDrag(shield);

        _brandLabel = new Label
        {
            Text = "LorlaLor",
            Font = new Font("Segoe UI", 8.25f, FontStyle.Bold),
            ForeColor = SpikeBrand.Accent,               // wordmark in the default LorlaLor hue until the Brand endpoint paints a host mark
            BackColor = SpikeBrand.Bg,
            AutoEllipsis = true,
            Bounds = new Rectangle(34, 7, 70, 18),
        };
        _tips.SetToolTip(_brandLabel, "LorlaLor");
        WireDrag(_brandLabel);

        _pinBtn = ChromeButton(GlyphIcon.Pin, "Pin", new Point(104, 5));
        _pinBtn.Click += (_, _) => TogglePin();

        var journal = ChromeButton(GlyphIcon.Journal, "Trade history", new Point(128, 5));
        journal.Click += (_, _) => OpenJournal();
        _tips.SetToolTip(journal, "Trade history — open the online journal");

        var settings = ChromeButton(GlyphIcon.Settings, "Settings", new Point(152, 5));
        settings.Click += (_, _) => ShowDockMenu(settings);
        var minimize = ChromeButton(GlyphIcon.Minimize, "Minimize", new Point(176, 5));
        minimize.Click += (_, _) => SetCompact(true);
        _tips.SetToolTip(minimize, "Dock. It still opens on your chart.");

        header.Controls.Add(shield);
        header.Controls.Add(_brandLabel);
        header.Controls.Add(_pinBtn);
        header.Controls.Add(journal);
        header.Controls.Add(settings);
        header.Controls.Add(minimize);
        PaintPin();
        return header;
    }

    /// <summary>Stay on screen when you leave the chart.</summary>
    private void TogglePin()
    {
        _pinned = !_pinned;
        PaintPin();
        PersistPlacement();
    }

    private void PaintPin()
    {
        if (_pinBtn is null) return;
        _pinBtn.Selected = _pinned;
        _pinBtn.Ink = _pinned ? SpikeBrand.Accent : SpikeBrand.Muted;
        _pinBtn.SetTip(_tips, _pinned ? "Pinned. Stays open when you leave the chart." : "Pin. Stay open when you leave the chart.");
        _pinBtn.Invalidate();
    }

    private Control BuildSnipRow()
    {
        var row = new Panel { BackColor = SpikeBrand.Bg, Height = 48 };
        _barSnip = new GlyphButton(GlyphIcon.Snip, "Snip    Ctrl+Shift+S") { IconOnly = true, Bounds = new Rectangle(8, 4, 188, 28) };
        var snip = _barSnip;
        snip.BindTip(_tips);
        snip.Click += (_, _) => SnipController.Begin(this);
        row.Controls.Add(snip);
        return row;
    }

    /// <summary>
    /// The rules header: fold caret, strategy name (a picker when there are several), the reminder cue, and Clear.
    /// </summary>
    private Control BuildRulesHead()
    {
        var holder = new Panel { BackColor = SpikeBrand.Bg, Height = ChipCell, Cursor = Cursors.Hand };

        var caret = new GlyphButton(GlyphIcon.Chevron, "Rules") { Bounds = new Rectangle(4, 0, 22, 22) };

        _strategyLabel = new Label
        {
            Text = "Rules",
            ForeColor = SpikeBrand.Muted,
            BackColor = SpikeBrand.Bg,
            Font = new Font("Segoe UI", 8f),
            Bounds = new Rectangle(26, 3, 120, 16),
            AutoEllipsis = true,
            Cursor = Cursors.Hand,
        };
        var label = _strategyLabel;

        var clear = new Label
        {
            Text = "Clear",
            ForeColor = SpikeBrand.Muted,
            BackColor = SpikeBrand.Bg,
            Font = new Font("Segoe UI", 7.5f),
            Bounds = new Rectangle(152, 4, 44, 16),
            TextAlign = ContentAlignment.MiddleRight,
            Cursor = Cursors.Hand,
        };
        clear.MouseEnter += (_, _) => clear.ForeColor = SpikeBrand.Accent;
        clear.MouseLeave += (_, _) => clear.ForeColor = SpikeBrand.Muted;
        clear.Click += (_, _) => ClearRuleTicks();
        _tips.SetToolTip(clear, "Clear rule ticks on this list.");

        _setupCue = new GlyphButton(GlyphIcon.Setup, "No rules reminder yet. Snip the chart, then pin reminder.")
        {
            IconOnly = true,
            Bare = true,
            Visible = false,
            Ink = SpikeBrand.Muted,
            Bounds = new Rectangle(130, 1, 20, 20),
        };
        _setupCue.BindTip(_tips);
        _setupCue.Click += (_, _) =>
        {
            if (SetupShots.Exists(_live.StrategyId)) SetupViewForm.ToggleNear(this, _live.StrategyId, _live.StrategyName);
            else
            {
                SetStatus("Snip the chart, then pin reminder on the markup bar.");
                SnipController.Begin(this);
            }
        };
        holder.Click += (_, _) => { _rulesOpen = !_rulesOpen; Reflow(); };
        caret.Click += (_, _) => { _rulesOpen = !_rulesOpen; Reflow(); };
        label.Click += (_, _) =>
        {
            if (_live.Strategies.Count > 1) ShowStrategyMenu(label);
            else { _rulesOpen = !_rulesOpen; Reflow(); }
        };
        holder.Controls.Add(caret);
        holder.Controls.Add(label);
        holder.Controls.Add(_setupCue);
        holder.Controls.Add(clear);
        return holder;
    }

    private Panel BuildRulesBody() => new()
    {
        BackColor = SpikeBrand.Bg,
        Height = 0,
        Visible = false,
    };

    /// <summary>
    /// The docked face: the mark opens the desk, plus snip, hide and settings.
    /// </summary>
    private void BuildChip()
    {
        const int top = ChipPadY;
        var x = ChipPadX;
        var shield = MarkLabel(new Rectangle(x, top, ChipMain, ChipCell));
        _tips.SetToolTip(shield, "Open");
        WireDrag(shield, () => { SetCompact(false); if (TrialWeekStore.ShouldShowMissionChip()) BeginInvoke(OpenMissionChecklist); });

        // Any bare part of the tray opens it, too — the whole strip should respond, like any other window.
        WireDrag(_chip, () => SetCompact(false));
        x += ChipMain + ChipGap;
        _chipSnip = new GlyphButton(GlyphIcon.Snip, "Snip    Ctrl+Shift+S") { IconOnly = true, Bounds = new Rectangle(x, top, ChipMain, ChipCell) };
        var snip = _chipSnip;
        snip.BindTip(_tips);
        snip.Click += (_, _) => SnipController.Begin(this);
        var close = new GlyphButton(GlyphIcon.Close, "Hide") { Bare = true, Bounds = new Rectangle(102, 1, ChipClose, ChipClose) };
        close.BindTip(_tips);
        close.Click += (_, _) => HideToDock();
        _tips.SetToolTip(close, "Hide. Click your chart and it comes back.");
        var gear = new GlyphButton(GlyphIcon.Settings, "Settings") { Bare = true, Bounds = new Rectangle(102, 17, ChipClose, ChipClose) };
        gear.BindTip(_tips);
        gear.Click += (_, _) => ShowDockMenu(gear);

        _chip.Controls.Add(shield);
        _chip.Controls.Add(snip);
        _chip.Controls.Add(gear);
        _chip.Controls.Add(close);
    }

    private void Reflow()
    {
        // While a side panel owns the screen, never shrink, grow, or move the desk.
        if (SidePanelSuspended) return;
        if (_compact)
        {
            _sheet.Visible = false;
            _chip.Visible = true;
            _chip.BringToFront();
            LockClient(new Size(ChipWidth, ChipHeight));
            ApplyFrame();
            ApplyAnchor();
            return;
        }
        _chip.Visible = false;
        _sheet.Visible = true;
        SyncBarAd();
        // The desk is at least 80 px tall, even when almost every row is hidden.
        LockClient(new Size(BarWidth, Math.Max(80, Stack())));
        ApplyFrame();
        ApplyAnchor();
    }

    private void ClearRegion()
    {
        var previous = Region;
        Region = null;
        previous?.Dispose();
    }

    /// <summary>Pulls the window back onto the working area when it has been left mostly off screen.</summary>
    private void KeepOnScreen()
    {
        if (Width < 1 || Height < 1) return;
        var wa = Screen.FromRectangle(new Rectangle(Location, Size)).WorkingArea;
        var x = Location.X;
        var y = Location.Y;
        // Only a window that is almost fully off the working area is pulled back: less than 24 px
        // of it still showing on that side. It then lands 16 px inside the edge.
        if (x + Width < wa.Left + 24) x = wa.Left + 16;
        else if (x > wa.Right - 24) x = wa.Right - Width - 16;
        if (y + Height < wa.Top + 24) y = wa.Top + 16;
        else if (y > wa.Bottom - 24) y = wa.Bottom - Height - 16;
        if (x != Location.X || y != Location.Y)
        {
            Location = new Point(x, y);
            // The anchor follows the corrected spot. Otherwise the next Reflow would put the
            // window back off screen.
            _anchor = new Point(Location.X + Width, Location.Y);
        }
    }

    /// <summary>
    /// Sized once, not tracked through the resize: minimum and maximum are pinned to the final window size.
    /// </summary>
    private void LockClient(Size client)
    {
        // Both limits are cleared first, so the old locked size cannot clamp the new ClientSize.
        MinimumSize = Size.Empty;
        MaximumSize = Size.Empty;
        ClientSize = client;
        // Size includes the frame, so the locks hold the outer size that the requested client size
        // needs.
        var dims = Size;
        MinimumSize = dims;
        MaximumSize = dims;
    }

    private void ApplyFrame()
    {
        var w = ClientSize.Width;
        var h = ClientSize.Height;
        // Below 12 px the rounded path would be taken from a window that has not been sized yet.
        if (w < 12 || h < 12) return;   // not laid out yet

        // Rounded window, with the visible panel inset by the frame and rounded to match. Two regions, composed.
        var radius = _compact ? 6 : 8;
        using (var outer = TzChrome.Path(0, 0, w, h, radius))
        {
            // Each time, the new Region is set before the old one is disposed. Setting Region
            // again does not free the previous one.
            var shaped = new Region(outer);
            var prevOut = Region;
            Region = shaped;
            prevOut?.Dispose();
        }

        var inset = _compact ? _chip : _sheet;
        // The inner panel is inset by Frame on every side. The strip of form BackColor left
        // showing is the accent border.
        inset.SetBounds(Frame, Frame, Math.Max(1, w - Frame * 2), Math.Max(1, h - Frame * 2));

        // Inner radius is the outer radius less the frame, never under 3. That gives 7 on the desk
        // and 5 on the chip.
        var innerRadius = Math.Max(3, radius - Frame);
        using var path = TzChrome.Path(0, 0, inset.Width, inset.Height, innerRadius);
        var shapedInner = new Region(path);
        var prev = inset.Region;
        inset.Region = shapedInner;
        prev?.Dispose();
    }

    private int Stack()
    {
        var y = 0;
        foreach (var c in _stack)
        {
            // Each row's visibility is recomputed here on every reflow, so a flag a row set on
            // itself earlier is overwritten. Rows with no rule listed are always shown.
            var show = c == _rulesBody ? _showRules && _rulesOpen
                : c == _rulesHead ? RulesHeadVisible()
                : c == _sessionActions ? _account.Linked && _live.Live
                : c == _zone ? _account.Linked
                : c == _barAd ? CompanionPolicyStore.AdsVisible && _barAd is not null && _barAd.Height > 0
                : c == _update ? CompanionPolicyStore.NeedsHardUpdate || CompanionPolicyStore.NeedsSoftUpdate(_account)
                : c == _alert ? _showAlert
                : c == _missionChip ? TrialWeekStore.ShouldShowMissionChip()
                : c == _status ? !string.IsNullOrWhiteSpace(_status.Text)
                : c != _appLink || !_account.Linked; // the web link is pointless once you are linked
            c.Visible = show;
            if (!show) continue;
            // The ad is inset by 8 px each side, with 2 px above and 4 px below.
            if (c == _barAd)
            {
                c.SetBounds(8, y + 2, BarWidth - 16, c.Height);
                y += c.Height + 6;
            }
            else
            {
                c.SetBounds(0, y, BarWidth, c.Height);
                y += c.Height;
            }
        }
        return y;
    }

    /// <summary>
    /// Card clicks are treated as a click, not a drag, if the mouse barely moves. Dragging moves this desk window.
    /// </summary>
    private bool _dragging, _dragMoved;
    private int _sidePanelSuspend;
    private Point _dragOrigin, _dragCursor;

    private void WireDrag(Control control, Action? onClick = null)
    {
        control.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            _dragging = true;
            _dragMoved = false;
            _dragCursor = Cursor.Position;
            _dragOrigin = Location;
            // The mouse is captured so the drag keeps going when the cursor leaves the small
            // control.
            control.Capture = true;
        };
        control.MouseMove += (_, _) =>
        {
            if (!_dragging) return;
            var now = Cursor.Position;
            // Movement of more than 3 px (summed over X and Y) makes this a drag. Anything less is
            // taken as a click on release.
            if (Math.Abs(now.X - _dragCursor.X) + Math.Abs(now.Y - _dragCursor.Y) > 3) _dragMoved = true;
            Location = new Point(_dragOrigin.X + now.X - _dragCursor.X, _dragOrigin.Y + now.Y - _dragCursor.Y);
        };
        control.MouseUp += (_, e) =>
        {
            if (!_dragging) return;
            _dragging = false;
            control.Capture = false;
            // The right-edge anchor and placement are saved after every release, click or drag.
            _anchor = new Point(Location.X + Width, Location.Y);
            PersistPlacement();
            if (!_dragMoved) onClick?.Invoke();
        };
    }

    // ---- The snip key: one chord, registered system-wide ----

    /// <summary>
    /// Easiest to remember wins, so the factory default is Ctrl+Shift+S. Ctrl+Alt+S is the
    /// fallback only when that exact chord is already owned elsewhere.
    /// </summary>
    private bool TryRegisterSnipHotkey()
    {
        if (!IsAllowedShortcut(_hotkeyMods, _hotkeyKey))
        {
            // A saved chord that fails the rules is replaced by the default, Ctrl+Shift+S.
            _hotkeyMods = NativeMethods.MOD_CONTROL | NativeMethods.MOD_SHIFT;
            _hotkeyKey = NativeMethods.VK_S;
        }

        if (ArmChord(_hotkeyMods, _hotkeyKey))
        {
            _snipChord = FormatChord(_hotkeyMods, _hotkeyKey);
            return true;
        }

        // Default stays first in line. Ctrl+Alt+S only if the default is taken on this PC.
        _hotkeyMods = NativeMethods.MOD_CONTROL | NativeMethods.MOD_SHIFT;
        _hotkeyKey = NativeMethods.VK_S;
        if (ArmChord(_hotkeyMods, _hotkeyKey))
        {
            _snipChord = FormatChord(_hotkeyMods, _hotkeyKey);
            return true;
        }

        // The last fallback is Ctrl+Alt+S.
        _hotkeyMods = NativeMethods.MOD_ALT | NativeMethods.MOD_CONTROL;
        if (ArmChord(_hotkeyMods, _hotkeyKey))
        {
            _snipChord = FormatChord(_hotkeyMods, _hotkeyKey);
            return true;
        }

        // Every chord failed: no snip hotkey is armed, and the caller shows a status line.
        return false;
    }

    private static bool IsAllowedShortcut(uint mods, uint key)
    {
        // Pause / Scroll Lock are their own snip keys — no modifier needed.
        if (key == (uint)Keys.Pause || key == (uint)Keys.Scroll)
            return mods == 0;
        // At least one of Ctrl, Alt or Shift is required, and any chord that includes Win is
        // refused.
        var safe = mods & (NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT | NativeMethods.MOD_SHIFT);
        if (key == 0 || safe == 0 || (mods & NativeMethods.MOD_WIN) != 0) return false;
        return true; // Ctrl+S, Ctrl+Shift+E/L/A, Ctrl+Alt+brackets — all fine
    }

    private bool ArmChord(uint mods, uint key)
    {
        // The current chord is released even when the new one is then refused. A failed ArmChord
        // leaves nothing armed, so callers re-arm the previous chord themselves.
        ReleaseHotkey();
        if (!IsAllowedShortcut(mods, key) || !RegisterChord(mods, key)) return false;
        _hotkeyOn = true;
        return true;
    }

    private void ReleaseHotkey()
    {
        if (!_hotkeyOn || !IsHandleCreated) return;
        NativeMethods.UnregisterHotKey(Handle, 1);
        _hotkeyOn = false;
    }

    /// <summary>
    /// MOD_NOREPEAT needs Windows 7; where the first call fails, fall back to the
    /// same chord without it. Either way exactly one hotkey id stays registered.
    /// </summary>
    private bool RegisterChord(uint mods, uint key)
    {
        // Any earlier registration under id 1 is dropped first, so at most one snip chord is live.
        if (_hotkeyOn)
        {
            NativeMethods.UnregisterHotKey(Handle, 1);
            _hotkeyOn = false;
        }

        // MOD_NOREPEAT is tried first so a held chord fires once. If that call fails, the bare
        // chord is tried under the same id 1.
        return NativeMethods.RegisterHotKey(Handle, 1, mods | NativeMethods.MOD_NOREPEAT, key)
            || NativeMethods.RegisterHotKey(Handle, 1, mods, key);
    }

    /// <summary>Capture runs the message loop, so WM_HOTKEY arrives mid-dialog — release first or the capture can never be rebound to its own key.</summary>
    private void PromptSnipShortcut()
    {
        var prevMods = _hotkeyMods;
        var prevKey = _hotkeyKey;
        // Released before the dialog so that pressing the current chord inside it is captured as
        // keys, not taken as WM_HOTKEY.
        ReleaseHotkey();
        using var capture = new ShortcutCaptureForm();
        if (capture.ShowDialog(this) != DialogResult.OK)
        {
            // On cancel the old chord is re-armed.
            ArmChord(prevMods, prevKey);
            return;
        }

        if (!ArmChord(capture.Modifiers, capture.Key))
        {
            // The new chord could not be registered, so the previous one is put back.
            ArmChord(prevMods, prevKey);
            SetStatus("That shortcut is already in use");
            return;
        }

        // The fields are only updated once the new chord is live, so a saved placement never holds
        // a chord that failed.
        _hotkeyMods = capture.Modifiers;
        _hotkeyKey = capture.Key;
        _snipChord = FormatChord(_hotkeyMods, _hotkeyKey);
        ApplySnipTips();
        PersistPlacement();
        SetStatus("Snip shortcut is " + _snipChord);
    }

    internal static string FormatChord(uint mods, uint key)
    {
        var parts = new List<string>();
        if ((mods & NativeMethods.MOD_CONTROL) != 0) parts.Add("Ctrl");
        if ((mods & NativeMethods.MOD_ALT) != 0) parts.Add("Alt");
        if ((mods & NativeMethods.MOD_SHIFT) != 0) parts.Add("Shift");
        if ((mods & NativeMethods.MOD_WIN) != 0) parts.Add("Win");
        parts.Add(KeyName(key));
        return string.Join("+", parts);
    }

    private static string KeyName(uint key) => (Keys)key switch
    {
        Keys.Scroll => "ScrLk",
        Keys.Pause => "Pause",
        Keys.Cancel => "Break",
        Keys.Clear or Keys.OemClear => "Clear",
        Keys.BrowserSearch => "Search",
        Keys.NumLock => "NumLk",
        Keys.Capital => "CapsLk",
        Keys.PrintScreen => "PrtSc",
        var k => k.ToString(),
    };

    /// <summary>The shared tray and settings menu.</summary>
    private void FillCompanionMenu(ToolStripItemCollection items, bool rememberSnip)
    {
        var version = new ToolStripMenuItem("Version " + CompanionPolicyStore.InstalledVersion) { Enabled = false };
        items.Add(version);
        items.Add(new ToolStripSeparator());

        items.Add("Show", null, (_, _) => Expand());
        items.Add("Trade history", null, (_, _) => OpenJournal());
        items.Add("Add rules in browser", null, (_, _) => OpenDeskRules());
        items.Add("Sign in on this PC", null, (_, _) => ShowLink(signInPreferred: true));
        if (_account.Linked) items.Add("Chart shots", null, (_, _) => OpenJournalShots());
        else items.Add("Chart shots", null, (_, _) =>
        {
            try { CloudShots.OpenGallery(); }
            catch (System.ComponentModel.Win32Exception) { SetStatus("Could not open the browser."); }
        });

        var snipItem = new ToolStripMenuItem("Snip    " + _snipChord, null, (_, _) => SnipController.Begin(this));
        items.Add(snipItem);
        if (rememberSnip) _traySnip = snipItem;

        items.Add("Change snip shortcut", null, (_, _) => PromptSnipShortcut());
        items.Add("How it works", null, (_, _) => ShowGuide());
        items.Add("Candle Close Alerts…", null, (_, _) => OpenCandleAlerts());
        var candleNow = CandleAlertPrefs.Load();
        if (candleNow.Enabled)
        {
            if (candleNow.Paused) items.Add("Resume candle alerts", null, (_, _) => QuickSetCandleAlerts(enable: true, pause: false));
            else items.Add("Pause candle alerts", null, (_, _) => QuickSetCandleAlerts(enable: true, pause: true));
            items.Add("Turn off candle alerts", null, (_, _) => QuickSetCandleAlerts(enable: false, pause: false));
        }

        if (_account.Linked && _live.Live)
            items.Add("End session", null, (_, _) => EndSessionAsync());
        items.Add("Sign out", null, (_, _) => SignOut());
        items.Add("Stop", null, (_, _) => PauseAutoOpen());
        items.Add("Exit", null, (_, _) => ExitApp());
    }

    /// <summary>
    /// Local trial-week test menu, only while trial debugging is active.
    /// </summary>
    private void AddTrialDebugMenu(ToolStripItemCollection items)
    {
        TrialDebug.Reload();
        if (!TrialDebug.Active) return;
        var trial = new ToolStripMenuItem("Trial test (local)");
        trial.DropDownItems.Add("Day 1 - checklist", null, (_, _) => ApplyTrialDebug(1));
        trial.DropDownItems.Add("Day 3 - tease", null, (_, _) => ApplyTrialDebug(3));
        trial.DropDownItems.Add("Day 5 - soft ask", null, (_, _) => ApplyTrialDebug(5));
        trial.DropDownItems.Add("Day 7 - hard ask", null, (_, _) => ApplyTrialDebug(7));
        trial.DropDownItems.Add("Day 8 - wall", null, (_, _) => ApplyTrialDebug(8));
        trial.DropDownItems.Add(new ToolStripSeparator());
        trial.DropDownItems.Add("Reset local ask flags", null, (_, _) =>
        {
            ResetLocalTrialAskFlags();
            SetStatus("Trial debug · ask flags cleared");
        });
        trial.DropDownItems.Add("Disable trial debug", null, (_, _) =>
        {
            TrialDebug.Disable();
            SetStatus("Trial debug off — next poll uses live entitlement");
            _ = PollAsync();
        });
        items.Add(trial);
    }

    private static void ResetLocalTrialAskFlags()
    {
        var w = TrialWeekStore.Load();
        w.SoftAskDay = "";
        w.HardAskDay = "";
        w.ChecklistShownDay = "";
        w.ChecklistDismissed = false;
        w.FinalizeAttempted = false;
        TrialWeekStore.Save(w);
    }

    private void ApplyTrialDebug(int day)
    {
        TrialDebug.Write(day, true, true);
        ResetLocalTrialAskFlags();
        TrialDebug.ApplyOverrides();
        _zone.RefreshEntitlementChrome();
        SetStatus("Trial debug · day " + day + (DeskEntitlement.MissionOver ? " · WALL" : ""));
        BeginInvoke(() => { if (!IsDisposed) RunTrialWeekHooks(); });
    }

    private void ApplySnipTips()
    {
        var chord = "Snip    " + _snipChord;
        _barSnip?.SetTip(_tips, chord);
        _chipSnip?.SetTip(_tips, chord);
        if (_traySnip is not null) _traySnip.Text = chord;
    }

    private void ShowGuide()
    {
        if (IsDisposed) return;
        using var guide = new HowItWorksForm();
        guide.ShowDialog(this);
    }

    /// <summary>The settings menu: the shared items plus the dock corners.</summary>
    private void ShowDockMenu(Control anchor)
    {
        _dockMenu?.Dispose();
        _dockMenu = new ContextMenuStrip();
        FillCompanionMenu(_dockMenu.Items, rememberSnip: false);
        _dockMenu.Items.Add(new ToolStripSeparator());

        // The desk re-anchors on drag; these are the same snaps without one.
        _dockMenu.Items.Add("Dock top left", null, (_, _) => DockTo(right: false, bottom: false));
        _dockMenu.Items.Add("Dock top right", null, (_, _) => DockTo(right: true, bottom: false));
        _dockMenu.Items.Add("Dock bottom left", null, (_, _) => DockTo(right: false, bottom: true));
        _dockMenu.Items.Add("Dock bottom right", null, (_, _) => DockTo(right: true, bottom: true));

        _dockMenu.Show(anchor, new Point(0, anchor.Height));
    }

    private void DockTo(bool right, bool bottom)
    {
        var wa = Screen.FromControl(this).WorkingArea;
        // A left dock still stores a right edge. Adding Width puts the window's left side 16 px in
        // from the working area.
        var x = right ? wa.Right - 16 : wa.Left + 16 + Width;
        // Bottom docks take off the current height. A later switch between chip and desk keeps the
        // top Y, so the grown desk can then reach below this margin.
        var y = bottom ? wa.Bottom - 16 - Height : wa.Top + 16;
        _anchor = new Point(x, y);
        ApplyAnchor();
        PersistPlacement();
    }

    /// <summary>The window is anchored by its <b>right edge</b>, so compacting to the chip and opening back up both land in the same corner with no chase. Mid-drag Windows owns the position — never fight it.</summary>
    private void ApplyAnchor()
    {
        // A drag writes Location itself. Snapping back to the anchor mid-drag would pull the
        // window against the mouse.
        if (_dragging || Width < 1) return;   // the width belongs to the chip or the desk, which have just changed it
        // _anchor holds the top-right corner. The left edge is worked out from the current width,
        // so the chip (119) and the desk (204) both keep the same right edge. Example: with an
        // anchor X of 1900, the chip sits at X 1781 and the desk at X 1696.
        var target = new Point(_anchor.X - Width, _anchor.Y);
        if (Location != target) Location = target;
    }

    private string UsageState()
    {
        // The order matters: stopped wins over hidden, and hidden wins over docked or open.
        if (_autoPaused) return "stopped";
        if (_userHid) return "hidden";
        if (!_compact) return "open";
        return "dock";
    }

    private void PersistPlacement()
    {
        // The anchor is taken again from the live position, except during a drag. This way a move
        // by Windows or by KeepOnScreen is what gets saved.
        if (!_dragging && Width > 0) _anchor = new Point(Location.X + Width, Location.Y);
        HudPlacement.Save(_anchor, _compact, _chartIntroduced, _hotkeyMods, _hotkeyKey, _guideSeen, _chartLeaveTipSeen, _userHid, _autoPaused, _pinned);
    }

    /// <summary>Fetches the account's brand mark and applies it; signed out, the default LorlaLor mark is used.</summary>
    private async Task ApplyBrandAsync()
    {
        if (IsDisposed) return;
        if (!_account.Linked)
        {
            DeskEntitlement.Clear();
            // Signed out, ads are never treated as disabled.
            CompanionPolicyStore.AdFree = false;   // signed-out Companion stays house ads-on until the Desk has spoken
            UseBrand(BrandMark.LorlaLor, TzShield.Image);
            _zone.RefreshEntitlementChrome();
            return;
        }

        BrandMark brand;
        try { brand = await TzApi.FetchBrandAsync(_account); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            // A failed fetch keeps the current mark and says nothing. The next poll tries again.
            return; // say nothing, keep the current mark, and try again on the next poll
        }

        void RefreshAfterBrand()
        {
            if (IsDisposed) return;
            _zone.RefreshEntitlementChrome();
            ApplyAlert();
            // Entitlement can land after the ad policy was applied, so the ad slot is synced
            // again.
            SyncBarAd();                 // this can land after ApplyPolicy for ad-free subs — close the gap without a second poll
            Reflow();                    // disclosure + sizing can land after the startup Stack/LockClient pass
        }

        if (InvokeRequired) BeginInvoke(RefreshAfterBrand);
        else RefreshAfterBrand();
        // The icon is only downloaded again when the brand key changes.
        if (brand.Key == _brandKey) return;
        var image = TzShield.Image;
        if (!string.IsNullOrWhiteSpace(brand.IconUrl))
        {
            var cached = await BrandCache.LoadAsync(brand.IconUrl!);
            if (cached is not null) image = cached;
        }
        if (IsDisposed) return;
        UseBrand(brand, image);
    }

    private void UseBrand(BrandMark brand, Image image)
    {
        _brandKey = brand.Key;
        SpikeBrand.ApplyPartner(brand.AccentHex, brand.SecondaryHex);
        var name = string.IsNullOrWhiteSpace(brand.Name) ? "LorlaLor" : brand.Name!.Trim();
        var version = CompanionPolicyStore.InstalledVersion;
        _brandLabel.Text = name;
        _tips.SetToolTip(_brandLabel, name + " · v" + version);
        // The default brand keeps the full product name in the title. A partner brand uses its own
        // name, followed by the version.
        Text = (name == "LorlaLor" ? "LorlaLor Companion" : name) + " " + version;
        // The tray tooltip is kept within 63 characters.
        _tray.Text = Text.Length <= 63 ? Text : Text[..63];
        BrandImages.Use(image);

        // One rule for every image the brand contributes — the desk window, the tray, the taskbar, dialogs — so the mark you see
        // is the same one everywhere.
        var icon = image == TzShield.Image ? _tzIcon : AppIcon.FromImage(image);
        UseIcon(icon);
    }

    private void OnPaletteChanged(object? sender, EventArgs e)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            BeginInvoke(RefreshPalette);
            return;
        }

        RefreshPalette();
    }

    private void RefreshPalette()
    {
        BackColor = SpikeBrand.Accent;          // the desk border is the brand accent
        _brandLabel.ForeColor = SpikeBrand.Accent; // the wordmark matches the mark, so they never disagree about whose desk this is
        ApplyAlert();                           // alert band reads the default ACCENT when not branded
        Invalidate(true);
    }

    private void UseIcon(Icon icon)
    {
        var previous = Icon;
        Icon = icon;
        _tray.Icon = icon;
        // The old icon is disposed unless it is the shared default or the same object. The default
        // stays alive for the tray and later resets.
        if (previous is not null && !ReferenceEquals(previous, icon) && !ReferenceEquals(previous, _tzIcon))
            previous.Dispose();
    }

    /// <summary>A 22×22 header glyph button with its tooltip bound.</summary>
    private GlyphButton ChromeButton(GlyphIcon icon, string tip, Point location)
    {
        var b = new GlyphButton(icon, tip) { Bounds = new Rectangle(location.X, location.Y, 22, 22) };
        b.BindTip(_tips);
        return b;
    }

    /// <summary>The rounded LorlaLor mark, drawn at whatever size the card wants.</summary>
    private static ShieldMark MarkLabel(Rectangle bounds) => new() { Bounds = bounds };
}
