using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace MythosLauncher;

/// Owner-drawn control base: double-buffered, hover tracking, background of the first opaque parent.
internal abstract class Drawn : Control
{
    protected bool Hover;

    protected Drawn()
    {
        // SupportsTransparentBackColor only permits the Transparent BackColor; the background is
        // actually painted in OnPaintBackground with the ancestor's colour.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
    }

    /// Colour behind a control: its first opaque ancestor's (owner-drawn controls paint it as their background).
    public static Color BackOf(Control self)
    {
        // The search starts at the parent, skips any ancestor with alpha below 255, and falls back
        // to Theme.Bg when none is opaque.
        for (Control? c = self.Parent; c != null; c = c.Parent)
            if (c.BackColor.A == 255) return c.BackColor;
        return Theme.Bg;
    }

    protected override void OnPaintBackground(PaintEventArgs e) => e.Graphics.Clear(BackOf(this));

    protected override void OnMouseEnter(EventArgs e) { Hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { Hover = false; Invalidate(); base.OnMouseLeave(e); }

    internal static void Fill(Graphics g, Rectangle r, int radius, Color back, Color? border = null)
    {
        using var path = Theme.Round(r, radius);
        using (var b = new SolidBrush(back)) g.FillPath(b, path);
        if (border is { } bc) using (var p = new Pen(bc)) g.DrawPath(p, path);
    }

    /// <summary>
    /// EndEllipsis cuts text too wide for the rectangle with a trailing ellipsis instead of
    /// wrapping.
    /// </summary>
    internal const TextFormatFlags Center =
        Theme.T | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
}

/// Sidebar page entry: glyph + caption, gold bar when active, optional badge pill.
internal sealed class NavButton : Drawn
{
    private readonly string _glyph;
    private bool _active;
    private string _badge = "";

    public NavButton(string text, string glyph)
    {
        Text = text;
        _glyph = glyph;
        Dock = DockStyle.Top;
        Height = 44;
        Font = Theme.Body;
    }

    [DefaultValue(false)]
    public bool Active { get => _active; set { _active = value; Invalidate(); } }

    [DefaultValue("")]
    public string Badge { get => _badge; set { _badge = value ?? ""; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Hq(g);
        var row = new Rectangle(Theme.S(10), Theme.S(3), Width - Theme.S(20), Height - Theme.S(6));
        if (_active || Hover) Fill(g, row, Theme.S(6), _active ? Theme.Select : Color.FromArgb(34, 26, 48));
        // The gold bar is drawn at x 0, outside the row's left inset, so it hugs the sidebar edge.
        if (_active) using (var gold = new SolidBrush(Theme.Gold)) g.FillRectangle(gold, 0, row.Y + Theme.S(6), Theme.S(4), row.Height - Theme.S(12));

        Color fg = _active || Hover ? Theme.Text : Theme.Muted;
        var glyph = new Rectangle(row.X + Theme.S(8), row.Y, Theme.S(26), row.Height);
        TextRenderer.DrawText(g, _glyph, Font, glyph, _active ? Theme.Gold : fg, Center);
        TextRenderer.DrawText(g, Text, _active ? Theme.Bold : Font,
            new Rectangle(glyph.Right + Theme.S(8), row.Y, row.Right - glyph.Right, row.Height), fg,
            Theme.T | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);

        if (_badge.Length > 0)
        {
            int w = TextRenderer.MeasureText(g, _badge, Theme.Small, Size.Empty, Theme.T).Width + Theme.S(12);
            // "LIVE" draws green with black text; any other badge, such as "CRASH", is red with
            // white. The pill is right-aligned in the row, its width the measured text plus
            // padding.
            Theme.Pill(g, _badge, Theme.Small, row.Right - Theme.S(8) - w, row.Y + row.Height / 2,
                _badge == "LIVE" ? Theme.Green : Theme.Red, _badge == "LIVE" ? Color.Black : Color.White);
        }
    }
}

/// Toggle pill for the version filter: a coloured dot and caption, filled while checked.
internal sealed class Chip : Drawn
{
    private readonly Color _color;
    private bool _checked;

    public event EventHandler? CheckedChanged;

    public Chip(string text, Color color, bool isChecked)
    {
        Text = text;
        _color = color;
        _checked = isChecked;
        Font = Theme.Body;
        Margin = new Padding(0, 4, 4, 0);
        // Sizes are given at 96 dpi (the form scales them); measured text is already at screen dpi.
        Size = new Size((int)(TextRenderer.MeasureText(text, Font).Width * 96f / Theme.S(96)) + 26, 26);
    }

    [DefaultValue(false)]
    public bool Checked
    {
        get => _checked;
        set
        {
            // Assigning the current value raises nothing; any real change, from code or a click,
            // raises CheckedChanged.
            if (_checked == value) return;
            _checked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The state flips before base.OnClick, so Click handlers already see the new value.
    /// </summary>
    protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Hq(g);
        // One pixel is taken off each size so the border path stays inside the control's bounds.
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        // A checked chip fills with its colour at alpha 56, or 80 when hovered, over the cleared
        // background.
        Fill(g, r, r.Height / 2, _checked ? Color.FromArgb(Hover ? 80 : 56, _color) : Hover ? Theme.Field : Theme.Panel,
            _checked ? _color : Theme.Border);
        int d = Theme.S(8);
        var dot = new Rectangle(Theme.S(9), (Height - d) / 2, d, d);
        if (_checked) using (var b = new SolidBrush(_color)) g.FillEllipse(b, dot);
        else using (var p = new Pen(_color)) g.DrawEllipse(p, dot);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(dot.Right + Theme.S(5), 0, Width - dot.Right - Theme.S(5), Height),
            _checked ? Theme.Text : Theme.Muted, Theme.T | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}

/// Rounded flat button.
internal sealed class MButton : Button
{
    public enum Kind { Primary, Secondary, Ghost, Danger }

    private readonly Kind _kind;
    private bool _hover, _down;

    [DefaultValue(6)]
    public int Radius { get; set; } = 6;

    public MButton(string text, Kind kind)
    {
        // Unlike Drawn this control is not marked transparent; OnPaint clears to the ancestor
        // colour itself.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        Text = text;
        _kind = kind;
        FlatStyle = FlatStyle.Flat;
        Size = new Size(110, 32);
        Cursor = Cursors.Hand;
        Font = kind == Kind.Primary ? Theme.H2 : Theme.Body;
        UseMnemonic = false;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also drops the pressed state, so dragging out does not leave the button drawn
    /// pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = _down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    /// <summary>
    /// Resetting on enable changes keeps a button re-enabled under a stale hover from coming back
    /// drawn hot or pressed.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e) { _hover = _down = false; Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Color parent = Drawn.BackOf(this);
        g.Clear(parent);
        Theme.Hq(g);

        bool on = Enabled, hot = on && _hover;
        (Color back, Color fore, Color? border) = _kind switch
        {
            Kind.Primary => (hot ? Theme.GoldHi : Theme.Gold, Color.FromArgb(36, 22, 8), (Color?)null),
            Kind.Danger => (hot ? Theme.Red : Color.FromArgb(122, 40, 50), Color.White, null),
            Kind.Ghost => (hot ? Theme.Field : parent, hot ? Theme.Text : Theme.Muted, Theme.Border),
            _ => (hot ? Color.FromArgb(60, 47, 84) : Theme.Field, Theme.Text, Theme.Border),
        };
        // Disabled colours override every kind.
        if (!on) (back, fore, border) = (Color.FromArgb(40, 32, 54), Theme.Dim, Theme.Border);
        if (_down && on) back = ControlPaint.Dark(back, 0.05f);

        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        // The gold focus border appears only when keyboard cues are shown, so a mouse click leaves
        // no outline.
        Drawn.Fill(g, r, Theme.S(Radius), back, Focused && ShowFocusCues ? Theme.GoldHi : border);
        TextRenderer.DrawText(g, Text, Font, r, fore, Drawn.Center);
    }
}

/// Thin progress bar; Marquee animates a sliding segment while busy.
internal sealed class MProgress : Control
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 30 };
    private double _value;
    private int _phase;

    public MProgress()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        // The phase runs 0 to 99 at 30 ms per step, one full sweep about every 3 s.
        _timer.Tick += (_, _) => { _phase = (_phase + 1) % 100; Invalidate(); };
    }

    [DefaultValue(0.0)]
    public double Value { get => _value; set { _value = Math.Clamp(value, 0, 1); Invalidate(); } }

    [DefaultValue(false)]
    public bool Marquee
    {
        get => _timer.Enabled;
        set { _timer.Enabled = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Drawn.BackOf(this));
        Theme.Hq(g);
        int w = Width - 1, h = Height - 1;
        using (var track = Theme.Round(new Rectangle(0, 0, w, h), h / 2))
        using (var b = new SolidBrush(Theme.Field))
            g.FillPath(b, track);

        Rectangle bar;
        if (Marquee)
        {
            int seg = Math.Max(h, w / 4);
            // x goes from -seg to w as the phase goes from 0 to 100, so the segment slides in from
            // the left and out on the right; e.g. w 200, seg 50: phase 0 gives x -50, phase 50
            // gives x 75.
            bar = new Rectangle((w + seg) * _phase / 100 - seg, 0, seg, h);
        }
        else bar = new Rectangle(0, 0, (int)(w * _value), h);
        // A bar under 2 px is not drawn, so Value 0 shows only the track.
        if (bar.Width < 2) return;
        using var path = Theme.Round(bar, h / 2);
        // The brush rectangle is one pixel larger than the bar so the path's right and bottom
        // edges stay inside the gradient and do not pick up a wrapped tile.
        using var fill = new LinearGradientBrush(new Rectangle(bar.X, 0, bar.Width + 1, h + 1), Theme.Gold, Theme.GoldHi, 0f);
        g.FillPath(fill, path);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer belongs to no components container, so it is disposed here.
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}

/// Double-buffered panel for surfaces painted whole (the play page's header).
internal sealed class BufferedPanel : Panel
{
    public BufferedPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        DoubleBuffered = true;
    }
}
