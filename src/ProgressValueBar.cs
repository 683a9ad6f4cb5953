/*
 * Draws a rounded value bar that the user sets by clicking, dragging or pressing keys, and raises
 * ValueChanged whenever the stored value changes. Minimum, Maximum and Value keep Minimum ≤ Value
 * ≤ Maximum, because every bound change re-applies Value through its clamping setter. Painting and
 * mouse mapping inset the client area by the same 1 px sideways and 3 px vertically, so a click
 * lands on the drawn track. Dragging snaps to Step, while keys move by Step or PageStep without
 * snapping.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GameAuto;

internal sealed class ProgressValueBar : Control
{
    private int _minimum = 0;
    private int _maximum = 100;
    private int _value = 0;
    private int _step = 1;
    private int _pageStep = 10;
    private string _unitText = string.Empty;
    /// <summary>
    /// True only between a left press and the next mouse-up; mouse moves change the value only
    /// while it is set.
    /// </summary>
    private bool _isDragging;

    public ProgressValueBar()
    {
        // Selectable together with TabStop lets the bar take focus for keyboard input. The
        // buffering and user-paint flags leave the whole surface to OnPaint.
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.ResizeRedraw |
            ControlStyles.UserPaint |
            ControlStyles.Selectable,
            true);
        Cursor = Cursors.Hand;
        MinimumSize = new Size(80, 22);
        Size = new Size(120, 26);
        TabStop = true;
    }

    [System.ComponentModel.DefaultValue(0)]
    public int Minimum
    {
        get => _minimum;
        set
        {
            if (_minimum == value)
            {
                return;
            }

            _minimum = value;
            // Maximum is raised here so the range stays valid; for example, Minimum 150 with
            // Maximum 100 gives a 150..150 range.
            if (_maximum < _minimum)
            {
                _maximum = _minimum;
            }

            // Assigning Value to itself re-clamps it into the new range and fires ValueChanged
            // only if that moved it.
            Value = _value;
            Invalidate();
        }
    }

    [System.ComponentModel.DefaultValue(100)]
    public int Maximum
    {
        get => _maximum;
        set
        {
            // A Maximum below Minimum is raised to Minimum rather than rejected.
            int normalized = Math.Max(value, _minimum);
            if (_maximum == normalized)
            {
                return;
            }

            _maximum = normalized;
            Value = _value;
            Invalidate();
        }
    }

    [System.ComponentModel.DefaultValue(0)]
    public int Value
    {
        get => _value;
        set
        {
            int normalized = Clamp(value, _minimum, _maximum);
            if (_value == normalized)
            {
                return;
            }

            _value = normalized;
            Invalidate();
            // Raised after Invalidate and only on a real change, so a value that clamps to the
            // current one stays silent.
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    [System.ComponentModel.DefaultValue(1)]
    public int Step
    {
        get => _step;
        // Kept at least 1, which also keeps the division in SnapToStep away from zero.
        set => _step = Math.Max(1, value);
    }

    [System.ComponentModel.DefaultValue(10)]
    public int PageStep
    {
        get => _pageStep;
        set => _pageStep = Math.Max(1, value);
    }

    [System.ComponentModel.DefaultValue("")]
    public string UnitText
    {
        get => _unitText;
        set
        {
            _unitText = value ?? string.Empty;
            Invalidate();
        }
    }

    public event EventHandler? ValueChanged;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing to the parent's background makes the corners outside the rounded track blend
        // in.
        e.Graphics.Clear(Parent?.BackColor ?? FuturisticPalette.Surface);

        var bounds = ClientRectangle;
        bounds.Inflate(-1, -3);
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        var radius = Math.Min(bounds.Height, 8);
        var trackColor = Enabled ? FuturisticPalette.SurfaceRaised : Color.FromArgb(22, 36, 47);
        var fillColor = Enabled ? FuturisticPalette.AccentDark : Color.FromArgb(65, 82, 92);

        using var trackPath = CreateRoundRectPath(bounds, radius);
        using var trackBrush = new SolidBrush(trackColor);
        e.Graphics.FillPath(trackBrush, trackPath);

        var fillBounds = bounds;
        fillBounds.Width = CalculateFillWidth(bounds.Width);
        if (fillBounds.Width > 0)
        {
            using var fillPath = CreateRoundRectPath(fillBounds, radius);
            using var fillBrush = new SolidBrush(fillColor);
            e.Graphics.FillPath(fillBrush, fillPath);
        }

        if (Focused && Enabled)
        {
            var focusBounds = bounds;
            focusBounds.Inflate(-2, -2);
            ControlPaint.DrawFocusRectangle(e.Graphics, focusBounds);
        }

        DrawValueText(e.Graphics, bounds);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || !Enabled)
        {
            return;
        }

        Focus();
        _isDragging = true;
        // Capturing the mouse keeps move and up events coming to the bar when the pointer leaves
        // it during a drag.
        Capture = true;
        SetValueFromPoint(e.X);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_isDragging || !Enabled)
        {
            return;
        }

        SetValueFromPoint(e.X);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _isDragging = false;
        Capture = false;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Home and End are written as offsets from the current value, so the shared Value += delta
        // lands exactly on Minimum or Maximum. Other keys give 0 and leave e.Handled untouched.
        var delta = e.KeyCode switch
        {
            Keys.Left or Keys.Down => -_step,
            Keys.Right or Keys.Up => _step,
            Keys.PageDown => -_pageStep,
            Keys.PageUp => _pageStep,
            Keys.Home => _minimum - _value,
            Keys.End => _maximum - _value,
            _ => 0
        };

        if (delta == 0)
        {
            return;
        }

        Value += delta;
        e.Handled = true;
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    private void SetValueFromPoint(int x)
    {
        var bounds = ClientRectangle;
        bounds.Inflate(-1, -3);
        if (bounds.Width <= 0)
        {
            return;
        }

        // Example: a track 100 px wide starting at x=1, with range 0..200, and a click at x=51
        // gives ratio 0.5 and a raw value of 100. Clicks left or right of the track clamp to the
        // ends.
        var ratio = Clamp((x - bounds.Left) / (double)bounds.Width, 0.0, 1.0);
        var rawValue = _minimum + (int)Math.Round((_maximum - _minimum) * ratio);
        Value = SnapToStep(rawValue);
    }

    private int SnapToStep(int rawValue)
    {
        // The ends skip snapping so Minimum and Maximum stay reachable when the range is not a
        // multiple of Step. With 0..12 and Step 5, a raw 12 stays 12 instead of becoming 10.
        if (rawValue <= _minimum || rawValue >= _maximum)
        {
            return Clamp(rawValue, _minimum, _maximum);
        }

        var offset = rawValue - _minimum;
        // Math.Round rounds half to even, so offset 25 with Step 10 gives 2.5, which rounds to 2
        // and snaps to 20.
        var snappedOffset = (int)Math.Round(offset / (double)_step) * _step;
        return Clamp(_minimum + snappedOffset, _minimum, _maximum);
    }

    private int CalculateFillWidth(int totalWidth)
    {
        var range = _maximum - _minimum;
        // An empty range, where Minimum equals Maximum, draws the bar full.
        if (range <= 0)
        {
            return totalWidth;
        }

        // Example: a track 118 px wide with Value 25 in 0..100 gives 29.5, which rounds to 30 px.
        return (int)Math.Round(totalWidth * ((_value - _minimum) / (double)range));
    }

    private string GetDisplayText()
    {
        if (string.IsNullOrWhiteSpace(_unitText))
        {
            return _value.ToString("N0");
        }

        // A percent sign follows the number directly, while other units follow a space. N0 groups
        // thousands by the current culture, so 1500 with "ms" reads "1,500 ms" in en-US.
        return _unitText == "%"
            ? $"{_value:N0}%"
            : $"{_value:N0} {_unitText}";
    }

    private void DrawValueText(Graphics graphics, Rectangle bounds)
    {
        var text = GetDisplayText();
        var measured = TextRenderer.MeasureText(graphics, text, Font, bounds.Size, TextFormatFlags.SingleLine);
        // The label is the text plus 14 px of horizontal and 4 px of vertical padding, centered in
        // the track and capped to its size. EndEllipsis trims text that still does not fit.
        var labelBounds = new Rectangle(
            bounds.Left + Math.Max(0, (bounds.Width - measured.Width - 14) / 2),
            bounds.Top + Math.Max(0, (bounds.Height - measured.Height - 4) / 2),
            Math.Min(bounds.Width, measured.Width + 14),
            Math.Min(bounds.Height, measured.Height + 4));

        using var labelPath = CreateRoundRectPath(labelBounds, Math.Min(labelBounds.Height / 2, 7));
        using var labelBrush = new SolidBrush(Enabled ? FuturisticPalette.Canvas : FuturisticPalette.Surface);
        graphics.FillPath(labelBrush, labelPath);

        var borderColor = Enabled ? FuturisticPalette.Accent : FuturisticPalette.Border;
        using var borderPen = new Pen(borderColor);
        graphics.DrawPath(borderPen, labelPath);

        TextRenderer.DrawText(
            graphics,
            text,
            Font,
            labelBounds,
            Enabled ? FuturisticPalette.Text : FuturisticPalette.TextMuted,
            TextFormatFlags.HorizontalCenter |
            TextFormatFlags.VerticalCenter |
            TextFormatFlags.EndEllipsis);
    }

    private static GraphicsPath CreateRoundRectPath(Rectangle bounds, int radius)
    {
        var diameter = radius * 2;
        var path = new GraphicsPath();
        // A zero radius gives a plain rectangle. Otherwise four quarter arcs run clockwise from
        // the top-left corner, joined by straight edges, and the caller disposes the returned
        // path.
        if (diameter <= 0)
        {
            path.AddRectangle(bounds);
            path.CloseFigure();
            return path;
        }

        var arcBounds = new Rectangle(bounds.Left, bounds.Top, diameter, diameter);
        path.AddArc(arcBounds, 180, 90);
        arcBounds.X = bounds.Right - diameter;
        path.AddArc(arcBounds, 270, 90);
        arcBounds.Y = bounds.Bottom - diameter;
        path.AddArc(arcBounds, 0, 90);
        arcBounds.X = bounds.Left;
        path.AddArc(arcBounds, 90, 90);
        path.CloseFigure();
        return path;
    }

    private static int Clamp(int value, int minimum, int maximum) =>
        Math.Min(Math.Max(value, minimum), maximum);

    private static double Clamp(double value, double minimum, double maximum) =>
        Math.Min(Math.Max(value, minimum), maximum);
}
