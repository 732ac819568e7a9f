using System.Drawing.Drawing2D;
using System.Reflection;

/// 바탕화면의 듀모니. 아이패드 쪽 아래 구석(작업 표시줄 위)에 서 있다.
/// 클립보드가 오가면 받아 들고 던지고, 포인터가 아이패드로 넘어가면 홀로그램처럼 오그라들며
/// 아이패드 쪽으로 사라졌다가(점선 잔상만 남는다) 돌아오면 다시 선다.
/// 누르면 트레이 메뉴가 뜬다(MainWindow 가 Click 에 단다).
/// 그림은 mascot-<자세>.png(포함 리소스)에서 온다. 없는 그림은 빈 자리표시 타일로 그린다.
internal sealed class MascotWindow : Form
{
    // 이 색은 창에서 뚫린다(TransparencyKey) — 그림 밖은 바탕화면이 보인다.
    private static readonly Color Key = Color.FromArgb(1, 2, 3);
    // 크기: Settings.MascotSize 0 상, 1 중, 2 하 — 글자 크기(Look.Unit)의 배수.
    private static readonly int[] Sizes = [8, 6, 4];
    private const int CatchMs = 2500, TossMs = 1200, BlinkMs = 180;
    private static readonly Dictionary<string, Bitmap?> Arts = new();
    private static readonly Font SignFont = new(Look.Small, FontStyle.Bold);

    private readonly Dictionary<string, Bitmap> _frames = new();
    private readonly System.Windows.Forms.Timer _clock = new() { Interval = 30 };
    private int _side, _margin;
    private string _pose = "default";
    private string? _sign;
    private string? _held;            // 들고 있는 것의 자세(text-left, photo-toss…)
    private long _heldUntil;          // long.MaxValue: 내려놓을 때까지 든다
    private long _blinkUntil;
    private bool _away;
    private long _awaySince;
    private double _awayFrom;         // 방향이 바뀐 순간 이미 사라진 정도
    private long _settle;             // 이때까지 움직인다

    private static long Now => Environment.TickCount64;

    public MascotWindow()
    {
        Text = "Zenmebex";
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        BackColor = Key;
        TransparencyKey = Key;
        DoubleBuffered = true;
        Cursor = Cursors.Hand;
        _clock.Tick += (_, _) => Step();
        ApplySize();
    }

    // 나타날 때 앞의 창에서 초점을 뺏지 않는다.
    protected override bool ShowWithoutActivation => true;

    /// 클립보드를 받았다. pose 는 든 것과 그쪽(text-left, photo-right…).
    /// hold 면 내려놓을 때까지(Drop) 또는 아이패드로 데리고 넘어갈 때까지 들고 있다.
    public void Catch(bool image, string pose, bool hold)
    {
        _held = pose;
        _heldUntil = hold ? long.MaxValue : Now + CatchMs;
        Console.WriteLine($"[mascot] {(image ? "사진" : "글")}을 받음 ({pose}{(hold ? ", 들고 있음" : "")})");
        Animate(hold ? Now : _heldUntil);
    }

    /// 노트북에서 복사한 것을 아이패드로 던진다.
    public void Toss(bool image)
    {
        _held = (image ? "photo" : "text") + "-toss";
        _heldUntil = Now + TossMs;
        Console.WriteLine($"[mascot] {(image ? "사진" : "글")}을 아이패드로 던짐");
        Animate(_heldUntil);
    }

    /// 포인터가 아이패드에 있으면 사라지고, 돌아오면 다시 선다. 도중에 바뀌면 그 자리에서 거꾸로 간다.
    public void Away(bool onTablet)
    {
        if (onTablet == _away) return;
        long now = Now;
        _awayFrom = GoneAt(now);
        _away = onTablet;
        _awaySince = now;
        // 들고 있던 것은 같이 넘어간다.
        if (onTablet && _held != null) _heldUntil = Math.Min(_heldUntil, now + (long)Hologram.Ms);
        Console.WriteLine(onTablet ? "[mascot] 아이패드로 넘어감" : "[mascot] 돌아옴");
        Animate(now + (long)Hologram.Ms);
    }

    /// 들고 있는 것을 내려놓는다(클립보드 공유가 모두 꺼졌을 때).
    public void Drop()
    {
        if (_held == null) return;
        _held = null;
        Invalidate();
    }

    /// 보일지, 기본 자세, 들고 있을 팻말(없으면 null).
    public void Want(bool show, string pose, string? sign)
    {
        if (pose != _pose || sign != _sign)
        {
            _pose = pose;
            _sign = sign;
            Invalidate();
        }
        if (show) Location = Spot();
        if (show == Visible) return;
        if (show) Show(); else Hide();
        Console.WriteLine($"[mascot] {(show ? "나타남" : "숨음")} ({pose})");
    }

    /// 지금 한 번 눈을 깜빡인다.
    public void BlinkNow()
    {
        _blinkUntil = Now + BlinkMs;
        Animate(_blinkUntil);
    }

    /// Settings.MascotSize 에 맞춰 크기와 자리를 다시 잡는다.
    public void ApplySize()
    {
        int side = Look.Unit * Sizes[Settings.MascotSize];
        if (side == _side) return;
        _side = side;
        _margin = side / 8; // 흐름·빛줄기·잔상이 그림 밖으로 나갈 자리
        foreach (var frame in _frames.Values) frame.Dispose();
        _frames.Clear();
        ClientSize = new Size(side + _margin * 2, side + _margin * 2);
        if (Visible) Location = Spot();
        Invalidate();
    }

    // 아이패드 쪽 아래 구석, 작업 표시줄 위.
    private Point Spot()
    {
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        int gap = Look.Unit;
        return new Point(PointerCrossing.TabletOnLeft ? area.Left + gap : area.Right - gap - Width,
            area.Bottom - Height);
    }

    private void Animate(long until)
    {
        _settle = Math.Max(_settle, until);
        Invalidate();
        if (!_clock.Enabled) _clock.Start();
    }

    private void Step()
    {
        long now = Now;
        double alpha = Hologram.At(GoneAt(now)).alpha;
        if (Math.Abs(Opacity - alpha) > 0.001) Opacity = alpha;
        Invalidate();
        if (now > _settle) _clock.Stop();
    }

    /// 사라진 정도: 0 서 있음, 1 다 넘어감. Hologram.Ms 동안 간다.
    internal double GoneAt(long now)
    {
        double step = (now - _awaySince) / Hologram.Ms;
        return _away ? Math.Min(1, _awayFrom + step) : Math.Max(0, _awayFrom - step);
    }

    /// 그때 그릴 자세: 들고 있는 것이 있으면 그것, 아니면 기본 자세. 깜빡이는 중이면 -blink.
    internal string PoseAt(long now)
    {
        string pose = _held != null && now < _heldUntil ? _held : _pose;
        return now < _blinkUntil ? pose + "-blink" : pose;
    }

    protected override void OnPaint(PaintEventArgs e) => Draw(e.Graphics, Now);

    /// 타일을 그린다: 아이패드 쪽 가장자리로 오그라들며 흘러가고, 오그라드는 끝에 빛줄기,
    /// 넘어가는 동안 점선 테두리, 다 넘어가면 선 자리에 점선 잔상.
    internal void Draw(Graphics g, long now)
    {
        g.Clear(Key);
        var (size, _, drift, dashed, ghost) = Hologram.At(GoneAt(now));
        var figure = new RectangleF(_margin, _margin, _side, _side);
        int toward = PointerCrossing.TabletOnLeft ? -1 : 1;
        float width = figure.Width * size;
        float x = (toward > 0 ? figure.Right - width : figure.Left) + toward * drift * figure.Width;
        var shape = new RectangleF(x, figure.Y, width, figure.Height);
        if (width >= 1) g.DrawImage(Frame(PoseAt(now)), shape);
        Hologram.Beam(g, toward > 0 ? x : x + width, figure, dashed);
        if (dashed > 0.01f)
            using (var pen = new Pen(Color.FromArgb((int)(220 * dashed), 150, 205, 255), Math.Max(1, _side / 48f))
                { DashStyle = DashStyle.Dash })
                g.DrawRectangle(pen, shape.X, shape.Y, Math.Max(1, shape.Width - 1), shape.Height - 1);
        if (ghost > 0.01f)
            using (var pen = new Pen(Color.FromArgb((int)(200 * ghost), 150, 205, 255), Math.Max(1, _side / 48f))
                { DashStyle = DashStyle.Dot })
                g.DrawRectangle(pen, figure.X, figure.Y, figure.Width - 1, figure.Height - 1);
    }

    // 한 자세의 타일(그림 + 팻말), 크기마다 한 번 만든다.
    private Bitmap Frame(string pose)
    {
        string name = pose + "|" + _sign;
        if (_frames.TryGetValue(name, out var frame)) return frame;
        frame = new Bitmap(_side, _side);
        using (Graphics g = Graphics.FromImage(frame))
        {
            g.Clear(Key);
            if (Art(pose) is { } art) g.DrawImage(art, 0, 0, _side, _side);
            else
            {
                // 빈 자리표시: 그림이 올 자리의 빈 타일
                using var tile = Look.Rounded(new Rectangle(0, 0, _side - 1, _side - 1), _side / 6);
                using var fill = new SolidBrush(Look.Card);
                using var line = new Pen(Look.Line);
                g.FillPath(fill, tile);
                g.DrawPath(line, tile);
            }
            if (_sign != null)
                TextRenderer.DrawText(g, _sign, SignFont, new Rectangle(0, _side / 2, _side, _side / 2), Look.Bad,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        return _frames[name] = frame;
    }

    private static Bitmap? Art(string pose)
    {
        if (Arts.TryGetValue(pose, out var art)) return art;
        string name = "mascot-" + pose + ".png";
        using (Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (stream == null) Console.WriteLine($"[mascot] 그림 {name} 이 없다 — 빈 자리표시로 그린다");
            else using (var loaded = new Bitmap(stream)) art = new Bitmap(loaded);
        }
        return Arts[pose] = art;
    }

    public static void SelfTest()
    {
        using var mascot = new MascotWindow();

        // 크기: 상 > 중 > 하
        int keep = Settings.MascotSize;
        var widths = new int[Sizes.Length];
        for (int i = 0; i < widths.Length; i++)
        {
            Settings.MascotSize = i;
            mascot.ApplySize();
            widths[i] = mascot.ClientSize.Width;
        }
        Settings.MascotSize = keep;
        mascot.ApplySize();
        if (!(widths[0] > widths[1] && widths[1] > widths[2]))
            throw new Exception($"크기가 상·중·하 차례가 아니다: {string.Join("/", widths)}");

        // 없는 그림은 빈 자리표시 타일
        Bitmap blank = mascot.Frame("없는-자세");
        if (blank.Width != mascot._side || blank.GetPixel(blank.Width / 2, blank.Height / 2).ToArgb() != Look.Card.ToArgb())
            throw new Exception("없는 그림이 빈 자리표시로 그려지지 않았다");

        // 잠깐 받은 것은 때가 지나면 놓고, 들고 있으라 한 것은 내려놓을 때까지 든다
        mascot.Want(false, "default", null);
        long at = Now;
        mascot.Catch(false, "text-left", false);
        if (mascot.PoseAt(at + 100) != "text-left" || mascot.PoseAt(at + CatchMs + 100) != "default")
            throw new Exception("받은 글을 잠깐 들었다가 놓지 않는다");
        mascot.Catch(true, "photo-right", true);
        if (mascot.PoseAt(Now + 60_000) != "photo-right")
            throw new Exception("들고 있으라 한 사진을 놓았다");
        mascot.Drop();
        if (mascot.PoseAt(Now) != "default") throw new Exception("내려놓았는데 아직 들고 있다");
        mascot.BlinkNow();
        if (mascot.PoseAt(Now) != "default-blink" || mascot.PoseAt(Now + BlinkMs + 50) != "default")
            throw new Exception("깜빡임이 한 번으로 끝나지 않는다");

        // 서 있으면 타일이 차 있다
        using var picture = new Bitmap(mascot.ClientSize.Width, mascot.ClientSize.Height);
        using var g = Graphics.FromImage(picture);
        Point middle = new(picture.Width / 2, picture.Height * 3 / 4);
        mascot.Draw(g, Now);
        if (picture.GetPixel(middle.X, middle.Y).ToArgb() == Key.ToArgb())
            throw new Exception("서 있는데 타일이 비었다");

        // 넘어가면 Ms 동안 사라지고 든 것도 같이 간다. 돌아오면 그 자리에서 거꾸로.
        mascot.Catch(false, "text-right", true);
        at = Now;
        mascot.Away(true);
        double half = mascot.GoneAt(at + (long)Hologram.Ms / 2);
        if (!(half > 0.2 && half < 0.8) || mascot.GoneAt(at + (long)Hologram.Ms + 20) != 1)
            throw new Exception($"사라지는 데 {Hologram.Ms}ms 가 걸리지 않는다 (반쯤: {half:F2})");
        if (mascot.PoseAt(at + (long)Hologram.Ms + 20) != "default")
            throw new Exception("든 것이 아이패드로 같이 넘어가지 않았다");
        mascot.Draw(g, at + (long)Hologram.Ms + 20);
        if (picture.GetPixel(middle.X, middle.Y).ToArgb() != Key.ToArgb())
            throw new Exception("다 넘어갔는데 타일이 남아 있다");
        Thread.Sleep((int)Hologram.Ms / 2);
        mascot.Away(false);
        double back = mascot.GoneAt(Now);
        if (!(back > 0.2 && back < 0.9) || mascot.GoneAt(Now + (long)Hologram.Ms) != 0)
            throw new Exception($"돌아올 때 제자리에서 거꾸로 가지 않는다 ({back:F2})");

        Console.WriteLine($"mascot: ok, {string.Join("/", widths)}px, {Hologram.Ms}ms");
    }
}
