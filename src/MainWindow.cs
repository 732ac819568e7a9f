using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Zenmebex.Agent;

/// <summary>
/// Zenmebex on this PC: status, the pairing PIN, and settings. Closing it puts
/// Zenmebex in the tray and the connection stays.
/// </summary>
internal sealed class MainWindow : Form
{
    public const string ShowSignal = "Zenmebex.Agent.ShowWindow";
    public const string QuitSignal = "Zenmebex.Agent.Quit";

    private readonly MascotWindow _mascot = new();
    private readonly NotifyIcon _tray = new();
    private readonly ToolStripMenuItem _updateItem =
        new(L.T("다시 켜서 업데이트", "Restart to update", "再起動してアップデート"));
    private Button? _updateButton;
    private bool _exiting;
    private bool _startHidden;
    private Action? _onBalloon;
    private DateTime _lastBusy = DateTime.UtcNow;
    private bool _toldUpdate;
    private bool _cannotRestart;
    private DateTime? _unlinkedSince;

    private readonly Label _dot = Look.Text("●", Look.Small, Look.Muted);
    private readonly Label _status = Look.Text("", null);
    private readonly Panel _trouble = new() { Visible = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    private readonly Label _troubleText = Look.Text("", Look.Body, Look.Bad);
    private readonly Button _troubleFix = Look.Button(L.T("고치기", "Fix", "修復"));
    private DateTime _troubleCheckedAt;
    private bool _fixing;
    private FlowLayoutPanel _column;

    private readonly Panel _sheet = new() { Visible = false, BackgroundImageLayout = ImageLayout.None, Dock = DockStyle.Fill };
    private readonly Label _pinTitle = Look.Text(L.T("페어링 번호", "Pairing code", "ペアリングコード"), Look.Body, Look.Muted);
    private readonly Label _pinDigits = Look.Text("", new Font(Look.Face, 26f, FontStyle.Bold));
    private SettingsWindow? _settings;
    private volatile string _statusText = L.T("시작하는 중...", "Starting...", "起動中...");

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    internal static MainWindow? Current { get; private set; }

    public void ShowClipboard(bool image, bool fromTablet)
    {
        string near = PointerCrossing.TabletOnLeft ? "left" : "right";
        string far = PointerCrossing.TabletOnLeft ? "right" : "left";
        string kind = image ? "photo-" : "text-";
        bool canCross = PointerCrossing.Enabled && PairedDevice.InputAllowed;
        BeginInvoke(() =>
        {
            if (fromTablet) _mascot.Catch(image, kind + near, false);
            else if (canCross) _mascot.Catch(image, kind + far, true);
            else _mascot.Toss(image);
        });
    }

    public void ShowStatus(string status) => _statusText = status;

    public MainWindow(bool startHidden = false, bool tray = true)
    {
        if (tray) Current = this;
        _startHidden = startHidden;

        Text = "Zenmebex";
        BackColor = Look.Back;
        ForeColor = Look.Ink;
        Font = Look.Body;
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        SizeGripStyle = SizeGripStyle.Hide;

        int unit = Look.Unit;
        _column = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(unit * 5 / 4, unit, unit * 5 / 4, unit / 2),
            BackColor = Look.Back,
        };

        var position = new Segments([L.T("왼쪽", "Left", "左"), L.T("오른쪽", "Right", "右")])
            { Index = PointerCrossing.TabletOnLeft ? 0 : 1 };
        position.Changed += i => { PointerCrossing.TabletOnLeft = i == 0; Settings.Dirty = true; };
        var showMascot = new Toggle { On = Settings.MascotOnDesktop };
        showMascot.Changed += on => { Settings.MascotOnDesktop = on; Settings.Dirty = true; };
        var size = new Segments([L.T("상", "Large", "大"), L.T("중", "Medium", "中"), L.T("하", "Small", "小")])
            { Index = Settings.MascotSize };
        size.Changed += i => { Settings.MascotSize = i; Settings.Dirty = true; _mascot.ApplySize(); };

        var status = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            BackColor = Look.Back,
            Margin = new Padding(unit / 4, unit / 2, 0, unit * 3 / 4),
        };
        _dot.Margin = new Padding(0, unit / 6, unit / 4, 0);
        _status.MaximumSize = new Size(Look.Width - unit * 2, 0);
        status.Controls.Add(_dot);
        status.Controls.Add(_status);

        _column.Controls.Add(Header());
        _column.Controls.Add(status);
        _troubleText.MaximumSize = new Size(Look.Width - unit * 2, 0);
        _troubleText.Location = new Point(unit / 4, 0);
        _troubleFix.Click += (_, _) => Fix();
        _trouble.Margin = new Padding(0, 0, 0, unit * 3 / 4);
        _trouble.BackColor = Look.Back;
        _trouble.Controls.Add(_troubleText);
        _trouble.Controls.Add(_troubleFix);
        _column.Controls.Add(_trouble);
        _column.Controls.Add(Look.Group(
            Look.Row(L.T("아이패드 위치", "iPad position", "iPadの位置"), position),
            Look.Row(L.T("듀모니 표시", "Show Zenmebex", "Dumoniを表示"), showMascot),
            Look.Row(L.T("듀모니 크기", "Zenmebex size", "Dumoniのサイズ"), size)));
        BuildPinCard();

        Controls.Add(_column);
        Fit();

        // --- 트레이 / tray ---
        using (Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("zenmebex.ico"))
            Icon = stream is null ? SystemIcons.Application : new Icon(stream);

        var menu = new ContextMenuStrip();
        var endExtended = new ToolStripMenuItem(L.T("확장 화면 끝내기", "End extended display", "拡張ディスプレイを終了"),
            null, (_, _) => StreamServer.End());
        menu.Items.Add(endExtended);
        menu.Opening += (_, _) => endExtended.Visible = StreamServer.Streaming;
        menu.Items.Add(L.T("Zenmebex 열기", "Open Zenmebex", "Dumoniを開く"), null, (_, _) => ShowWindowAgain());
        _updateItem.Visible = false;
        _updateItem.Click += (_, _) => Restart(false);
        menu.Items.Add(_updateItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(L.T("종료", "Quit", "終了"), null, (_, _) => Quit());

        _tray.Icon = new Icon(Icon, SystemInformation.SmallIconSize);
        _tray.Text = "Zenmebex";
        _tray.ContextMenuStrip = menu;
        _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowWindowAgain(); };
        _tray.BalloonTipClicked += (_, _) => _onBalloon?.Invoke();
        _tray.Visible = tray;

        // Click the mascot, up comes the menu.
        _mascot.Click += (_, _) =>
        {
            SetForegroundWindow(_mascot.Handle);
            menu.Show(Cursor.Position);
        };

        FormClosing += (_, e) =>
        {
            if (e.CloseReason == CloseReason.UserClosing && !_exiting)
            {
                e.Cancel = true;
                Hide();
                TellAboutTrayOnce();
            }
            else
            {
                Console.WriteLine($"[exit] 끝낸다 — {e.CloseReason}");
                _tray.Visible = false;
                _mascot.Hide();
                PointerCrossing.Shutdown();
            }
        };

        // --- 두 번째 실행이 신호를 보내면 창을 다시 보여 준다.
        var calling = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignal);
        new Thread(() =>
        {
            while (calling.WaitOne())
                try { BeginInvoke(ShowWindowAgain); }
                catch (InvalidOperationException) { }   // no window handle yet, or the window has closed
        })
        { IsBackground = true }.Start();

        var timer = new System.Windows.Forms.Timer { Interval = 400 };
        timer.Tick += (_, _) => Tick();
        timer.Start();
    }

    /// <summary>Renders a window to a png in the temp folder. Pass live for the connected state.</summary>
    public static void Shoot(bool live = false, bool settings = false, int language = 0,
        bool firstRun = false)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Settings.Load();
        if (language != 0) Settings.Language = language;
        if (live)
        {
            PairedDevice.Subscribed = true;
            PairedDevice.StayAwake();
        }

        using var window = new MainWindow(startHidden: false, tray: false);
        window._toldUpdate = true; // no balloon over the screenshot
        Form shot = firstRun ? new FirstRunWindow() : settings ? new SettingsWindow() : window;
        shot.StartPosition = FormStartPosition.Manual;
        shot.Location = new Point(-32000, -32000); // off screen; captured with DrawToBitmap
        shot.ShowInTaskbar = false;
        shot.Show();
        Application.DoEvents();
        if (!settings) window.Tick();
        (shot as SettingsWindow)?.Unfold();
        Application.DoEvents();

        using var bitmap = new Bitmap(shot.Width, shot.Height);
        ControlPicture.Draw(shot, bitmap, new Rectangle(0, 0, shot.Width, shot.Height));
        if (shot == window)
        {
            // The PIN sheet is drawn on its own and laid over the window.
            using Bitmap? sheet = window.SheetPicture();
            if (sheet is not null)
            {
                using Graphics graphics = Graphics.FromImage(bitmap);
                Point at = window.PointToScreen(Point.Empty);
                graphics.DrawImage(sheet, at.X - window.Left, at.Y - window.Top);
            }
        }
        string name = (firstRun ? "zenmebex-firstrun" : settings ? "zenmebex-settings"
            : live ? "zenmebex-window-live" : "zenmebex-window")
            + (language == 3 ? "-ja" : language == 2 ? "-en" : "") + ".png";
        string path = Path.Combine(Path.GetTempPath(), name);
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        shot.Close();
        Console.WriteLine($"window: {bitmap.Width}x{bitmap.Height} ({path})");
    }

    private void Fit()
    {
        _column.PerformLayout();
        ClientSize = _column.PreferredSize;
    }

    private Control Header()
    {
        int unit = Look.Unit;
        var bar = new Panel { Width = Look.Width, Height = unit * 2, BackColor = Look.Back, Margin = Padding.Empty };

        Control title;
        using (Stream? artwork = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo-wordmark.png"))
        {
            if (artwork is null)
            {
                title = Look.Text("Zenmebex", new Font(Look.Face, 17f, FontStyle.Bold));
            }
            else
            {
                // GDI+ reads a bitmap's stream as long as the bitmap lives: keep a copy, the stream closes here.
                using var loaded = new Bitmap(artwork);
                var image = new Bitmap(loaded);
                int size = unit * 3 / 2;
                title = new PictureBox
                {
                    Image = image,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Size = new Size((int)(image.Width * ((float)size / image.Height)), size),
                    BackColor = Look.Back,
                };
            }
        }
        title.Location = new Point(unit / 4, (bar.Height - title.Height) / 2);

        _updateButton = Look.Button(L.T("업데이트", "Update", "アップデート"));
        _updateButton.Visible = false;
        _updateButton.Location = new Point(title.Right + unit / 2,
            (bar.Height - _updateButton.PreferredSize.Height) / 2);
        _updateButton.Click += (_, _) => Restart(false);
        bar.Controls.Add(_updateButton);
        Control settings = Look.IconButton("\uE713", L.T("설정", "Settings", "設定")); // ⚙
        settings.Location = new Point(bar.Width - settings.Width, (bar.Height - settings.Height) / 2);
        settings.Click += (_, _) => OpenSettings();

        bar.Controls.Add(title);
        bar.Controls.Add(settings);
        return bar;
    }

    private void OpenSettings()
    {
        if (_settings is not null && !_settings.IsDisposed)
        {
            _settings.Activate();
            return;
        }
        _settings = new SettingsWindow { Owner = this, StartPosition = FormStartPosition.CenterParent };
        _settings.Show(this);
    }

    private void BuildPinCard()
    {
        _sheet.Controls.Add(_pinTitle);
        _sheet.Controls.Add(_pinDigits);
        Controls.Add(_sheet);
    }

    /// <summary>
    /// Shows the pairing PIN while one is open, and clears it afterwards.
    /// </summary>
    private void ShowPin()
    {
        string? passkey = TabletPairing.Passkey;
        if (passkey is null)
        {
            if (_sheet.Visible)
            {
                _sheet.Visible = false;
                _sheet.BackgroundImage?.Dispose();
                _sheet.BackgroundImage = null;
            }
            return;
        }

        string spaced = passkey.Length == 6 ? $"{passkey[..3]} {passkey[3..]}" : passkey;
        if (_sheet.Visible && _pinDigits.Text == spaced) return;
        _pinDigits.Text = spaced;

        int unit = Look.Unit;
        Size area = ClientSize;

        var shot = new Bitmap(Math.Max(1, area.Width), Math.Max(1, area.Height));
        ControlPicture.Draw(_column, shot, new Rectangle(_column.Location, _column.Size));

        var card = new Rectangle(0, 0,
            Math.Max(_pinTitle.PreferredWidth, _pinDigits.PreferredWidth) + unit * 4,
            _pinTitle.PreferredHeight + _pinDigits.PreferredHeight + unit * 2);
        card.Offset((area.Width - card.Width) / 2, (area.Height - card.Height) / 2);

        using (Graphics pencil = Graphics.FromImage(shot))
        using (var dim = new SolidBrush(Color.FromArgb(Look.Dark ? 150 : 110, 12, 14, 20)))
        using (var fill = new SolidBrush(Look.Card))
        using (var round = new GraphicsPath())
        {
            pencil.FillRectangle(dim, 0, 0, shot.Width, shot.Height);
            pencil.SmoothingMode = SmoothingMode.AntiAlias;
            int r = unit;
            round.AddArc(card.Left, card.Top, r, r, 180, 90);
            round.AddArc(card.Right - r, card.Top, r, r, 270, 90);
            round.AddArc(card.Right - r, card.Bottom - r, r, r, 0, 90);
            round.AddArc(card.Left, card.Bottom - r, r, r, 90, 90);
            round.CloseFigure();
            pencil.FillPath(fill, round);
        }
        _sheet.BackgroundImage?.Dispose();
        _sheet.BackgroundImage = shot;

        _pinTitle.Location = new Point(
            card.Left + (card.Width - _pinTitle.PreferredWidth) / 2, card.Top + unit * 3 / 4);
        _pinDigits.Location = new Point(
            card.Left + (card.Width - _pinDigits.PreferredWidth) / 2, _pinTitle.Bottom + unit / 4);

        if (_sheet.Visible) return; // a digit changed, not the sheet too
        _sheet.Visible = true;      // one per PIN, not one per 0.4 seconds
        _sheet.BringToFront();
        ShowWindowAgain();
        TopMost = true;
        TopMost = false;
    }

    internal Bitmap? SheetPicture()
    {
        if (!_sheet.Visible) return null;
        var image = new Bitmap(_sheet.Width, _sheet.Height);
        ControlPicture.Draw(_sheet, image, new Rectangle(Point.Empty, _sheet.Size));
        return image;
    }

    private void ShowTrouble()
    {
        if (_fixing || DateTime.UtcNow - _troubleCheckedAt < TimeSpan.FromSeconds(5)) return;
        _troubleCheckedAt = DateTime.UtcNow;

        string? trouble = DriverInstall.Trouble();
        if (_trouble.Visible == (trouble != null) && _troubleText.Text == (trouble ?? "")) return;

        _troubleText.Text = trouble ?? "";
        _troubleFix.Location = new Point(_troubleText.Left, _troubleText.Bottom + Look.Unit / 3);
        _trouble.Visible = trouble is not null;
        Fit();
    }

    private void Fix()
    {
        _fixing = true;
        _troubleFix.Enabled = false;
        _troubleFix.Text = L.T("고치는 중…", "Fixing…", "修復中…");
        new Thread(() =>
        {
            bool? done = DriverInstall.Repair();
            if (done == true) FirewallPeers.Refresh();
            BeginInvoke(() =>
            {
                _fixing = false;
                _troubleFix.Enabled = true;
                _troubleFix.Text = L.T("고치기", "Fix", "修復");
                _troubleCheckedAt = DateTime.MinValue; // check again right away
                if (done == false)
                    MessageBox.Show(this,
                        L.T("고치지 못했어요. 계속 이러면 help@support.example 으로 알려 주세요.",
                            "Couldn't fix it. If this keeps happening, write to help@support.example.",
                            "修復できませんでした。問題が続く場合は help@support.example までお知らせください。"),
                        "Zenmebex");
                ShowTrouble();
            });
        })
        { IsBackground = true }.Start();
    }

    private void Tick()
    {
        bool connected = PairedDevice.AppConnected;
        string paired = PairedDevice.Names;
        string iPad = string.IsNullOrEmpty(paired) ? L.T("아이패드", "iPad", "iPad") : paired;

        string text = !connected
            ? L.T("아이패드에서 듀모니를 열어 주세요\n처음이면 [기기\u00A0찾기]로 이 노트북을 고르세요",
                  "Open Zenmebex on your iPad\nThe first time, tap [Find\u00A0device] and choose this PC",
                  "iPadでDumoniを開いてください\n初めての場合は [デバイスを探す] でこのPCを選んでください")
            : StreamServer.Streaming
                ? L.T("확장 화면을 쓰는 중", "Using the extended display", "拡張ディスプレイを使用中")
                : L.T(iPad + "와 연결됨", "Connected to " + iPad, iPad + " と接続中");
        if (_status.Text != text)
        {
            _status.Text = text;
            Fit();
        }
        _dot.ForeColor = connected ? Look.Ok : Look.Muted;
        ShowTrouble();
        _mascot.Away(PointerCrossing.OnTablet);
        if (!Sharing.ClipboardToTablet && !Sharing.ClipboardToLaptop) _mascot.Drop();

        if (connected && !Settings.EverConnected)
        {
            Settings.EverConnected = true;
            Settings.Dirty = true;
        }
        _unlinkedSince = connected ? null : _unlinkedSince ?? DateTime.UtcNow;
        bool longLost = _unlinkedSince is { } since && DateTime.UtcNow - since > TimeSpan.FromMinutes(1);
        _mascot.Want(StreamServer.Streaming ? DisplayResolution.Attached
            : Settings.MascotOnDesktop && Settings.EverConnected && !longLost,
            connected ? "default" : "oh",
            connected ? null : "NO\nSIGNAL");
        if (Settings.Dirty) Settings.Save();

        string caption = "Zenmebex — " + _statusText;
        if (caption.Length > 63) caption = caption[..63]; // the tray's limit
        if (Text != caption) { Text = caption; _tray.Text = caption; }

        ShowPin();

        bool busy = connected || StreamServer.Streaming;
        DateTime now = DateTime.UtcNow;
        if (busy) _lastBusy = now;

        // Offer the update only once there is a new one. While nobody is
        // looking, give it QuietFor to slip in on its own.
        string? staged = SelfUpdate.Ready;
        _updateItem.Visible = staged != null;
        if (_updateButton != null) _updateButton.Visible = staged != null;
        if (staged == null || _cannotRestart) return;

        bool atHand = Visible && WindowState != FormWindowState.Minimized
            || (_settings is { IsDisposed: false } settings && settings.Visible);
        if (!busy && !atHand && now - _lastBusy >= SelfUpdate.QuietFor) Restart(quiet: true);
    }

    internal void BlinkMascot()
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(() => _mascot.BlinkNow()); } catch (InvalidOperationException) { }
    }

    internal void TipSlowWifi()
    {
        if (_toldSlowWifi || IsDisposed) return;
        _toldSlowWifi = true;
        try
        {
            BeginInvoke(() => Balloon(
                L.T("일반 와이파이로 확장 화면 사용 중", "Extended display on regular Wi-Fi", "通常のWi-Fiで拡張ディスプレイを使用中"),
                L.T("5G 와이파이를 사용하면 더욱 부드러운 화면을 이용할 수 있습니다.",
                    "Use 5G Wi-Fi for a smoother display.",
                    "5GのWi-Fiを使うと、より滑らかな画面になります。"),
                () => { }));
        }
        catch (InvalidOperationException) { }
    }

    internal void OfferUpdate()
    {
        if (SelfUpdate.Ready == null || _toldUpdate || IsDisposed) return;
        try
        {
            BeginInvoke(() =>
            {
                if (SelfUpdate.Ready == null || _cannotRestart) return;
                if (DateTime.UtcNow - _offeredAt < TimeSpan.FromMinutes(10)) return;
                _offeredAt = DateTime.UtcNow;
                Balloon(L.T("새 Dumoni가 있습니다", "A new Zenmebex is available", "新しいDumoniがあります"),
                    L.T("여기를 누르면 업데이트합니다. 몇 초 끊겼다가 다시 연결됩니다.",
                        "Click here to update. It reconnects after a few seconds.",
                        "ここをクリックすると更新します。数秒後に再接続されます。"),
                    () => Restart(false));
            });
        }
        catch (InvalidOperationException) { }
    }

    private DateTime _offeredAt = DateTime.MinValue;
    private bool _toldSlowWifi;

    /// <summary>
    /// Starts the new agent and quits. If it cannot be started, no further
    /// restart is tried.
    /// </summary>
    internal void Restart(bool quiet)
    {
        if (_exiting || SelfUpdate.Ready == null) return;
        if (!SelfUpdate.Relaunch(quiet)) { _cannotRestart = true; return; }
        Quit();
    }

    /// <summary>Brings the new agent up now and shuts this one down.</summary>
    internal void RestartNow()
    {
        if (SelfUpdate.Relaunch(quiet: false)) Quit();
    }

    private void Quit()
    {
        _exiting = true;
        Close();
    }

    private void TellAboutTrayOnce()
    {
        if (Settings.ToldAboutTray) return;
        Settings.ToldAboutTray = true;
        Settings.Dirty = true;
        Balloon(L.T("듀모니는 계속 실행 중입니다", "Zenmebex is still running", "Dumoniは実行中です"),
            L.T("창을 닫아도 아이패드와 연결됩니다. ", "Closing the window keeps your iPad connected. ",
                "ウィンドウを閉じてもiPadとの接続は続きます。")
            + (_mascot.Visible
                ? L.T("바탕화면의 듀모니를 누르면 다시 열립니다.", "Click Zenmebex on the desktop to open it again.",
                    "デスクトップのDumoniをクリックすると再び開きます。")
                : L.T("작업 표시줄 오른쪽 ^ 안의 듀모니 아이콘을 누르면 다시 열립니다.",
                    "Click the Zenmebex icon under ^ at the right of the taskbar to open it again.",
                    "タスクバー右側の ^ の中にあるDumoniアイコンをクリックすると再び開きます。")),
            ShowWindowAgain);
    }

    private void Balloon(string title, string text, Action onClick)
    {
        if (!_tray.Visible) return;
        _onBalloon = onClick;
        _tray.ShowBalloonTip(8000, title, text, ToolTipIcon.None);
    }

    protected override void SetVisibleCore(bool value)
    {
        if (_startHidden)
        {
            _startHidden = false;
            if (!IsHandleCreated) CreateHandle();
            value = false;
        }
        base.SetVisibleCore(value);
    }

    private void ShowWindowAgain()
    {
        base.Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }
}
