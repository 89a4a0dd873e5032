/*
 * Shows a borderless, top-most dialog where the user either enters email and password or a short
 * code from the phone. Each accept path records its choice in UseCode and IsSignUp and sets
 * DialogResult to OK; Cancel, X and Escape set Cancel. The caller reads Email, Password or Code
 * after the dialog returns. The constructor subscribes to SpikeBrand.PaletteChanged and Dispose
 * unsubscribes, so the static event does not keep a closed dialog alive. OnShown rounds the window
 * shape and puts focus in the email box.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// <summary>Optional PC link — same account as the app on your phone.</summary>
internal sealed class AccountLinkForm : Form
{
    private readonly Label _title;
    /// <summary>
    /// Fonts this form owns and disposes in Dispose; TzFonts.R is shared and is not disposed here.
    /// </summary>
    private readonly Font _titleFont;
    private readonly Font _labelFont;
    private readonly TextBox _firstName = new();
    private readonly TextBox _email = new();
    private readonly TextBox _password = new();
    private readonly TextBox _code = new();

    /// <summary>
    /// ReleaseCapture and SendMessage are Win32 imports used only by DragWindow.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    public AccountLinkForm(bool signInPreferred = false)
    {
        // GraphicsUnit.Pixel makes these sizes 13 and 8 device pixels, not points.
        _titleFont = new Font(TzFonts.R.FontFamily, 13, FontStyle.Regular, GraphicsUnit.Pixel);
        _labelFont = new Font(TzFonts.R.FontFamily, 8, FontStyle.Regular, GraphicsUnit.Pixel);
        Text = signInPreferred ? "Sign in" : "Connect";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        TopMost = true;
        ClientSize = new Size(520, 360);
        BackColor = SpikeBrand.Bg;
        ForeColor = SpikeBrand.Text;
        Font = TzFonts.R;
        // KeyPreview lets the form's KeyDown see Escape even while a text box has focus.
        KeyPreview = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);

        _title = new Label
        {
            Text = signInPreferred ? "SIGN IN" : "CONNECT",
            Font = _titleFont,
            ForeColor = SpikeBrand.Accent,
            BackColor = SpikeBrand.Bg,
            Bounds = new Rectangle(24, 16, 360, 26),
        };
        // Only the title label gets this handler, so it is the only spot that starts DragWindow.
        _title.MouseDown += DragWindow;

        var subtitle = new Label
        {
            Text = signInPreferred
                ? "Use the same email and password from the browser journal."
                : "Create an account or sign in. Same email works on your phone later.",
            Font = _labelFont,
            ForeColor = SpikeBrand.Muted,
            BackColor = SpikeBrand.Bg,
            Bounds = new Rectangle(24, 48, 470, 36),
        };

        var emailLabel = FieldLabel("EMAIL", 92);
        _email.PlaceholderText = "Email";
        var emailField = PaddedField(_email, new Rectangle(24, 112, 472, 40));
        _password.PlaceholderText = "Password";
        _password.UseSystemPasswordChar = true;
        var passwordLabel = FieldLabel("PASSWORD", 160);
        var passwordField = PaddedField(_password, new Rectangle(24, 180, 472, 40));
        _password.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // SuppressKeyPress keeps the Enter key from reaching the text box once it has been
            // handled here.
            e.SuppressKeyPress = true;
            AcceptPassword(signUp: false);
        };

        // CREATE ACCOUNT is primary only in connect mode, so both it and SIGN IN show the accent
        // fill there.
        var createAccount = new BrandButton("CREATE ACCOUNT", primary: !signInPreferred)
        {
            Bounds = new Rectangle(24, 236, 180, 36),
        };
        createAccount.Click += (_, _) => AcceptPassword(signUp: true);
        var signIn = new BrandButton("SIGN IN", primary: true) { Bounds = new Rectangle(214, 236, 140, 36) };
        signIn.Click += (_, _) => AcceptPassword(signUp: false);
        var cancel = new BrandButton("CANCEL", primary: false) { Bounds = new Rectangle(364, 236, 132, 36) };
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        // In sign-in mode the hidden CREATE ACCOUNT slot is reused: SIGN IN moves to x=24 at width
        // 180 and CANCEL moves to x=214.
        if (signInPreferred)
        {
            createAccount.Visible = false;
            signIn.Bounds = new Rectangle(24, 236, 180, 36);
            cancel.Bounds = new Rectangle(214, 236, 132, 36);
        }

        var codeLabel = FieldLabel("OR CODE FROM THE PHONE", 288);
        // MaxLength caps typed input at six characters; nothing here limits it to digits.
        _code.MaxLength = 6;
        _code.PlaceholderText = "000000";
        var codeField = PaddedField(_code, new Rectangle(24, 308, 186, 36));
        _code.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            AcceptCode();
        };
        var useCode = new BrandButton("USE CODE", primary: false) { Bounds = new Rectangle(220, 308, 140, 36) };
        useCode.Click += (_, _) => AcceptCode();

        var close = new BrandButton("X", primary: false) { Bounds = new Rectangle(468, 14, 28, 24) };
        close.Click += (_, _) => DialogResult = DialogResult.Cancel;

        Controls.Add(_title);
        Controls.Add(subtitle);
        Controls.Add(emailLabel);
        Controls.Add(emailField);
        Controls.Add(passwordLabel);
        Controls.Add(passwordField);
        Controls.Add(createAccount);
        Controls.Add(signIn);
        Controls.Add(cancel);
        Controls.Add(codeLabel);
        Controls.Add(codeField);
        Controls.Add(useCode);
        Controls.Add(close);

        SpikeBrand.PaletteChanged += OnPalette;
        // When the form is shown with ShowDialog, setting DialogResult closes it; the other Cancel
        // handlers rely on the same behavior.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
        };
    }

    public bool UseCode { get; private set; }
    public bool IsSignUp { get; private set; }
    /// <summary>
    /// These properties read the live text boxes, so they stay readable only until the form is
    /// disposed.
    /// </summary>
    public string Code => _code.Text;
    public string FirstName => _firstName.Text;
    public string Email => _email.Text;
    public string Password => _password.Text;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            SpikeBrand.PaletteChanged -= OnPalette;
            _titleFont.Dispose();
            _labelFont.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnShown(EventArgs e)
    {
        // Runs here rather than in the constructor because Width and Height are final by the time
        // the form is shown. It is called only once, so a later resize would keep the old shape.
        ApplyChrome();
        _email.Focus();
        base.OnShown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(SpikeBrand.Bg);
        // The outline is inset by one pixel and shortened by three so the 1.5-pixel pen stays
        // inside the rounded region that ApplyChrome sets.
        using var path = TzChrome.Path(1, 1, Width - 3, Height - 3, 10);
        using var pen = new Pen(SpikeBrand.Accent, 1.5f);
        g.DrawPath(pen, path);
    }

    /// <summary>
    /// Only the title's ForeColor is reassigned here; other labels and the text boxes keep the
    /// colors they got at construction. Invalidate(true) also repaints child controls, so
    /// owner-drawn buttons and field borders pick up the new SpikeBrand colors when they paint.
    /// </summary>
    private void OnPalette(object? sender, EventArgs e)
    {
        if (IsDisposed) return;
        _title.ForeColor = SpikeBrand.Accent;
        Invalidate(true);
    }

    private void AcceptCode()
    {
        UseCode = true;
        IsSignUp = false;
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// The fields are passed on exactly as typed; this method does not reject empty input.
    /// </summary>
    private void AcceptPassword(bool signUp)
    {
        UseCode = false;
        IsSignUp = signUp;
        DialogResult = DialogResult.OK;
    }

    private Label FieldLabel(string text, int y)
        => new()
        {
            Text = text,
            Font = _labelFont,
            ForeColor = SpikeBrand.Muted,
            BackColor = SpikeBrand.Bg,
            Bounds = new Rectangle(24, y, 374, 16),
        };

    /// <summary>
    /// Docks the borderless TextBox inside a Panel with 12/8 padding, so a 40-pixel-high host
    /// leaves 24 pixels for the box. The host paints a one-pixel border, in Accent while the box
    /// has focus and in a fixed color otherwise.
    /// </summary>
    private static Panel PaddedField(TextBox box, Rectangle bounds)
    {
        box.BorderStyle = BorderStyle.None;
        box.Dock = DockStyle.Fill;
        box.BackColor = SpikeBrand.Panel;
        box.ForeColor = SpikeBrand.Text;
        box.Font = TzFonts.R;
        var host = new Panel
        {
            Bounds = bounds,
            BackColor = SpikeBrand.Panel,
            Padding = new Padding(12, 8, 12, 8),
        };
        host.Controls.Add(box);
        host.Paint += (_, e) =>
        {
            using var pen = new Pen(box.Focused ? SpikeBrand.Accent : Color.FromArgb(58, 74, 88));
            e.Graphics.DrawRectangle(pen, 0, 0, host.Width - 1, host.Height - 1);
        };
        // The focus events repaint the host so its border color follows the box's focus.
        box.GotFocus += (_, _) => host.Invalidate();
        box.LostFocus += (_, _) => host.Invalidate();
        // A click on the host's padding would otherwise do nothing; this passes focus to the box.
        host.MouseDown += (_, _) => box.Focus();
        return host;
    }

    private void ApplyChrome()
    {
        // The region uses the full form size with the same corner radius of 10 that OnPaint
        // outlines.
        using var path = TzChrome.Path(0, 0, Width, Height, 10);
        var region = new Region(path);
        var old = Region;
        Region = region;
        // The old region is disposed only after the new one is assigned, so the form always has a
        // valid region.
        old?.Dispose();
    }

    private void DragWindow(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        _ = ReleaseCapture();
        _ = SendMessage(Handle, 0xA1, 2, 0);
    }
}
