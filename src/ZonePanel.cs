/*
 * A collapsible Windows Forms panel that starts as a 34-pixel bar with one call-to-action button.
 * When opened, it adds four catalog tabs, a mode chip, an owner-drawn track list with a separate
 * scrollbar, a status line and Play/Stop/Loop controls. Track lists come from TzApi fetches, or
 * from PersonalRecordings on the MINE tab, and depend on the selected tab and two mode flags. Tabs
 * that TrialWeekStore has not unlocked still load, but their tracks are marked Locked, so using
 * them raises UpsellRequested. Playback goes through the shared ZoneAudioPlayer, whose
 * StateChanged event repaints the controls. A one-second timer drives the "Getting audio"
 * countdown while a track is being prepared.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace LorlaLor.Companion;

internal sealed class ZonePanel : Panel
{
    /// <summary>
    /// Captions indexed by the Tab* constants below, so their order must match those constants and
    /// the switches in TabUnlocked, KindForTab and LoadTracksAsync. Index 2 is shown as ZONE but
    /// handled as the beats catalog.
    /// </summary>
    private static readonly string[] Tabs = { "FIX", "REWIRE", "ZONE", "MINE" };
    private const int TabFix = 0;
    private const int TabRewire = 1;
    private const int TabBeats = 2;
    private const int TabMine = 3;
    private readonly AccountStore _account;
    private readonly ZoneAudioPlayer _player;
    private readonly BrandButton _cta;
    private readonly FlowLayoutPanel _tabs;
    private readonly Label _modeChip;
    private readonly ZoneTrackList _list;
    private readonly BrandVScroll _scroll;
    /// <summary>
    /// Re-entrancy guard, set while the list and the scrollbar push positions to each other.
    /// Without it, a TopIndex change from the scrollbar would feed back through SyncScrollFromList,
    /// and the reverse.
    /// </summary>
    private bool _syncingScroll;
    private readonly Label _now;
    private readonly Label _play;
    private readonly Label _stop;
    private readonly Label _pipe;
    private readonly Label _loopToggle;
    private readonly Label[] _tabLabels;
    private int _tab;
    private bool _open;
    /// <summary>
    /// True while LoadTracksAsync is running. PlayTrackAsync refuses to start while this or
    /// _preparing is set.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set by StartLoadCountdown until playback returns or Stop is clicked. While it is set, the
    /// Play button shows an ellipsis and further play clicks are ignored.
    /// </summary>
    private bool _preparing;
    private int _loadSecondsLeft;
    /// <summary>
    /// Replaced on each load, and the previous source is cancelled, so a slow earlier fetch cannot
    /// overwrite the list for the tab now selected.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Runs only during the countdown. Each tick lowers _loadSecondsLeft by one.
    /// </summary>
    private readonly Timer _loadTick = new() { Interval = 1000 };
    /// <summary>
    /// Kept parallel to _list.Items: row i in the list box is _tracks[i]. DrawTrackItem and the
    /// click, key and menu handlers rely on this.
    /// </summary>
    private IReadOnlyList<ZoneTrack> _tracks = Array.Empty<ZoneTrack>();
    /// <summary>
    /// Mode flags passed to FetchRewireAsync and FetchBeatsAsync and flipped by the mode chip. Both
    /// start in the affirmations and headphones modes.
    /// </summary>
    private bool _audible = true;
    private bool _headphones = true;

    public event EventHandler? LayoutChanged;
    public event EventHandler? PlaybackStarted;
    /// <summary>Fires when a free user tries ZONE / beats.</summary>
    public event EventHandler? UpsellRequested;

    /// <summary>
    /// The countdown only labels the wait and never times out the play. It shows 8, then 7 through
    /// 1 on each tick, and "Almost ready" once it reaches 0.
    /// </summary>
    private const int LoadCountdownStart = 8;

    /// <summary>
    /// Builds every child control at provisional positions. The ApplyOpenLayout call at the end
    /// sets the real visibility and bounds for the closed state.
    /// </summary>
    public ZonePanel(AccountStore account, ZoneAudioPlayer player)
    {
        _account = account;
        _player = player;
        BackColor = SpikeBrand.Bg;
        Height = 34;

        _cta = new BrandButton("TRADE IN THE ZONE", false)
        {
            Bounds = new Rectangle(6, 4, BarInnerWidth(), 26),
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
        };
        _cta.Click += (_, __) => ToggleOpen();

        _tabs = new FlowLayoutPanel
        {
            Bounds = new Rectangle(4, 36, 196, 20),
            BackColor = SpikeBrand.Bg,
            WrapContents = false,
            AutoSize = false,
        };
        _tabLabels = new Label[Tabs.Length];
        for (var ti = 0; ti < Tabs.Length; ti++)
        {
            // Copied per iteration because a for-loop variable is shared across iterations, so
            // every click closure would otherwise see Tabs.Length.
            var index = ti;
            var lbl = new Label
            {
                Text = Tabs[ti],
                AutoSize = true,
                Margin = new Padding(2, 0, 6, 0),
                ForeColor = SpikeBrand.Muted,
                BackColor = SpikeBrand.Bg,
                Font = new Font("Segoe UI", 7f, FontStyle.Bold),
                Cursor = Cursors.Hand,
            };
            lbl.Click += (_, __) => _ = SelectTabAsync(index);
            _tabLabels[ti] = lbl;
            _tabs.Controls.Add(lbl);
        }

        _modeChip = new Label
        {
            Text = "HEADPHONES",
            ForeColor = SpikeBrand.Accent,
            BackColor = SpikeBrand.Bg,
            Font = new Font("Segoe UI", 7f, FontStyle.Bold),
            Bounds = new Rectangle(8, 56, 188, 14),
            Cursor = Cursors.Hand,
            Visible = false,
        };
        // Acts per tab. On MINE it opens the recording studio. On ZONE it flips headphones and
        // speakers, and on REWIRE affirmations and subliminals. It then reloads, because the
        // fetched catalog depends on that flag.
        _modeChip.Click += (_, __) =>
        {
            if (_tab == TabMine)
            {
                OpenRecordingStudio();
                return;
            }
            if (_tab == TabBeats)
                _headphones = !_headphones;
            else if (_tab == TabRewire)
                _audible = !_audible;
            PaintMode();
            _ = LoadTracksAsync();
        };

        _list = new ZoneTrackList
        {
            Bounds = new Rectangle(6, 74, 184, 96),
            BackColor = SpikeBrand.Panel,
            ForeColor = SpikeBrand.Text,
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 7.5f),
            IntegralHeight = false,
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = 18,
        };
        _list.DrawItem += DrawTrackItem;
        _list.DoubleClick += (_, __) => _ = PlaySelectedAsync();
        _list.MouseUp += OnTrackListMouseUp;
        // A single click on a locked row only raises the upsell. The row still becomes selected.
        _list.Click += (_, __) =>
        {
            // The bounds check covers SelectedIndex being -1 when no row is selected.
            if (_list.SelectedIndex >= 0 && _list.SelectedIndex < _tracks.Count && _tracks[_list.SelectedIndex].Locked)
                UpsellRequested?.Invoke(this, EventArgs.Empty);
        };
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                _ = PlaySelectedAsync();
            }
        };
        // Three triggers keep the scrollbar in step: a list resize, a selection change (which can
        // scroll the list) and a native scroll message.
        _list.SizeChanged += (_, __) => SyncScrollFromList();
        _list.SelectedIndexChanged += (_, __) => SyncScrollFromList();
        _list.Scrolled += (_, __) => SyncScrollFromList();
        _list.MouseWheel += OnTrackWheel;

        // Sits to the right of the list and stays hidden until SyncScrollFromList finds more rows
        // than fit.
        _scroll = new BrandVScroll
        {
            Bounds = new Rectangle(190, 74, 8, 96),
            Visible = false,
        };
        // Scrollbar-to-list direction. It is skipped before the native handle exists, because
        // TopIndex needs the native control.
        _scroll.ValueChanged += (_, __) =>
        {
            if (_syncingScroll || !_list.IsHandleCreated)
                return;
            _syncingScroll = true;
            try
            {
                _list.TopIndex = _scroll.Value;
            }
            finally
            {
                _syncingScroll = false;
            }
        };

        _now = new Label
        {
            ForeColor = SpikeBrand.Muted,
            BackColor = SpikeBrand.Bg,
            Font = new Font("Segoe UI", 7f),
            Bounds = new Rectangle(8, 174, 188, 28),
            AutoEllipsis = true,
        };

        _play = new Label
        {
            Text = "Play",
            ForeColor = SpikeBrand.Accent,
            BackColor = SpikeBrand.Bg,
            Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
            Bounds = new Rectangle(8, 204, 36, 16),
            Cursor = Cursors.Hand,
        };
        _play.Click += (_, __) => _ = OnPlayClickAsync();

        _stop = new Label
        {
            Text = "Stop",
            ForeColor = SpikeBrand.Muted,
            BackColor = SpikeBrand.Bg,
            Font = new Font("Segoe UI", 7.5f),
            Bounds = new Rectangle(48, 204, 36, 16),
            Cursor = Cursors.Hand,
        };
        // Ends the countdown display and stops the player. PlayTrackAsync's finally block clears
        // the same state again when its pending call returns.
        _stop.Click += (_, __) =>
        {
            StopLoadCountdown();
            _player.Stop();
        };

        _pipe = new Label
        {
            Text = "|",
            ForeColor = SpikeBrand.Muted,
            BackColor = SpikeBrand.Bg,
            Font = new Font("Segoe UI", 7.5f),
            Bounds = new Rectangle(88, 204, 10, 16),
            TextAlign = ContentAlignment.MiddleCenter,
        };

        _loopToggle = new Label
        {
            Text = "Loop",
            ForeColor = SpikeBrand.Accent,
            BackColor = SpikeBrand.Bg,
            Font = new Font("Segoe UI", 7.5f),
            Bounds = new Rectangle(100, 204, 40, 16),
            Cursor = Cursors.Hand,
        };
        _loopToggle.Click += (_, __) =>
        {
            _player.Loop = !_player.Loop;
            PaintLoop();
        };

        _loadTick.Tick += (_, __) =>
        {
            // Late ticks after the countdown has ended are ignored, and the counter never goes
            // below 0.
            if (!_preparing || IsDisposed)
                return;
            if (_loadSecondsLeft > 0)
                _loadSecondsLeft--;
            PaintLoadCountdown();
        };

        Controls.Add(_cta);
        Controls.Add(_tabs);
        Controls.Add(_modeChip);
        Controls.Add(_list);
        Controls.Add(_scroll);
        Controls.Add(_now);
        Controls.Add(_play);
        Controls.Add(_stop);
        Controls.Add(_pipe);
        Controls.Add(_loopToggle);

        // When the player raises this from a non-UI thread, the repaint is queued with
        // BeginInvoke, because controls may only be touched on their own thread.
        _player.StateChanged += (_, __) =>
        {
            if (IsDisposed) return;
            if (InvokeRequired)
                BeginInvoke(new Action(PaintAudioChrome));
            else
                PaintAudioChrome();
        };

        PaintTabs();
        PaintLoop();
        PaintTransport();
        ApplyOpenLayout();
    }

    /// <summary>
    /// Opening the panel moves a locked current tab to the first unlocked one, lays out, notifies
    /// the host, and loads tracks only if none are loaded yet. This setter does not check
    /// entitlement itself; EnsureLoadedAsync does.
    /// </summary>
    public bool IsOpen
    {
        get => _open;
        set
        {
            if (_open == value) return;
            _open = value;
            if (_open && !TabUnlocked(_tab))
                _tab = FirstUnlockedTab();
            ApplyOpenLayout();
            LayoutChanged?.Invoke(this, EventArgs.Empty);
            if (_open) _ = EnsureLoadedAsync();
        }
    }

    /// <summary>
    /// Checks FIX, REWIRE, then ZONE. It falls back to FIX even when FIX is locked, and never picks
    /// MINE, although MINE is always unlocked.
    /// </summary>
    private static int FirstUnlockedTab()
    {
        if (TrialWeekStore.UnlockFix()) return TabFix;
        if (TrialWeekStore.UnlockNeural()) return TabRewire;
        if (TrialWeekStore.UnlockZoneAudio()) return TabBeats;
        return TabFix;
    }

    /// <summary>Coaching cue — opens ZONE, shows Tilt Breaker, then plays and loops.</summary>
    public async Task OpenAndPlayTiltBreakerAsync()
    {
        if (!DeskEntitlement.CanPlayZone)
        {
            UpsellRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        // With beats still locked, it shows FIX with the unlock hint. LoadTracksAsync then sets
        // its own "Loading…" and status text in place of the hint.
        if (!TrialWeekStore.UnlockZoneAudio())
        {
            IsOpen = true;
            // Set after IsOpen, which may already have started a load for the earlier tab. The
            // LoadTracksAsync call below cancels that load through _loadCts.
            _tab = TabFix;
            PaintTabs();
            ApplyOpenLayout();
            _now.Text = TrialWeekStore.UnlockHint(ZoneKind.Beat);
            LayoutChanged?.Invoke(this, EventArgs.Empty);
            await LoadTracksAsync();
            return;
        }

        IsOpen = true;
        _tab = TabBeats;
        PaintTabs();
        await LoadTracksAsync();

        ZoneTrack? track = null;
        // Looks for the track in the loaded beats by title, ignoring case. The first match wins.
        foreach (var t in _tracks)
        {
            if (t.Title.Equals("TILT BREAKER", StringComparison.OrdinalIgnoreCase))
            {
                track = t;
                break;
            }
        }

        // Falls back to an API lookup when the loaded catalog has no match. Network and state
        // errors go to the status line and end the cue.
        if (track is null)
        {
            try
            {
                track = await TzApi.FindTiltBreakerAsync(_account);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                _now.Text = ex.Message;
                return;
            }
        }

        if (track is null)
        {
            _now.Text = "TILT BREAKER not found.";
            return;
        }

        // ZoneTrack is a value type here, so the nullable is unwrapped with Value once null has
        // been ruled out.
        await PlayTrackAsync(track.Value);
    }

    /// <summary>Stop playback when access ends (trial lapsed / subscription cancelled).</summary>
    public void RefreshEntitlementChrome()
    {
        // Relabels the button for the new entitlement. The panel is not closed, but audio is
        // stopped once access is gone.
        PaintCta();
        if (!DeskEntitlement.CanPlayZone && _player.IsPlaying)
            _player.Stop();
    }

    /// <summary>
    /// Equals the list width when no scrollbar is shown.
    /// </summary>
    private static int BarInnerWidth() => 192;

    private void ToggleOpen()
    {
        // Only opening is gated. Closing always works, even after entitlement has lapsed.
        if (!DeskEntitlement.CanPlayZone && !_open)
        {
            UpsellRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        IsOpen = !_open;
    }

    private async Task EnsureLoadedAsync()
    {
        if (!DeskEntitlement.CanPlayZone)
            return;
        // Loads only when nothing is loaded yet, so reopening keeps the previous list and its lock
        // flags.
        if (_tracks.Count == 0)
            await LoadTracksAsync();
    }

    private async Task SelectTabAsync(int index)
    {
        if (!DeskEntitlement.CanPlayZone)
        {
            UpsellRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        // Clamping keeps _tab a valid index. Locked tabs can still be selected; their tracks load
        // as Locked.
        _tab = Math.Clamp(index, 0, Tabs.Length - 1);
        PaintTabs();
        ApplyOpenLayout();
        LayoutChanged?.Invoke(this, EventArgs.Empty);
        await LoadTracksAsync();
    }

    /// <summary>
    /// MINE is always open. FIX and any out-of-range index fall through to UnlockFix.
    /// </summary>
    private static bool TabUnlocked(int tab) => tab switch
    {
        TabRewire => TrialWeekStore.UnlockNeural(),
        TabBeats => TrialWeekStore.UnlockZoneAudio(),
        TabMine => true,
        _ => TrialWeekStore.UnlockFix()
    };

    private static ZoneKind KindForTab(int tab) => tab switch
    {
        TabRewire => ZoneKind.Rewire,
        TabBeats => ZoneKind.Beat,
        TabMine => ZoneKind.Mine,
        _ => ZoneKind.Primer,
    };

    /// <summary>
    /// Without entitlement, or on a catalog tab with an unlinked account, the list is emptied
    /// without a network call or status text. Otherwise, each call cancels the previous call's
    /// token, and that earlier call discards its result once its fetch returns.
    /// </summary>
    private async Task LoadTracksAsync()
    {
        if (!DeskEntitlement.CanPlayZone || (!_account.Linked && _tab != TabMine))
        {
            _list.Items.Clear();
            _tracks = Array.Empty<ZoneTrack>();
            return;
        }

        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;
        _loading = true;
        _now.Text = "Loading…";
        // Captured before the await, so the lock decision matches the tab this call is loading.
        var tabOpen = TabUnlocked(_tab);

        try
        {
            IReadOnlyList<ZoneTrack> fetched;
            switch (_tab)
            {
                case TabMine:
                    // Personal recordings are listed synchronously. On MINE the whole method
                    // therefore completes before returning to its caller.
                    fetched = PersonalRecordings.ListTracks();
                    break;
                case TabRewire:
                    fetched = await TzApi.FetchRewireAsync(_account, _audible);
                    break;
                case TabBeats:
                    fetched = await TzApi.FetchBeatsAsync(_account, _headphones);
                    break;
                default:
                    fetched = await TzApi.FetchPrimersAsync(_account);
                    break;
            }

            // Cancellation is only checked after the fetch returns. A superseded call leaves
            // _tracks and the list as the newer call set them.
            if (ct.IsCancellationRequested)
                return;

            // Locked tabs still show their catalog, but each track is copied with Locked set. Its
            // row is drawn muted with a lock glyph, and clicking it upsells.
            if (!tabOpen && _tab != TabMine)
                fetched = fetched.Select(t => t with { Locked = true }).ToList();

            _tracks = fetched;

            // Rows are titles added in _tracks order, which keeps the parallel-index rule.
            // BeginUpdate and EndUpdate avoid a redraw per row.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var track in _tracks)
                _list.Items.Add(track.Title);
            _list.EndUpdate();
            SyncScrollFromList();

            // On unlocked tabs, this counts only tracks already marked Locked in the fetched data.
            var trialSet = _tracks.Count(t => t.Locked);
            if (!tabOpen && _tab != TabMine)
            {
                _now.ForeColor = SpikeBrand.Muted;
                _now.Text = TrialWeekStore.UnlockHint(KindForTab(_tab));
                return;
            }
            if (_tracks.Count == 0)
            {
                _now.ForeColor = SpikeBrand.Muted;
                _now.Text = _tab == TabMine ? "Tap RECORD NEW to capture your cue."
                    : _tab == TabFix ? "No symptoms linked yet."
                    : _tab == TabBeats && !_headphones ? "No speaker beats for this set."
                    : "Nothing in this catalog.";
            }
            else if (_tab == TabMine)
            {
                _now.ForeColor = SpikeBrand.Text;
                _now.Text = "Double-click to play · right-click to delete.";
            }
            else if (_tab == TabFix)
            {
                _now.ForeColor = SpikeBrand.Text;
                // Example: FIX with a limited library, at least one locked row and MissionDay 0
                // shows "Day 1 · 3 FIX free · lock = more", because the day is clamped up to 1.
                if (DeskEntitlement.LimitedLibrary && trialSet > 0)
                    _now.Text = $"Day {Math.Max(1, DeskEntitlement.MissionDay)} · 3 FIX free · lock = more";
                else
                    _now.Text = DeskEntitlement.LimitedLibrary
                        ? $"Day {Math.Max(1, DeskEntitlement.MissionDay)} · {DeskEntitlement.EffectiveOnboardFlow}"
                        : "Pick the leak · double-click";
            }
            else if (DeskEntitlement.MissionOver)
            {
                _now.ForeColor = SpikeBrand.Text;
                _now.Text = "Mission over · unlock Zen";
            }
            else if (trialSet > 0)
            {
                _now.ForeColor = SpikeBrand.Text;
                // A MissionDay of zero or below gets the undated wording; day 3 gives "Day 3 ·
                // trial set · lock = Zen".
                _now.Text = DeskEntitlement.MissionDay <= 0
                    ? "Trial set unlocked · lock = Zen"
                    : $"Day {DeskEntitlement.MissionDay} · trial set · lock = Zen";
            }
            else
            {
                _now.ForeColor = SpikeBrand.Text;
                _now.Text = "Double-click to play.";
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            // Errors are shown only if this call has not been superseded, so a cancelled fetch
            // leaves the newer call's text alone. Other exception types are not caught here.
            if (!ct.IsCancellationRequested)
                _now.Text = ex.Message;
        }
        finally
        {
            // Runs even after an early return. PaintTransport then puts back the playing, paused
            // or fault text when a track is loaded in the player.
            _loading = false;
            PaintTransport();
        }
    }

    private async Task OnPlayClickAsync()
    {
        if (!DeskEntitlement.CanPlayZone)
        {
            UpsellRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        // The Play label is a toggle. It is ignored while preparing, resumes a loaded track that
        // is not playing, and pauses one that is. Only with no current track does it start the
        // selection.
        if (_preparing)
            return;
        if (_player.Current is not null && !_player.IsPlaying)
        {
            _player.Resume();
            return;
        }
        if (_player.IsPlaying)
        {
            _player.Pause();
            return;
        }
        await PlaySelectedAsync();
    }

    private async Task PlaySelectedAsync()
    {
        if (!DeskEntitlement.CanPlayZone)
        {
            UpsellRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _tracks.Count)
        {
            // With no valid selection, the first row is chosen and played. An empty list asks for
            // a pick instead.
            if (_tracks.Count > 0)
                _list.SelectedIndex = 0;
            else
            {
                _now.Text = "Pick a track first.";
                return;
            }
        }

        var track = _tracks[_list.SelectedIndex];
        if (track.Locked)
        {
            UpsellRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        await PlayTrackAsync(track);
    }

    private async Task PlayTrackAsync(ZoneTrack track)
    {
        // Requests arriving during a load or an earlier preparation are dropped silently.
        if (_loading || _preparing)
            return;
        if (track.Locked)
        {
            UpsellRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        // Personal recordings skip the countdown.
        if (track.Kind != ZoneKind.Mine)
            StartLoadCountdown(track.Title);
        try
        {
            await _player.PlayAsync(_account, track);
            PlaybackStarted?.Invoke(this, EventArgs.Empty);
            // A play is recorded only after PlayAsync completes without an exception, and only for
            // linked accounts and catalog kinds.
            if (_account.Linked && track.Kind != ZoneKind.Mine)
                TrialWeekStore.MarkPlay(_account, track.Kind);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException)
        {
            _now.ForeColor = SpikeBrand.Danger;
            _now.Text = ex.Message;
        }
        finally
        {
            // Runs on success and on caught errors alike, so the countdown and the ellipsis on
            // Play never outlive the play call.
            StopLoadCountdown();
            PaintTransport();
        }
    }

    private void StartLoadCountdown(string title)
    {
        _preparing = true;
        _loadSecondsLeft = LoadCountdownStart;
        _now.ForeColor = SpikeBrand.Accent;
        PaintLoadCountdown(title);
        _loadTick.Start();
    }

    private void StopLoadCountdown()
    {
        _preparing = false;
        _loadTick.Stop();
        _loadSecondsLeft = 0;
    }

    private void PaintLoadCountdown(string? title = null)
    {
        // The name comes from the explicit title, then the player's current track, then the
        // selected row, then "audio". Timer ticks pass no title, so after the first paint the name
        // comes from the player or the selection.
        var name = title ?? _player.Current?.Title
            ?? (_list.SelectedIndex >= 0 && _list.SelectedIndex < _tracks.Count
                ? _tracks[_list.SelectedIndex].Title
                : "audio");
        _now.ForeColor = SpikeBrand.Accent;
        if (_loadSecondsLeft > 0)
            _now.Text = $"Getting audio · {_loadSecondsLeft} · {name}";
        else
            _now.Text = $"Almost ready · {name}";
    }

    private void OpenRecordingStudio()
    {
        // Without a parent form, the panel itself serves as the owner.
        var owner = FindForm() ?? (Control)this;
        RecordingStudioForm.ShowNear(owner, () =>
        {
            // Runs after a recording is saved. It switches to MINE and reloads.
            if (IsDisposed) return;
            _tab = TabMine;
            PaintTabs();
            ApplyOpenLayout();
            LayoutChanged?.Invoke(this, EventArgs.Empty);
            _ = LoadTracksAsync();
            _now.ForeColor = SpikeBrand.Accent;
            // On MINE the load finishes synchronously before this line, so this message replaces
            // its status text.
            _now.Text = "Saved. Double-click to loop it.";
        });
    }

    private void OnTrackListMouseUp(object? sender, MouseEventArgs e)
    {
        // The delete menu exists only on MINE. It first selects the row under the pointer, and
        // ignores clicks below the last row.
        if (e.Button != MouseButtons.Right || _tab != TabMine)
            return;
        var index = _list.IndexFromPoint(e.Location);
        if (index < 0 || index >= _tracks.Count)
            return;
        _list.SelectedIndex = index;
        var track = _tracks[index];
        var menu = new ContextMenuStrip();
        menu.BackColor = SpikeBrand.Panel;
        menu.ForeColor = SpikeBrand.Text;
        menu.Font = new Font("Segoe UI", 9f);
        menu.ShowImageMargin = false;
        menu.Renderer = new DarkMenuRenderer();
        var del = new ToolStripMenuItem("Delete recording")
        {
            ForeColor = SpikeBrand.Text,
            BackColor = SpikeBrand.Panel,
        };
        del.Click += (_, __) =>
        {
            // The player is stopped first when the deleted recording is the one loaded, before the
            // recording is removed and the list reloaded.
            if (_player.Current?.Id == track.Id)
                _player.Stop();
            PersonalRecordings.Delete(track.Id);
            _ = LoadTracksAsync();
        };
        menu.Items.Add(del);
        // The menu and its font go once it has closed and the item's click has run.
        menu.Closed += (_, _) => menu.BeginInvoke(new Action(() => { menu.Dispose(); menu.Font.Dispose(); }));
        menu.Show(_list, e.Location);
    }

    private void ApplyOpenLayout()
    {
        // The mode chip appears only on ZONE, REWIRE and MINE; FIX has no chip.
        var beatChipVisible = _open && _tab == TabBeats;
        var rewireChipVisible = _open && _tab == TabRewire;
        var mineChipVisible = _open && _tab == TabMine;
        var chipVisible = beatChipVisible || rewireChipVisible || mineChipVisible;
        _tabs.Visible = _open;
        _modeChip.Visible = chipVisible;
        _list.Visible = _open;
        // Hidden here; SyncScrollFromList below shows it again if the rows overflow.
        _scroll.Visible = false;
        _now.Visible = _open;
        _play.Visible = _open;
        _stop.Visible = _open;
        _pipe.Visible = _open;
        _loopToggle.Visible = _open;

        _cta.Bounds = new Rectangle(6, 4, BarInnerWidth(), 26);
        PaintCta();

        if (!_open)
        {
            Height = 34;
            return;
        }

        PaintMode();

        var listTop = chipVisible ? 74 : 58;
        var listHeight = chipVisible ? 82 : 96;
        _list.Bounds = new Rectangle(6, listTop, 184, listHeight);
        _scroll.Bounds = new Rectangle(190, listTop, 8, listHeight);
        SyncScrollFromList();
        _now.Bounds = new Rectangle(8, listTop + _list.Height + 4, 188, 28);

        var row = _now.Bottom + 2;
        _play.Bounds = new Rectangle(8, row, 36, 16);
        _stop.Bounds = new Rectangle(48, row, 36, 16);
        _pipe.Bounds = new Rectangle(88, row, 10, 16);
        _loopToggle.Bounds = new Rectangle(100, row, 40, 16);

        // The host learns of the new Height through LayoutChanged, which the callers raise.
        Height = _loopToggle.Bottom + 6;
    }

    private void OnTrackWheel(object? sender, MouseEventArgs e)
    {
        if (!_open || _scroll.Maximum <= 0)
            return;
        // One step per 120-unit wheel notch, with at least one for smaller deltas. A delta of -240
        // gives -2 and moves the scrollbar value up by 2, scrolling down two rows; a delta of 40
        // gives 1.
        var steps = Math.Sign(e.Delta) * Math.Max(1, Math.Abs(e.Delta) / 120);
        if (steps == 0)
            return;
        _scroll.Value = _scroll.Value - steps;
        // The event is marked handled when its arguments support it, so the wheel is not also
        // processed elsewhere.
        if (e is HandledMouseEventArgs h)
            h.Handled = true;
    }

    private void SyncScrollFromList()
    {
        if (_syncingScroll || !_open || !_list.IsHandleCreated)
            return;
        _syncingScroll = true;
        try
        {
            // List-to-scrollbar direction. Example: a 96-pixel list with 18-pixel rows shows 5
            // rows. With 12 tracks, max is 7, so the bar appears and the list narrows to 184. With
            // 4 tracks, max is 0, the bar hides and the list widens to 192.
            var visible = Math.Max(1, _list.ClientSize.Height / Math.Max(1, _list.ItemHeight));
            var max = Math.Max(0, _list.Items.Count - visible);
            var needBar = _open && max > 0;
            _scroll.Visible = needBar;
            var listTop = _list.Top;
            var listH = _list.Height;
            // Resizing the list raises SizeChanged, which comes back here. The _syncingScroll flag
            // set above turns that call into a no-op.
            _list.Bounds = needBar
                ? new Rectangle(6, listTop, 184, listH)
                : new Rectangle(6, listTop, 192, listH);
            if (needBar)
                _scroll.Bounds = new Rectangle(190, listTop, 8, listH);
            // TopIndex is clamped to max so the position handed to the scrollbar stays within its
            // range.
            _scroll.SetRange(max, visible, Math.Min(_list.TopIndex, max));
        }
        finally
        {
            _syncingScroll = false;
        }
    }

    private void DrawTrackItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _tracks.Count)
            return;
        var track = _tracks[e.Index];
        var selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
        var locked = track.Locked;
        var back = selected ? SpikeBrand.AccentWash : SpikeBrand.Panel;
        var fore = locked ? SpikeBrand.Muted : selected ? SpikeBrand.Accent : SpikeBrand.Text;
        using (var brush = new SolidBrush(back))
            e.Graphics.FillRectangle(brush, e.Bounds);
        // Locked rows keep 22 pixels free on the right for the 14-pixel lock glyph; other rows
        // keep 8. The width never drops below 8.
        var textBounds = new Rectangle(e.Bounds.X + 4, e.Bounds.Y, Math.Max(8, e.Bounds.Width - (locked ? 22 : 8)), e.Bounds.Height);
        TextRenderer.DrawText(
            e.Graphics,
            track.Title,
            _list.Font,
            textBounds,
            fore,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        if (locked)
        {
            var lockBox = new Rectangle(e.Bounds.Right - 18, e.Bounds.Y + 1, 14, e.Bounds.Height - 2);
            GlyphArt.Draw(e.Graphics, GlyphIcon.Lock, lockBox, SpikeBrand.Muted);
        }
    }

    private void PaintCta()
    {
        // Priority: a lapsed entitlement shows an upsell label; an open panel shows the default; a
        // closed panel that is playing shows the track title in capitals.
        if (!DeskEntitlement.CanPlayZone)
        {
            _cta.SetLabel(DeskEntitlement.MissionOver ? "KEEP ZEN" : "UNLOCK MINDSET");
            return;
        }
        if (_open)
        {
            _cta.SetLabel("TRADE IN THE ZONE");
            return;
        }
        if (_player.IsPlaying)
        {
            var playing = _player.Current?.Title;
            _cta.SetLabel(!string.IsNullOrWhiteSpace(playing) ? playing.ToUpperInvariant() : "IN THE ZONE ▾");
        }
        else
            _cta.SetLabel("TRADE IN THE ZONE");
    }

    private void PaintTabs()
    {
        for (var i = 0; i < _tabLabels.Length; i++)
        {
            var unlocked = TabUnlocked(i);
            var name = Tabs[i];
            // Locked tabs get a lock suffix. The current tab is highlighted only if unlocked.
            // Locked tabs that are not selected are drawn as muted with alpha 110.
            _tabLabels[i].Text = unlocked ? name : name + " 🔒";
            if (i == _tab)
                _tabLabels[i].ForeColor = unlocked ? SpikeBrand.Accent : SpikeBrand.Muted;
            else
                _tabLabels[i].ForeColor = unlocked ? SpikeBrand.Muted : Color.FromArgb(110, SpikeBrand.Muted);
        }
    }

    /// <summary>After Week 1 completion — refresh locks.</summary>
    public void RefreshWeek1Unlocks()
    {
        PaintTabs();
        if (_open)
            _ = LoadTracksAsync();
    }

    /// <summary>Subtle pulse on CTA after mission Play (no week banner).</summary>
    public void PulseCta(int ms = 4500)
    {
        _cta.BeginPulse();
        // A one-shot timer, never shorter than 1.5 seconds. It stops and disposes itself on its
        // first tick and ends the pulse only if the button still exists.
        var stop = new Timer { Interval = Math.Max(1500, ms) };
        stop.Tick += (_, __) =>
        {
            stop.Stop();
            stop.Dispose();
            if (!_cta.IsDisposed)
                _cta.EndPulse();
        };
        stop.Start();
    }

    /// <summary>Mission verify — open ZONE, next tab after FIX completion.</summary>
    public void HighlightForMissionPlay()
    {
        if (!DeskEntitlement.CanPlayZone)
        {
            UpsellRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        // Same flow as the Tilt Breaker cue: with beats locked, it falls back to FIX with the
        // unlock hint and also pulses the button.
        if (!TrialWeekStore.UnlockZoneAudio())
        {
            IsOpen = true;
            _tab = TabFix;
            PaintTabs();
            ApplyOpenLayout();
            _now.Text = TrialWeekStore.UnlockHint(ZoneKind.Beat);
            LayoutChanged?.Invoke(this, EventArgs.Empty);
            _ = LoadTracksAsync();
            PulseCta();
            return;
        }

        IsOpen = true;
        if (!TabUnlocked(TabBeats))
            _tab = FirstUnlockedTab();
        else
            _tab = TabBeats;
        PaintTabs();
        ApplyOpenLayout();
        LayoutChanged?.Invoke(this, EventArgs.Empty);
        _ = LoadTracksAsync();
        PulseCta();
        // Set after a catalog fetch has started. That fetch's own status text replaces this
        // message once it returns.
        _now.ForeColor = SpikeBrand.Accent;
        _now.Text = "Pick a track - double-click to play.";
    }

    private void PaintMode()
    {
        // FIX leaves the chip untouched, since ApplyOpenLayout hides it there.
        if (_tab == TabMine)
        {
            _modeChip.Text = "RECORD NEW";
            _modeChip.ForeColor = SpikeBrand.Accent;
            return;
        }
        if (_tab == TabBeats)
        {
            _modeChip.Text = _headphones ? "HEADPHONES  (tap → Speakers)" : "SPEAKERS  (tap → Headphones)";
            _modeChip.ForeColor = SpikeBrand.Accent;
            return;
        }
        if (_tab == TabRewire)
        {
            _modeChip.Text = _audible ? "AFFIRMATIONS  (tap → Subliminals)" : "SUBLIMINALS  (tap → Affirmations)";
            _modeChip.ForeColor = SpikeBrand.Accent;
        }
    }

    private void PaintLoop()
    {
        _loopToggle.ForeColor = _player.Loop ? SpikeBrand.Accent : SpikeBrand.Muted;
        // The caption names the current mode: "Once" when looping is off.
        _loopToggle.Text = _player.Loop ? "Loop" : "Once";
    }

    private void PaintTransport()
    {
        // While preparing, only the Play caption changes, so the countdown text in the status line
        // stays.
        if (_preparing)
        {
            _play.Text = "…";
            return;
        }
        if (_player.IsPlaying)
        {
            _play.Text = "Pause";
            _now.ForeColor = SpikeBrand.Text;
            _now.Text = (_player.Loop ? "Looping · " : "Playing · ") + (_player.Current?.Title ?? "");
        }
        else if (_player.Current is not null)
        {
            _play.Text = "Play";
            _now.ForeColor = SpikeBrand.Muted;
            _now.Text = "Paused · " + _player.Current.Value.Title;
        }
        else
            _play.Text = "Play";

        // A player fault overrides the playing or paused text.
        if (!string.IsNullOrWhiteSpace(_player.Fault))
        {
            _now.ForeColor = SpikeBrand.Danger;
            _now.Text = _player.Fault;
        }

        PaintCta();
        // When closed, the panel relayouts and notifies the host, so the bar can show the playing
        // title.
        if (!_open)
        {
            ApplyOpenLayout();
            LayoutChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Non-scrolling track list — no WS_VSCROLL on the native control;
    /// raises Scrolled when the list receives WM_VSCROLL.
    /// </summary>
    private sealed class ZoneTrackList : ListBox
    {
        private const int WsVScroll = 0x200000;
        private const int WmVScroll = 0x115;

        public event EventHandler? Scrolled;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // Clearing this style bit removes the native bar, leaving BrandVScroll as the only
                // visible scrollbar.
                cp.Style &= ~WsVScroll;
                return cp;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // The base handler runs first, so TopIndex already reflects the scroll when Scrolled
            // is raised.
            base.WndProc(ref m);
            if (m.Msg == WmVScroll)
                Scrolled?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling makes a pending load discard its result after its fetch returns; the
            // countdown timer is stopped and released.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadTick.Stop();
            _loadTick.Dispose();
        }

        base.Dispose(disposing);
    }

    private void PaintAudioChrome()
    {
        // Re-checked because a BeginInvoke queued from StateChanged can run after the panel has
        // been disposed.
        if (IsDisposed) return;
        PaintTransport();
        PaintLoop();
    }
}
