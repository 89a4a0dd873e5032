/*
 * Copies a bitmap to the clipboard and provides a control for drawing pen, line, arrow, rectangle,
 * highlight and text marks over a source bitmap. The canvas fits the source into its client area
 * with Fit and maps mouse points to image coordinates with ToImage or Clamp. A draft mark is
 * stamped with the shared MarkupStyle and appended to the caller's marks list on mouse-up.
 * Non-text marks are rasterized at image resolution into an ink cache that is rebuilt after
 * MarkInkDirty, while text marks are drawn at view scale on every paint. During text entry, two
 * timers drive repaints of a small rectangle over a snapshot of the static scene.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorlaLor.Companion;

internal static class ImageClipboard
{
    /// <summary>
    /// Puts two formats on the clipboard: a bitmap copy with auto-conversion allowed, and raw PNG
    /// bytes under the "PNG" name without conversion. Because the image is copied first, the
    /// caller's bitmap is not referenced by the clipboard data. Passing true to SetDataObject keeps
    /// the data available after the process exits.
    /// </summary>
    public static void SetPng(Bitmap image)
    {
        var clone = new Bitmap(image);
        using var ms = new MemoryStream();
        clone.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        // ms is disposed when the method returns, so its bytes are copied into a second stream
        // that the data object keeps.
        var pngMs = new MemoryStream(ms.ToArray());
        var data = new DataObject();
        data.SetData(DataFormats.Bitmap, true, clone);
        data.SetData("PNG", false, pngMs);
        Clipboard.SetDataObject(data, true);
    }
}

/// <summary>
/// The marks list is shared with the caller; anything that edits it outside this control must call
/// NoteMarksChanged so the ink cache is rebuilt.
/// </summary>
internal sealed class MarkupCanvas : Control
{
    private readonly Bitmap _source;
    private readonly List<Mark> _marks;
    private readonly MarkupStyle _style;
    /// <summary>
    /// The in-progress non-text mark. It is drawn into the ink cache and becomes part of _marks
    /// only if IsCommittable passes on mouse-up.
    /// </summary>
    private Mark? _draft;
    private bool _drawing;
    /// <summary>
    /// _anchor is the image-space press point that RectFrom measures from. _pointer is the last
    /// view-space pointer position, which RefreshAxisLock reuses without a new mouse event.
    /// </summary>
    private PointF _anchor;
    private Point _pointer;

    // While editing, keystrokes repaint only a small label rect — never the
    // static scene or ink cache. Static frames are re-blitted from a backdrop
    // snapshot taken when editing began, so typing stays flicker-free.
    private bool _editingText;
    /// <summary>
    /// This origin is in image coordinates. It is not cleared by EndTextEntry, so CommitTextEntry
    /// can still read it after ending the session.
    /// </summary>
    private PointF _textOrigin;
    private string _liveText = "";
    private TextMark? _draggingText;
    /// <summary>
    /// The offset keeps the grabbed point under the cursor, so a label does not jump to put its
    /// origin at the pointer.
    /// </summary>
    private PointF _dragOffset;

    /// <summary>
    /// The ink cache is sized to the source bitmap and scaled into the fitted rectangle when drawn.
    /// The edit backdrop is sized to the client area instead.
    /// </summary>
    private Bitmap? _inkCache;
    private Bitmap? _editBackdrop;
    private Font? _liveFont;
    /// <summary>
    /// Holds the label bounds from the previous flush in view coordinates, so the next flush can
    /// also erase pixels the label no longer covers.
    /// </summary>
    private Rectangle _liveDirty;
    private bool _inkDirty = true;
    /// <summary>
    /// _livePaint coalesces label repaints into one invalidation per tick and stops itself on each
    /// tick. _editPulse blinks the caret and re-checks focus.
    /// </summary>
    private readonly System.Windows.Forms.Timer _livePaint = new() { Interval = 32 };
    private readonly System.Windows.Forms.Timer _editPulse = new() { Interval = 530 };
    private bool _caretOn = true;

    public MarkupCanvas(Bitmap source, List<Mark> marks, MarkupStyle style)
    {
        _source = source;
        _marks = marks;
        _style = style;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
            | ControlStyles.Selectable, true);
        TabStop = true;
        _livePaint.Tick += (_, _) => FlushLivePaint();
        _editPulse.Tick += (_, _) => PulseEditSession();
    }

    public Func<MarkupTool>? ToolProvider { get; set; }

    public event EventHandler? WeightChanged;
    /// <summary>Fired after a text label is baked into the marks list.</summary>
    public event EventHandler? TextCommitted;

    public bool IsEditingText => _editingText;

    /// <summary>Invalidate the ink cache after undo/redo edits the marks list.</summary>
    public void NoteMarksChanged() => MarkInkDirty();

    /// <summary>
    /// Returns false when no stroke is in progress, so callers can tell whether the request was
    /// consumed.
    /// </summary>
    public bool CancelDraft()
    {
        if (_draft is null) return false;
        _draft = null;
        _drawing = false;
        MarkInkDirty();
        return true;
    }

    /// <summary>Discard the text being typed (nothing is baked).</summary>
    public bool CancelTextEntry()
    {
        if (!_editingText) return false;
        EndTextEntry();
        Invalidate();
        return true;
    }

    /// <summary>Bake the typed label into the mark list.</summary>
    public void CommitTextEntry()
    {
        if (!_editingText) return;
        // Text that is only whitespace trims to empty and produces no mark, but the session still
        // ends.
        var text = CapitalizeLines(_liveText).Trim();
        EndTextEntry();
        if (text.Length == 0)
        {
            Invalidate();
            return;
        }
        // The new label takes the current style through Stamp, and TextCommitted fires only after
        // the label is in the list.
        var mark = new TextMark { Text = text, Origin = _textOrigin };
        _style.Stamp(mark);
        _marks.Add(mark);
        Invalidate();
        TextCommitted?.Invoke(this, EventArgs.Empty);
    }

    public bool HandleTextKeyPress(char keyChar)
    {
        if (!_editingText) return false;
        // Returning true marks backspace as handled here, while the actual deletion happens in
        // HandleTextKeyDown.
        if (keyChar == '\b') return true; // backspace is WM_KEYDOWN only
        if (keyChar == '\n' || keyChar == '\r')
        {
            // Capitalization is re-run over the whole text, so the first letter typed on the new
            // line is uppercased.
            _liveText = CapitalizeLines(_liveText + "\n");
            ShowCaret();
            return true;
        }
        if (char.IsControl(keyChar)) return false;
        // Keys are swallowed once the text reaches 8000 characters, rather than returning false.
        if (_liveText.Length >= 8000) return true; // swallow at cap — never ding
        // For example, with "ok" already typed and "\n" then "y" added, the text becomes "Ok\nY".
        _liveText = CapitalizeLines(_liveText + keyChar);
        ShowCaret();
        return true;
    }

    public bool HandleTextKeyDown(Keys key)
    {
        if (!_editingText) return false;
        if (key == Keys.Back)
        {
            if (_liveText.Length > 0)
            {
                // Removes the last character. Backspace on empty text is still reported as
                // handled.
                _liveText = _liveText[..^1];
                ShowCaret();
            }
            return true;
        }
        if (key == Keys.Escape)
        {
            CancelTextEntry();
            return true;
        }
        return false;
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        // Small windows can lose WM_KEYDOWN when focus jumps; reclaim on the
        // message loop so a click-outside still types the next keystroke.
        if (!_editingText || !IsHandleCreated) return;
        // BeginInvoke defers the check until the focus change has finished. Focus is reclaimed
        // only while editing and while this form is still the active form.
        BeginInvoke(new Action(() =>
        {
            if (!_editingText || IsDisposed) return;
            var form = FindForm();
            if (form is null || form.IsDisposed || Form.ActiveForm != form) return;
            if (!Focused) Focus();
        }));
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        // Hovering takes focus so wheel events reach this control, except during text entry.
        if (!_editingText) Focus();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Each wheel event nudges the current tool's style by exactly one step in either
        // direction, whatever the delta size. The new style goes to the draft if it uses this
        // tool. Otherwise, when not editing, it re-stamps the last committed mark of the same
        // tool, and during text entry it resizes the live font.
        var tool = ToolProvider?.Invoke() ?? MarkupTool.Pen;
        _style.Nudge(tool, e.Delta > 0 ? 1 : -1);
        if (_draft is not null && _draft.Tool == tool)
        {
            _style.Stamp(_draft);
            MarkInkDirty();
        }
        else if (!_editingText && _marks.Count > 0 && _marks[^1].Tool == tool)
        {
            _style.Stamp(_marks[^1]);
            // Text marks are not in the ink cache, so a plain repaint is enough for them.
            if (_marks[^1] is not TextMark) MarkInkDirty();
            else Invalidate();
        }
        else if (_editingText)
        {
            RefreshLiveFont();
            RequestLivePaint();
        }
        else Invalidate();
        WeightChanged?.Invoke(this, EventArgs.Empty);
        base.OnMouseWheel(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            base.OnMouseDown(e);
            return;
        }

        var tool = ToolProvider?.Invoke() ?? MarkupTool.Pen;
        if (tool == MarkupTool.Text)
        {
            // Any label being typed is committed first, so clicking elsewhere finishes it before
            // picking or starting another label.
            CommitTextEntry();
            var imagePoint = ToImage(e.Location);
            // A click outside the fitted image only commits the pending text.
            if (imagePoint is null) return;
            // Click an existing label → drag-move (armed on MouseDown so one
            // gesture picks and moves). Empty canvas → new caret.
            var hit = HitText(imagePoint.Value);
            if (hit is not null)
            {
                _draggingText = hit;
                _dragOffset = new PointF(imagePoint.Value.X - hit.Origin.X, imagePoint.Value.Y - hit.Origin.Y);
                Capture = true;
                return;
            }
            BeginText(imagePoint.Value, e.Location);
            return;
        }

        CommitTextEntry();
        Focus();
        var point = ToImage(e.Location);
        if (point is null) return;
        _drawing = true;
        Capture = true;
        _anchor = point.Value;
        _pointer = e.Location;
        // The draft is stamped and drawn into the cache right away, so a press with no movement
        // already shows its first point.
        _draft = CreateDraft(_anchor);
        _style.Stamp(_draft);
        MarkInkDirty();
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_draggingText is not null)
        {
            // When the pointer leaves the image during a drag, the label origin follows the
            // pointer clamped to the image edges.
            var p = ToImage(e.Location) ?? Clamp(e.Location);
            _draggingText.Origin = new PointF(p.X - _dragOffset.X, p.Y - _dragOffset.Y);
            Invalidate();
            base.OnMouseMove(e);
            return;
        }
        if (!_drawing || _draft is null)
        {
            // Shows a move cursor over an existing label and an I-beam elsewhere, but only for the
            // Text tool when no label is being typed.
            if ((ToolProvider?.Invoke() ?? MarkupTool.Pen) == MarkupTool.Text && !_editingText)
            {
                var p = ToImage(e.Location);
                Cursor = p is not null && HitText(p.Value) is not null
                    ? Cursors.SizeAll : Cursors.IBeam;
            }
            base.OnMouseMove(e);
            return;
        }
        var point = ToImage(e.Location) ?? Clamp(e.Location);
        _pointer = e.Location;
        UpdateDraft(_draft, point);
        MarkInkDirty(); // draft changes need a rebuild, not a whole-scene blit
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (_draggingText is not null && e.Button == MouseButtons.Left)
        {
            _draggingText = null;
            Capture = false;
            Invalidate(); // drop the drag hairline
            base.OnMouseUp(e);
            return;
        }
        if (!_drawing || _draft is null || e.Button != MouseButtons.Left)
        {
            base.OnMouseUp(e);
            return;
        }
        _drawing = false;
        Capture = false;
        var point = ToImage(e.Location) ?? Clamp(e.Location);
        UpdateDraft(_draft, point);
        // Strokes too short to pass IsCommittable are dropped without a trace. Stamping again
        // picks up any wheel nudges made while drawing.
        if (IsCommittable(_draft))
        {
            _style.Stamp(_draft);
            _marks.Add(_draft);
        }
        _draft = null;
        MarkInkDirty();
        base.OnMouseUp(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // WM_PAINT during text entry often marks the whole client dirty. Never
        // re-blit the entire scene per frame — that is the site of the flicker.
        if (_editingText && _editBackdrop is not null
            && _editBackdrop.Width == ClientSize.Width
            && _editBackdrop.Height == ClientSize.Height)
        {
            // The backdrop is used only when its size matches the client area. Using the clip
            // rectangle as both source and destination copies just the dirty region 1:1.
            var dest = e.ClipRectangle;
            if (dest.Width > 0 && dest.Height > 0)
                g.DrawImage(_editBackdrop, dest, dest, GraphicsUnit.Pixel);
            DrawLiveLabel(g);
            return;
        }
        PaintScene(g);
    }

    private void PaintScene(Graphics g)
    {
        g.Clear(BackColor);
        var (dest, scale) = Fit();
        g.InterpolationMode = InterpolationMode.Bilinear;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.DrawImage(_source, dest);
        // A scale of 0 means the control or the source has no area; then only the background and
        // the image call run.
        if (scale <= 0f) return;
        EnsureInkCache();
        if (_inkCache is not null) g.DrawImage(_inkCache, dest);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        foreach (var mark in _marks)
        {
            // Text marks are not in the ink cache and are drawn here at view size, with no caret.
            if (mark is TextMark tm) DrawViewText(g, dest, scale, tm, caret: false);
        }
    }

    private void BeginText(PointF imagePoint, Point viewPoint)
    {
        _textOrigin = imagePoint;
        _liveText = "";
        _editingText = true;
        _caretOn = true;
        // The font is sized and the snapshot taken before the first repaint, so OnPaint can use
        // the backdrop path immediately.
        RefreshLiveFont();
        CaptureEditBackdrop();
        _liveDirty = Rectangle.Empty;
        Focus();
        _editPulse.Start();
        Invalidate();
        RequestLivePaint();
    }

    private void ShowCaret()
    {
        _caretOn = true;
        RequestLivePaint();
    }

    /// <summary>Caret blink while we verify this process owns key delivery.</summary>
    private void PulseEditSession()
    {
        if (!_editingText || IsDisposed || !IsHandleCreated)
        {
            _editPulse.Stop();
            return;
        }
        var form = FindForm();
        var fg = NativeMethods.GetForegroundWindow();
        var ours = form is not null && !form.IsDisposed
            && fg != IntPtr.Zero
            && NativeMethods.ProcessName(fg).Equals("LorlaLor.Companion", StringComparison.OrdinalIgnoreCase);
        if (ours && form is not null)
        {
            if (Form.ActiveForm != form) form.Activate();
            if (!Focused) Focus();
        }
        var ready = ours && form is not null && Form.ActiveForm == form;
        // Never advertise live text we are not ready to receive.
        _caretOn = ready && (!_caretOn);
        RequestLivePaint();
    }

    private void DrawLiveLabel(Graphics g)
    {
        if (!_editingText || _liveFont is null) return;
        var (dest, scale) = Fit();
        if (scale <= 0f) return;
        var origin = new Point(
            (int)Math.Round(dest.X + _textOrigin.X * scale),
            (int)Math.Round(dest.Y + _textOrigin.Y * scale));
        // Weight takes the live font size, which already includes the view scale. Color comes from
        // the current style, so a wheel nudge changes the label preview at once.
        var fake = new TextMark { Text = _liveText, Origin = origin, Color = _style.Color, Weight = _liveFont.Size, Caret = _caretOn };
        fake.Draw(g);
    }

    private Rectangle MeasureLiveBounds()
    {
        if (!_editingText) return Rectangle.Empty;
        RefreshLiveFont();
        if (_liveFont is null) return Rectangle.Empty;
        var (dest, scale) = Fit();
        if (scale <= 0f) return Rectangle.Empty;
        var x = (int)Math.Floor(dest.X + _textOrigin.X * scale);
        var y = (int)Math.Floor(dest.Y + _textOrigin.Y * scale);
        // Caret is always true here, so the measured area covers the caret in both blink states.
        var fake = new TextMark { Text = _liveText, Origin = new PointF(x, y), Weight = _liveFont.Size, Caret = true };
        var rect = Rectangle.Ceiling(fake.MeasureBounds());
        return Rectangle.Inflate(rect, 8, 6);
    }

    private void RequestLivePaint()
    {
        if (!_editingText) return;
        if (!_livePaint.Enabled) _livePaint.Start();
    }

    private void FlushLivePaint()
    {
        _livePaint.Stop();
        if (!_editingText || !IsHandleCreated) return;
        var next = MeasureLiveBounds();
        // Combining the old and new bounds also repaints pixels a shorter label no longer covers.
        // For example, old (10,10,50,20) and new (10,10,40,20) unite to (10,10,50,20). Inflating
        // that by 16 and 12 gives (-6,-2,82,44), and clipping to the client area gives
        // (0,0,76,42).
        var dirty = _liveDirty.IsEmpty ? next : Rectangle.Union(_liveDirty, next);
        _liveDirty = next;
        if (dirty.IsEmpty) return;
        // Generous window around previous + new glyph paths.
        dirty.Inflate(16, 12);
        dirty.Intersect(new Rectangle(Point.Empty, ClientSize));
        if (!dirty.IsEmpty) Invalidate(dirty);
    }

    private void CaptureEditBackdrop()
    {
        DropEditBackdrop();
        // A zero-size Bitmap throws, so each side is at least 1 pixel.
        var w = Math.Max(1, ClientSize.Width);
        var h = Math.Max(1, ClientSize.Height);
        _editBackdrop = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var bg = Graphics.FromImage(_editBackdrop);
        PaintScene(bg);
    }

    private void DropEditBackdrop()
    {
        _editBackdrop?.Dispose();
        _editBackdrop = null;
    }

    private void RefreshLiveFont()
    {
        var (_, scale) = Fit();
        // The font scales with the view but never below 0.4 of TextSize, and is clamped to 10–72.
        // For example, TextSize 18 at scale 0.5 gives 9, which becomes 10, while scale 2 gives 36.
        // A new font is created only if the size moves by 0.25 or more.
        var size = Math.Clamp(_style.TextSize * Math.Max(0.4f, scale), 10f, 72f);
        if (_liveFont is not null && Math.Abs(_liveFont.Size - size) < 0.25f) return;
        _liveFont?.Dispose();
        _liveFont = TzFonts.Pixel(size);
    }

    private void EndTextEntry()
    {
        // Safe to call repeatedly, because it returns at once when no session is active.
        if (!_editingText) return;
        _livePaint.Stop();
        _editPulse.Stop();
        _editingText = false;
        _liveText = "";
        _caretOn = false;
        DropEditBackdrop();
        _liveFont?.Dispose();
        _liveFont = null;
        _liveDirty = Rectangle.Empty;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // A backdrop of the old size would fail the size check in OnPaint and force full-scene
        // paints, so it is retaken at the new size.
        if (_editingText)
        {
            RefreshLiveFont();
            CaptureEditBackdrop();
            Invalidate();
        }
    }

    private void MarkInkDirty()
    {
        // The cache is rebuilt lazily on the next PaintScene. While editing, the backdrop is also
        // repainted at once, because it is a frozen copy of the scene.
        _inkDirty = true;
        // Committed marks inside the text window must refresh the backdrop so
        // the static scene does not lag behind an active label.
        if (_editingText) CaptureEditBackdrop();
        Invalidate();
    }

    /// <summary>Rasterize committed ink only; text strokes are drawn live.</summary>
    private void EnsureInkCache()
    {
        // The cache is also rebuilt if its size no longer matches the source.
        if (!_inkDirty && _inkCache is not null
            && _inkCache.Width == _source.Width && _inkCache.Height == _source.Height)
            return;
        _inkCache?.Dispose();
        _inkCache = new Bitmap(Math.Max(1, _source.Width), Math.Max(1, _source.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(_inkCache);
        g.Clear(Color.Transparent);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.CompositingQuality = CompositingQuality.HighQuality;
        foreach (var mark in _marks)
        {
            if (mark is not TextMark) mark.Draw(g);
        }
        // The draft is part of the cache, so each pointer move while drawing rebuilds the whole
        // cache.
        if (_draft is not null && _draft is not TextMark) _draft.Draw(g);
        _inkDirty = false;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _livePaint.Stop();
            _livePaint.Dispose();
            _editPulse.Stop();
            _editPulse.Dispose();
            _inkCache?.Dispose();
            _inkCache = null;
            EndTextEntry();
            _liveFont?.Dispose();
            _liveFont = null;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Uppercases the first non-whitespace character of the text and of each line when it is a
    /// lowercase letter. A digit or symbol in that position uses up the flag unchanged. For
    /// example, "ok\n  yes" becomes "Ok\n  Yes", while "1st" stays as it is. The original string is
    /// returned when nothing changed.
    /// </summary>
    private static string CapitalizeLines(string text)
    {
        var chars = text.ToCharArray();
        var capitalizeNext = true;
        var changed = false;
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            if (c == '\n' || c == '\r')
            {
                capitalizeNext = true;
                continue;
            }
            if (char.IsWhiteSpace(chars[i])) continue;
            if (capitalizeNext)
            {
                if (char.IsLetter(chars[i]) && char.IsLower(chars[i]))
                {
                    chars[i] = char.ToUpper(chars[i]);
                    changed = true;
                }
                capitalizeNext = false;
            }
        }
        return changed ? new string(chars) : text;
    }

    /// <summary>
    /// Any tool without a case here, including Pen and Text, starts a pen stroke at the press
    /// point.
    /// </summary>
    private Mark CreateDraft(PointF start) => (ToolProvider?.Invoke() ?? MarkupTool.Pen) switch
    {
        MarkupTool.Line => new LineMark { Start = start, End = start },
        MarkupTool.Arrow => new ArrowMark { Start = start, End = start },
        MarkupTool.Rect => new RectMark { Bounds = new RectangleF(start, SizeF.Empty) },
        MarkupTool.Highlight => new HighlightMark { Bounds = new RectangleF(start, SizeF.Empty) },
        _ => new PenMark { Points = { start } }
    };

    private void UpdateDraft(Mark draft, PointF point)
    {
        switch (draft)
        {
            case PenMark pen:
                var last = pen.Points[^1];
                // A point is skipped when it is less than 1.2 image pixels away by Manhattan
                // distance. For example, (10,10) to (10.5,10.5) is 1.0, so that point is skipped.
                if (MathF.Abs(last.X - point.X) + MathF.Abs(last.Y - point.Y) < 1.2f) break;
                pen.Points.Add(point);
                break;
            case LineMark segment:
                // Holding Shift straightens the segment only for marks whose tool is Line; other
                // LineMark drafts follow the pointer freely.
                segment.End = segment.Tool == MarkupTool.Line && (Control.ModifierKeys & Keys.Shift) != 0
                    ? Straight(segment.Start, point)
                    : point;
                break;
            case RectMark rect:
                rect.Bounds = RectFrom(_anchor, point);
                break;
            case HighlightMark highlight:
                highlight.Bounds = RectFrom(_anchor, point);
                break;
        }
    }

    /// <summary>Re-evaluate axis lock against the last pointer position.</summary>
    public void RefreshAxisLock()
    {
        if (!_drawing || _draft is not LineMark) return;
        var point = ToImage(_pointer) ?? Clamp(_pointer);
        UpdateDraft(_draft, point);
        MarkInkDirty();
    }

    /// <summary>
    /// Keeps the longer axis of movement. For example, origin (0,0) and point (10,3) give (10,0);
    /// ties go to horizontal.
    /// </summary>
    private static PointF Straight(PointF origin, PointF point)
    {
        if (MathF.Abs(point.X - origin.X) >= MathF.Abs(point.Y - origin.Y))
            return new PointF(point.X, origin.Y);
        return new PointF(origin.X, point.Y);
    }

    /// <summary>
    /// Thresholds are in image pixels: a pen stroke needs at least two points, a line at least 4
    /// length, and a box at least 4 on both sides. Any other type, text included, is rejected.
    /// </summary>
    private static bool IsCommittable(Mark draft) => draft switch
    {
        PenMark pen => pen.Points.Count >= 2,
        LineMark line => Distance(line.Start, line.End) >= 4f,
        RectMark rect => rect.Bounds.Width >= 4f && rect.Bounds.Height >= 4f,
        HighlightMark highlight => highlight.Bounds.Width >= 4f && highlight.Bounds.Height >= 4f,
        _ => false
    };

    private static RectangleF RectFrom(PointF origin, PointF current) => new(
        Math.Min(origin.X, current.X),
        Math.Min(origin.Y, current.Y),
        Math.Abs(current.X - origin.X),
        Math.Abs(current.Y - origin.Y));

    private static float Distance(PointF a, PointF b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    private static void DrawViewText(Graphics g, RectangleF dest, float scale, TextMark text, bool caret)
    {
        if (scale <= 0f) return;
        var origin = new PointF(dest.X + text.Origin.X * scale, dest.Y + text.Origin.Y * scale);
        var fake = new TextMark { Text = text.Text, Origin = origin, Color = text.Color, Weight = Math.Max(8f, text.Weight * scale), Caret = caret };
        fake.Draw(g);
    }

    private TextMark? HitText(PointF imagePoint)
    {
        // Searches from the end of the list, so the most recently added label wins where labels
        // overlap. Bounds are padded by 8 and 6 to make small labels easier to hit.
        for (var i = _marks.Count - 1; i >= 0; i--)
        {
            if (_marks[i] is not TextMark tm || string.IsNullOrWhiteSpace(tm.Text)) continue;
            var b = tm.MeasureBounds();
            b.Inflate(8f, 6f);
            if (b.Contains(imagePoint)) return tm;
        }
        return null;
    }

    private PointF? ToImage(Point viewPoint)
    {
        var (dest, scale) = Fit();
        // Returns null outside the fitted image. For example, with dest (100,100,800,400) at scale
        // 2, view point (300,200) maps to image point (100,50).
        if (scale <= 0f || !dest.Contains(viewPoint)) return null;
        return new PointF((viewPoint.X - dest.X) / scale, (viewPoint.Y - dest.Y) / scale);
    }

    private PointF Clamp(Point viewPoint)
    {
        var (dest, scale) = Fit();
        var x = Math.Clamp((viewPoint.X - dest.X) / scale, 0f, _source.Width);
        var y = Math.Clamp((viewPoint.Y - dest.Y) / scale, 0f, _source.Height);
        return new PointF(x, y);
    }

    /// <summary>
    /// Scales the source to fit both dimensions, capped at 2x, and centres it. For example, a
    /// 400x200 source in a 1000x600 client gives min(2.5, 3) = 2.5, capped to 2, so the image is
    /// 800x400 at (100,100).
    /// </summary>
    private (RectangleF Dest, float Scale) Fit()
    {
        if (_source.Width <= 0 || _source.Height <= 0 || ClientSize.Width <= 0 || ClientSize.Height <= 0)
            return (RectangleF.Empty, 0f);
        var scale = Math.Min(ClientSize.Width / (float)_source.Width, ClientSize.Height / (float)_source.Height);
        scale = Math.Min(scale, 2f); // panel captures are tiny; cap the magnification
        var w = _source.Width * scale;
        var h = _source.Height * scale;
        var x = (ClientSize.Width - w) / 2f;
        var y = (ClientSize.Height - h) / 2f;
        return (new RectangleF(x, y, w, h), scale);
    }
}
