using System.Drawing;
using System.Windows.Forms;

namespace LorlaLor.Companion;

// The MINE tab's studio: record a cue in your own voice, stop, discard or name the take, and SAVE
// it into PersonalRecordings. It docks beside its owner like the other side panels.
internal sealed class RecordingStudioForm : Form
{
    /// <summary>
    /// The one studio on screen. It is cleared on close only while it still points at the closing
    /// form.
    /// </summary>
    private static RecordingStudioForm? _open;
    private readonly VoiceRecorder _recorder = new();
    private readonly Action _onSaved;
    private readonly Label _time;
    private readonly Label _status;
    private readonly BrandButton _record;
    private readonly TextBox _title = new();
    private Form? _ownerHud;
    private HudSideDock? _dock;

    private RecordingStudioForm(Action onSaved)
    {
        _onSaved = onSaved;
        Text = "Record";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = false;
        ClientSize = new Size(320, 264);
        BackColor = SpikeBrand.Bg;
        ForeColor = SpikeBrand.Text;
        KeyPreview = true;
        DoubleBuffered = true;

        var heading = new Label
        {
            Text = "RECORD YOUR CUE",
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            ForeColor = SpikeBrand.Accent,
            BackColor = SpikeBrand.Bg,
            Bounds = new Rectangle(20, 18, 280, 28),
        };
        var body = new Label
        {
            Text = "Say the line that brings you back to your plan. Save it, then loop it from MINE.",
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = SpikeBrand.Muted,
            BackColor = SpikeBrand.Bg,
            Bounds = new Rectangle(20, 50, 280, 36),
        };
        _time = new Label
        {
            Font = new Font("Segoe UI", 18f, FontStyle.Bold),
            ForeColor = SpikeBrand.Text,
            BackColor = SpikeBrand.Bg,
            Bounds = new Rectangle(20, 92, 120, 36),
        };
        // The one button records and, while recording, pulses as STOP.
        _record = new BrandButton("RECORD", false) { Bounds = new Rectangle(150, 94, 150, 32) };
        var titleLabel = new Label
        {
            Text = "TITLE",
            Font = new Font("Segoe UI", 8f),
            ForeColor = SpikeBrand.Muted,
            BackColor = SpikeBrand.Bg,
            Bounds = new Rectangle(20, 136, 280, 16),
        };
        _title.BorderStyle = BorderStyle.None;
        _title.Dock = DockStyle.Fill;
        _title.BackColor = SpikeBrand.Panel;
        _title.ForeColor = SpikeBrand.Text;
        _title.Font = TzFonts.R;
        _title.Text = "My cue";
        var titleBox = new Panel
        {
            Bounds = new Rectangle(20, 154, 280, 30),
            BackColor = SpikeBrand.Panel,
            Padding = new Padding(10, 6, 10, 6),
        };
        titleBox.Controls.Add(_title);
        var save = new BrandButton("SAVE", true) { Bounds = new Rectangle(20, 196, 120, 32) };
        var discard = new BrandButton("DISCARD", false) { Bounds = new Rectangle(148, 196, 80, 32) };
        var close = new BrandButton("CLOSE", false) { Bounds = new Rectangle(236, 196, 64, 32) };
        _status = new Label
        {
            ForeColor = SpikeBrand.Muted,
            BackColor = SpikeBrand.Bg,
            Font = new Font("Segoe UI", 8f),
            Bounds = new Rectangle(20, 234, 280, 20),
            AutoEllipsis = true,
        };

        _record.Click += (_, _) => ToggleRecording();
        save.Click += (_, _) => SaveTake();
        discard.Click += (_, _) => _recorder.DiscardDraft();
        close.Click += (_, _) => Close();
        // The recorder reports from the capture thread as each buffer lands.
        _recorder.StateChanged += (_, _) =>
        {
            if (IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired) BeginInvoke(new Action(PaintTake));
            else PaintTake();
        };

        Controls.Add(heading);
        Controls.Add(body);
        Controls.Add(_time);
        Controls.Add(_record);
        Controls.Add(titleLabel);
        Controls.Add(titleBox);
        Controls.Add(save);
        Controls.Add(discard);
        Controls.Add(close);
        Controls.Add(_status);
        PaintTake();
    }

    public static void ShowNear(Control owner, Action onSaved)
    {
        CloseActive();
        var form = new RecordingStudioForm(onSaved);
        _open = form;
        var hud = owner.FindForm();
        form._ownerHud = hud;
        // The studio goes when its owner hides or closes; OnFormClosed unhooks both.
        if (hud is not null)
        {
            hud.VisibleChanged += form.OnOwnerVisibleChanged;
            hud.FormClosed += form.OnOwnerClosed;
        }
        form._dock = HudSideDock.Attach(form, hud ?? owner);
        if (hud is not null)
            form.Show(hud);
        else
            form.Show();
    }

    public static void CloseActive()
    {
        var prior = _open;
        _open = null;
        if (prior is { IsDisposed: false })
            prior.Close();
    }

    private bool HasTake => !_recorder.IsRecording && File.Exists(_recorder.Path ?? "");

    private void ToggleRecording()
    {
        if (_recorder.IsRecording)
        {
            _recorder.Stop();
            return;
        }
        try
        {
            _recorder.Start();
        }
        catch (Exception) when (_recorder.Fault is not null)
        {
            // The recorder keeps the reason in Fault, which PaintTake shows.
        }
    }

    private void SaveTake()
    {
        if (!HasTake)
        {
            _status.ForeColor = SpikeBrand.Muted;
            _status.Text = _recorder.IsRecording ? "Press STOP first." : "Record a take first.";
            return;
        }
        try
        {
            PersonalRecordings.Save(_recorder.Path!, _title.Text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _status.ForeColor = SpikeBrand.Danger;
            _status.Text = ex.Message;
            return;
        }
        // Close runs before onSaved, so the callback sees the studio already gone.
        Close();
        _onSaved?.Invoke();
    }

    private void PaintTake()
    {
        if (IsDisposed) return;
        var elapsed = _recorder.Elapsed;
        _time.Text = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
        if (_recorder.IsRecording)
        {
            _record.SetLabel("STOP");
            _record.BeginPulse();
        }
        else
        {
            _record.EndPulse();
            _record.SetLabel(HasTake ? "RECORD AGAIN" : "RECORD");
        }
        _status.ForeColor = _recorder.Fault is null ? SpikeBrand.Muted : SpikeBrand.Danger;
        _status.Text = _recorder.Fault
            ?? (_recorder.IsRecording ? "Recording… press STOP when done."
                : HasTake ? "Name it and SAVE, or DISCARD." : "");
    }

    private void OnOwnerVisibleChanged(object? sender, EventArgs e)
    {
        if (_ownerHud is not null && !_ownerHud.Visible && !IsDisposed)
            Close();
    }

    private void OnOwnerClosed(object? sender, EventArgs e)
    {
        if (!IsDisposed) Close();
    }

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
        // A take not saved goes with the studio; a saved one has already moved out of drafts.
        _recorder.DiscardDraft();
        _recorder.Dispose();
        base.OnFormClosed(e);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        using var path = TzChrome.Path(0, 0, Width, Height, 12);
        Region = new Region(path);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape)
        {
            Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
