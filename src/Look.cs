using System.Drawing.Drawing2D;
using System.Linq;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

/// <summary>
/// The color, type and shapes behind every screen in the shell. Every screen draws through these
/// values, so the look is defined in one place.
/// </summary>
internal static class Look
{
    /// <summary>The system's own dark switch (personalization app mode).</summary>
    /// <remarks>
    /// On Windows the app shell follows "app mode" (WinUI's ElementTheme.Default). Read once at startup.
    /// </remarks>
    public static readonly bool Dark = FollowsDarkTheme();

    // Every shell surface picks its hue from the system switch read at startup.
    public static readonly Drawing.Color Back =
        Dark ? Drawing.Color.FromArgb(14, 16, 21) : Drawing.Color.FromArgb(242, 242, 247);
    public static readonly Drawing.Color Card =
        Dark ? Drawing.Color.FromArgb(30, 33, 42) : Drawing.Color.White;
    public static readonly Drawing.Color Line = Dark
        ? Drawing.Color.FromArgb(52, 57, 70) : Drawing.Color.FromArgb(224, 224, 230);
    public static readonly Drawing.Color Ink = Dark
        ? Drawing.Color.FromArgb(240, 243, 248) : Drawing.Color.FromArgb(20, 24, 34);
    public static readonly Drawing.Color Muted = Dark
        ? Drawing.Color.FromArgb(152, 162, 182) : Drawing.Color.FromArgb(110, 114, 128);
    public static readonly Drawing.Color Accent =
        Dark ? Drawing.Color.FromArgb(92, 147, 255) : Drawing.Color.FromArgb(47, 107, 255);
    public static readonly Drawing.Color Ok =
        Dark ? Drawing.Color.FromArgb(62, 203, 146) : Drawing.Color.FromArgb(40, 180, 90);
    public static readonly Drawing.Color Track =
        Dark ? Drawing.Color.FromArgb(62, 67, 82) : Drawing.Color.FromArgb(229, 229, 234);

    // Status red, lighter in dark mode.
    public static readonly Drawing.Color Bad =
        Dark ? Drawing.Color.FromArgb(255, 105, 97) : Drawing.Color.FromArgb(255, 59, 48);
    /// <summary>System type, no fonts bundled.</summary>
    public static readonly string Face = L.Japanese ? "Yu Gothic UI" : "Malgun Gothic";

    public static readonly Drawing.Font Body = new(Face, 10f);
    public static readonly Drawing.Font Small = new(Face, 8.5f);

    /// <summary>The em, measured the way the screens measure text. Layout is in units of it.</summary>
    public static int Unit => WinForms.TextRenderer.MeasureText("가", Body).Height;

    /// <summary>The column every screen lays its content in.</summary>
    public static int Width => Unit * 21;

    public static WinForms.Label Text(string text, Drawing.Font font = null, Drawing.Color? color = null) => new WrapLabel()
    {
        Text = text,
        Font = font ?? Body,
        ForeColor = color ?? Ink,
        AutoSize = true,
        BackColor = Drawing.Color.Transparent,
        Margin = WinForms.Padding.Empty
    };

    /// <summary>A label that wraps at its MaximumSize width on Mono too.</summary>
    /// <remarks>
    /// Mono sizes an AutoSize label by PreferredSize, asked with width 0; 0 is below MaximumSize, so the text
    /// is measured unbounded on one line and cut. Windows reads 0 as unbounded and clamps it to MaximumSize.
    /// </remarks>
    private sealed class WrapLabel : WinForms.Label
    {
        public override Drawing.Size GetPreferredSize(Drawing.Size proposed) => base.GetPreferredSize(
            proposed.Width == 0 && MaximumSize.Width > 0 ? new Drawing.Size(MaximumSize.Width, proposed.Height) : proposed);
    }

    /// <summary>Caption: the Small type, in Muted. The one style for secondary text everywhere.</summary>
    public static WinForms.Label Caption(string text) => new WrapLabel()
    {
        Text = text,
        Font = Small,
        ForeColor = Muted,
        AutoSize = true,
        MaximumSize = new Drawing.Size(Width - Unit, 0),
        BackColor = Drawing.Color.Transparent,
        Margin = new WinForms.Padding(Unit * 3 / 4, 0, 0, Unit * 3 / 4)
    };

    /// <summary>Caption sized as a section heading, for places that group without a Group.</summary>
    public static WinForms.Label Section(string text)
    {
        var label = Caption(text);
        label.Margin = new WinForms.Padding(Unit * 3 / 4, Unit / 4, 0, Unit / 4);
        return label;
    }

    /// <summary>A property row: a label on the left, a value control on the right.</summary>
    public static WinForms.Control Row(string name, WinForms.Control right) => new RowPanel(Text(name), right);

    /// <summary>A property row whose left column holds a control of its own.</summary>
    public static WinForms.Control Row(WinForms.Control left, WinForms.Control right) => new RowPanel(left, right);

    /// <summary>A navigation row (the iOS grouped-list chevron): a destination, or an action.</summary>
    public static WinForms.Control ActionRow(
        string name, System.Action act, string value = null, bool chevron = true, Drawing.Color? color = null)
    {
        WinForms.Control right = (value == null && !chevron) ? null : Text(
            (value == null ? "" : value + (chevron ? "  " : "")) + (chevron ? "›" : ""), Body, Muted);
        var row = new RowPanel(Text(name, color: color), right) { Cursor = WinForms.Cursors.Hand, AccessibleName = name };
        row.Click += (_, _) => act();
        foreach (WinForms.Control inner in row.Controls)
        {
            inner.Click += (_, _) => act();
            inner.Cursor = WinForms.Cursors.Hand;
        }
        return row;
    }

    /// <summary>A group of rows: one card with rules between rows, the iOS Settings list.</summary>
    public static WinForms.Control Group(params WinForms.Control[] rows)
    {
        var panel = new WinForms.Panel { BackColor = Back, Margin = new WinForms.Padding(0, 0, 0, Unit * 3 / 4) };
        int y = 0;
        for (int index = 0; index < rows.Length; index++)
        {
            rows[index].Location = new Drawing.Point(0, y);
            rows[index].Width = Width;
            if (rows[index] is RowPanel row)
            {
                row.Rule = index < rows.Length - 1;
                row.First = index == 0;
                row.Last = index == rows.Length - 1;
            }
            panel.Controls.Add(rows[index]);
            y += rows[index].Height;
        }
        panel.Size = new Drawing.Size(Width, y);
        return panel;
    }

    /// <summary>
    /// A pane-header button: a Segoe Fluent Icons glyph on the icon fonts that have it, the word
    /// otherwise, and the word as its accessible name either way.
    /// </summary>
    public static WinForms.Control IconButton(string glyph, string words)
    {
        string family = new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" }
            .FirstOrDefault(f => Drawing.FontFamily.Families.Any(installed => installed.Name == f));
        var button = new WinForms.Label
        {
            Text = family == null ? words : glyph,
            Font = family == null ? Body : new Drawing.Font(family, 13f),
            ForeColor = Muted,
            AutoSize = false,
            TextAlign = Drawing.ContentAlignment.MiddleCenter,
            Size = new Drawing.Size(Unit * 2, Unit * 2),
            BackColor = Drawing.Color.Transparent,
            Cursor = WinForms.Cursors.Hand,
            AccessibleName = words,
            AccessibleRole = WinForms.AccessibleRole.PushButton
        };
        if (family == null) button.AutoSize = true;
        button.MouseEnter += (_, _) => button.ForeColor = Ink;
        button.MouseLeave += (_, _) => button.ForeColor = Muted;
        return button;
    }

    /// <summary>The action button: flat, borderless, accent text, padded by the em.</summary>
    public static WinForms.Button Button(string text)
    {
        var button = new WinForms.Button { Text = text, FlatStyle = WinForms.FlatStyle.Flat };
        button.BackColor = Card;
        button.ForeColor = Accent;
        button.Font = Body;
        button.AutoSize = true;
        button.AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink;
        button.Padding = new WinForms.Padding(Unit / 2, Unit / 8, Unit / 2, Unit / 8);
        button.Cursor = WinForms.Cursors.Hand;
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Track;
        return button;
    }

    // A rectangle with all four corners rounded by the given radius.
    public static GraphicsPath Rounded(Drawing.Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        int corner = System.Math.Max(1, radius * 2);
        path.AddArc(bounds.X, bounds.Y, corner, corner, 180, 90);
        path.AddArc(bounds.Right - corner, bounds.Y, corner, corner, 270, 90);
        path.AddArc(bounds.Right - corner, bounds.Bottom - corner, corner, corner, 0, 90);
        path.AddArc(bounds.X, bounds.Bottom - corner, corner, corner, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Follows the system's Windows app mode like WinUI's ElementTheme.Default. Reads
    /// HKCU\...\Themes\Personalize\AppsUseLightTheme once at startup.
    /// </summary>
    private static bool FollowsDarkTheme()
    {
        try
        {
            using var themes = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return themes?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>One row of a group: the name on the left, the value on the right, on a card.</summary>
    private sealed class RowPanel : WinForms.Panel
    {
        private readonly WinForms.Control _name;
        private readonly WinForms.Control _right;
        public bool Rule, First, Last;

        public RowPanel(WinForms.Control name, WinForms.Control right)
        {
            _name = name;
            _right = right;
            BackColor = Back;
            Height = Unit * 12 / 5;
            Margin = WinForms.Padding.Empty;
            DoubleBuffered = true;
            Controls.Add(name);
            if (right != null) Controls.Add(right);
        }

        protected override void OnLayout(WinForms.LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            int inset = Look.Unit * 3 / 4;
            _name.Location = new Drawing.Point(inset, (Height - _name.Height) / 2);
            if (_right != null) _right.Location = new Drawing.Point(Width - inset - _right.Width, (Height - _right.Height) / 2);
        }

        protected override void OnPaintBackground(WinForms.PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Back);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int corner = Look.Unit * 2 / 3;
            using var path = Corners(new Drawing.Rectangle(0, 0, Width, Height), First ? corner : 0, Last ? corner : 0);
            using var brush = new Drawing.SolidBrush(Card);
            g.FillPath(brush, path);
        }

        private static GraphicsPath Corners(Drawing.Rectangle b, int top, int bottom)
        {
            var path = new GraphicsPath();
            if (top > 0)
            {
                path.AddArc(b.X, b.Y, top * 2, top * 2, 180, 90);
                path.AddArc(b.Right - top * 2 - 1, b.Y, top * 2, top * 2, 270, 90);
            }
            else path.AddLine(b.X, b.Y, b.Right, b.Y);
            if (bottom > 0)
            {
                path.AddArc(b.Right - bottom * 2 - 1, b.Bottom - bottom * 2 - 1, bottom * 2, bottom * 2, 0, 90);
                path.AddArc(b.X, b.Bottom - bottom * 2 - 1, bottom * 2, bottom * 2, 90, 90);
            }
            else path.AddLine(b.Right, b.Bottom, b.X, b.Bottom);
            path.CloseFigure();
            return path;
        }

        protected override void OnPaint(WinForms.PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!Rule) return;
            using var pen = new Drawing.Pen(Line);
            e.Graphics.DrawLine(pen, Look.Unit * 3 / 4, Height - 1, Width, Height - 1);
        }
    }
}

/// <summary>The iOS-style on/off switch, painted rather than drawn as a checkbox.</summary>
internal sealed class Toggle : WinForms.Control
{
    private bool _on;

    public event System.Action<bool> Changed;

    public bool On
    {
        get => _on;
        set
        {
            if (_on == value) return;
            _on = value;
            Invalidate();
        }
    }

    public Toggle()
    {
        SetStyle(WinForms.ControlStyles.OptimizedDoubleBuffer | WinForms.ControlStyles.AllPaintingInWmPaint | WinForms.ControlStyles.UserPaint | WinForms.ControlStyles.ResizeRedraw, true);
        int height = Look.Unit * 3 / 2;
        Size = new Drawing.Size(height * 51 / 31, height);
        Cursor = WinForms.Cursors.Hand;
        TabStop = true;
        AccessibleRole = WinForms.AccessibleRole.CheckButton;
        BackColor = Look.Card;
    }

    protected override void OnClick(System.EventArgs e)
    {
        base.OnClick(e);
        Flip();
    }

    protected override void OnKeyDown(WinForms.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == WinForms.Keys.Space || e.KeyCode == WinForms.Keys.Enter) Flip();
    }

    private void Flip()
    {
        On = !On;
        Changed?.Invoke(On);
    }

    protected override void OnPaint(WinForms.PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        using (var track = Look.Rounded(new Drawing.Rectangle(0, 0, Width - 1, Height - 1), Height / 2))
        using (var fill = new Drawing.SolidBrush(On ? Look.Ok : Look.Track))
            g.FillPath(fill, track);
        int inset = System.Math.Max(2, Height / 14), diameter = Height - inset * 2 - 1;
        int x = On ? Width - inset - diameter - 1 : inset;
        using (var shadow = new Drawing.SolidBrush(Drawing.Color.FromArgb(40, 0, 0, 0)))
            g.FillEllipse(shadow, x, inset + 1, diameter, diameter);
        using (var dot = new Drawing.SolidBrush(Drawing.Color.White))
            g.FillEllipse(dot, x, inset, diameter, diameter);
    }
}

/// <summary>A segmented control: equal segments on one pill, iOS-style.</summary>
internal sealed class Segments : WinForms.Control
{
    private readonly string[] _items;
    private int _index;

    public event System.Action<int> Changed;

    public int Index
    {
        get => _index;
        set { if (_index != value) { _index = value; Invalidate(); } }
    }

    public Segments(string[] items)
    {
        _items = items;
        SetStyle(WinForms.ControlStyles.OptimizedDoubleBuffer | WinForms.ControlStyles.AllPaintingInWmPaint | WinForms.ControlStyles.UserPaint | WinForms.ControlStyles.ResizeRedraw, true);
        Font = Look.Small;
        // Equal cells: the widest value sets every cell, so the thumb can slide between them.
        int widest = items.Max(i => WinForms.TextRenderer.MeasureText(i, Font).Width);
        Size = new Drawing.Size((widest + Look.Unit * 3 / 2) * items.Length, Look.Unit * 3 / 2);
        Cursor = WinForms.Cursors.Hand;
        TabStop = true;
        BackColor = Look.Card;
    }

    protected override void OnMouseUp(WinForms.MouseEventArgs e)
    {
        base.OnMouseUp(e);
        Pick(System.Math.Clamp(e.X * _items.Length / System.Math.Max(1, Width), 0, _items.Length - 1));
    }

    // Left and Right pick a segment; otherwise the form takes them to move the focus.
    protected override bool IsInputKey(WinForms.Keys keyData) =>
        keyData is WinForms.Keys.Left or WinForms.Keys.Right || base.IsInputKey(keyData);

    protected override void OnKeyDown(WinForms.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == WinForms.Keys.Left) Pick(System.Math.Max(0, Index - 1));
        if (e.KeyCode == WinForms.Keys.Right) Pick(System.Math.Min(_items.Length - 1, Index + 1));
    }

    private void Pick(int i)
    {
        if (i == Index) return;
        Index = i;
        Changed?.Invoke(i);
    }

    protected override void OnPaint(WinForms.PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        var wellBounds = new Drawing.Rectangle(0, 0, Width - 1, Height - 1);
        // Well and thumb share the radius above; tied together so a scale change cannot square them.
        int corner = Height / 4;
        using (var well = Look.Rounded(wellBounds, corner))
        using (var brush = new Drawing.SolidBrush(Look.Track))
            g.FillPath(brush, well);
        int cell = Width / _items.Length;
        int inset = System.Math.Max(2, Height / 12);
        var thumbBounds = new Drawing.Rectangle(Index * cell + inset, inset, cell - inset * 2, Height - inset * 2 - 1);
        using (var thumb = Look.Rounded(thumbBounds, System.Math.Max(1, corner - inset)))
        using (var shadow = new Drawing.SolidBrush(Drawing.Color.FromArgb(30, 0, 0, 0)))
        {
            g.TranslateTransform(0, 1f);
            g.FillPath(shadow, thumb);
            g.ResetTransform();
        }
        using (var thumb = Look.Rounded(thumbBounds, System.Math.Max(1, corner - inset)))
        using (var brush = new Drawing.SolidBrush(Look.Dark ? Drawing.Color.FromArgb(92, 98, 116) : Drawing.Color.White))
            g.FillPath(brush, thumb);
        for (int i = 0; i < _items.Length; i++)
        {
            var cellBounds = new Drawing.Rectangle(i * cell, 0, cell, Height);
            WinForms.TextRenderer.DrawText(g, _items[i], Font, cellBounds, i == Index ? Look.Ink : Look.Muted,
                WinForms.TextFormatFlags.HorizontalCenter | WinForms.TextFormatFlags.VerticalCenter | WinForms.TextFormatFlags.NoPadding);
        }
    }
}
