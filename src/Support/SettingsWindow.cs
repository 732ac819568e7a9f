/*
 * Builds the settings form as one top-down column of grouped rows, with each control wired to
 * shared static state in Settings, TabletPairing and SelfUpdate. A 400 ms timer runs Tick. Tick
 * re-reads update and Bluetooth state, rebuilds the device list only when the set of found ids
 * changes, queries existing pairings at most every four seconds, and saves settings marked dirty.
 * Fit sizes the window to the column within the screen and runs again whenever visible rows or
 * status texts change. Restarting goes through the owning MainWindow when there is one.
 */
using System.Diagnostics;

/// 설정 창. 언어와 자동 시작, 블루투스 연결, 지원 안내, 버전과 업데이트를 묶어 보여 준다.
/// 작업 표시줄에는 들어가지 않는다.
internal sealed class SettingsWindow : Form
{
    private readonly FlowLayoutPanel _column;
    /// <summary>
    /// The row with the device list and the Connect button; Tick shows it only while a scan runs or
    /// devices are listed.
    /// </summary>
    private readonly Control _found;
    private readonly Button _scan = Look.Button(L.T("찾기", "Find", "探す"));
    private readonly ComboBox _tablets = new();
    private readonly Button _pair = Look.Button(L.T("연결", "Connect", "接続"));
    private readonly Button _forget = Look.Button(L.T("아이패드 페어링 지우기", "Remove iPad pairing", "iPadのペアリングを削除"));
    private readonly Label _pairState = Look.Caption("");
    private readonly Label _link = Look.Caption("");
    private readonly Label _update = Look.Text(SelfUpdate.State, Look.Body, Look.Muted);
    /// <summary>
    /// Started at construction, so the first pairing query happens on the first Tick after more
    /// than 4000 ms.
    /// </summary>
    private readonly Stopwatch _pairedCheck = Stopwatch.StartNew();
    /// <summary>
    /// A WinForms timer raises Tick on the UI thread, so Tick can touch controls directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 400 };

    public SettingsWindow()
    {
        Text = L.T("설정", "Settings", "設定");
        BackColor = Look.Back;
        ForeColor = Look.Ink;
        Font = Look.Body;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;

        // Margins come from Look.Unit with integer division; if Unit were 16, the sides get 20,
        // the top 16 and the bottom 8.
        int pad = Look.Unit;
        _column = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(pad * 5 / 4, pad, pad * 5 / 4, pad / 2),
            BackColor = Look.Back,
        };

        // 윈도우를 켤 때 듀모니도 켜기 / 언어
        var autostart = new Toggle { On = Settings.AutoStart };
        // Marks the settings dirty so the next Tick saves them, and applies the autostart choice
        // to the system right away.
        autostart.Changed += on =>
        {
            Settings.AutoStart = on;
            Settings.Dirty = true;
            Setup.SyncAutoStart(on);
        };
        // Index 0 is Auto; the order must match the numbers that L reads from Settings.Language.
        var language = new Segments([L.T("자동", "Auto", "自動"), "한국어", "English", "日本語"])
        {
            Index = Settings.Language,
        };
        // 언어를 바꾸면 저장하고 그 자리에서 다시 시작한다.
        language.Changed += index =>
        {
            // Saved here rather than through Dirty and Tick, because the restart follows at once.
            Settings.Language = index;
            Settings.Save();
            (Owner as MainWindow)?.RestartNow();
        };

        _column.Controls.Add(Look.Group(new[]
        {
            Look.Row(L.T("언어", "Language", "言語"), language),
            Look.Row(L.T("윈도우를 켜면 듀모니도 켜기", "Start Zenmebex with Windows",
                "Windowsの起動時にDumoniも起動"), autostart),
        }));
        _column.Controls.Add(Look.Caption(
            L.T("언어를 바꾸면 듀모니가 다시 켜집니다.", "Zenmebex restarts when you change the language.",
                "言語を変更するとDumoniが再起動します。")));

        // 블루투스
        _column.Controls.Add(Look.Section(L.T("블루투스 직접 연결", "Connect over Bluetooth",
            "Bluetoothで直接接続")));
        _scan.Click += (_, _) =>
        {
            // One button starts and stops scanning; Tick updates its label, so the label can lag
            // by up to 400 ms.
            if (TabletPairing.Scanning) TabletPairing.Stop(); else TabletPairing.Start();
        };
        _column.Controls.Add(Look.Group(new[]
        {
            Look.Row(L.T("아이패드 찾기", "Find iPad", "iPadを探す"), _scan),
        }));

        _tablets.DropDownStyle = ComboBoxStyle.DropDownList;
        _tablets.FlatStyle = FlatStyle.Flat;
        _tablets.BackColor = Look.Card;
        _tablets.ForeColor = Look.Ink;
        _tablets.Font = Look.Body;
        // The list is six units narrower than the window width, which leaves room for the Connect
        // button on the same row.
        _tablets.Width = Look.Width - pad * 6;
        _pair.Click += async (_, _) =>
        {
            // With no selection nothing happens; the button stays disabled while pairing is
            // awaited, so it can't start a second attempt.
            if (_tablets.SelectedItem is not TabletChoice choice) return;
            _pair.Enabled = false;
            await TabletPairing.PairAsync(choice.Id);
            _pair.Enabled = true;
        };
        // 기기를 아직 못 찾았을 때는 이 줄을 숨긴다.
        _found = Look.Group(new[] { Look.Row(_tablets, _pair) });
        _found.Visible = false;
        _column.Controls.Add(_found);

        _forget.Visible = false;
        _forget.Margin = new Padding(pad / 2, 0, 0, pad / 4);
        _forget.Click += async (_, _) =>
        {
            _forget.Enabled = false;
            // Removes each pairing from the query one at a time; the button hides itself only
            // after the next four-second poll finds none.
            foreach (var (address, _) in await TabletPairing.PairedTabletsAsync())
                await TabletPairing.UnpairAsync(address);
            _forget.Enabled = true;
        };
        _column.Controls.Add(_forget);
        _column.Controls.Add(_pairState);

        // 지원
        _column.Controls.Add(Look.Section(L.T("지원", "Support", "サポート")));
        _column.Controls.Add(Look.Group(new[]
        {
            Look.ActionRow(L.T("문의하기", "Contact us", "お問い合わせ"),
                () => Open("mailto:help@zenmebex.app"), "help@zenmebex.app"),
            Look.ActionRow(L.T("기록 폴더 열기", "Open log folder", "ログフォルダーを開く"),
                () => Open(Path.GetDirectoryName(FileLog.Path)!)),
            Look.ActionRow(L.T("이용약관", "Terms of Use", "利用規約"),
                () => Open(L.T("https://zenmebex.app/terms", "https://zenmebex.app/en/terms",
                    "https://zenmebex.app/ja/terms"))),
            Look.ActionRow(L.T("개인정보 처리방침", "Privacy Policy", "プライバシーポリシー"),
                () => Open(L.T("https://zenmebex.app/privacy", "https://zenmebex.app/en/privacy",
                    "https://zenmebex.app/ja/privacy"))),
        }));
        _column.Controls.Add(Look.Caption(
            L.T("문의할 때 agent.log 를 첨부해 주세요.", "Please attach agent.log when you contact us.",
                "お問い合わせの際は agent.log を添付してください。")));

        // 버전·업데이트는 창 맨 아래에서 조용히 묶는다.
        _update.Click += (_, _) => (Owner as MainWindow)?.Restart(false);
        _column.Controls.Add(Look.Section("Zenmebex"));
        _column.Controls.Add(Look.Group(new[]
        {
            Look.Row(L.T("버전", "Version", "バージョン"), Look.Text(SelfUpdate.Version, Look.Body, Look.Muted)),
            Look.Row(L.T("업데이트", "Updates", "アップデート"), _update),
            Look.ActionRow(L.T("듀모니 삭제…", "Uninstall Zenmebex…", "Dumoniをアンインストール…"),
                Uninstall, null, false, Look.Bad),
        }));
        _column.Controls.Add(Look.Caption($"Zenmebex {SelfUpdate.Version} · {FileLog.Build}"));

        Controls.Add(_column);
        Tick();
        Fit();
        // 창 위치는 작업 영역 안에서 정한다.
        Shown += (_, _) =>
        {
            var area = Screen.FromControl(this).WorkingArea;
            // Math.Max keeps the upper bound from falling below the lower one; for an area from 0
            // to 1920, a width of 500 clamps x to 0..1420, and a width of 2000 gives a bound of 0,
            // so x becomes 0.
            Location = new Point(Math.Clamp(Left, area.Left, Math.Max(area.Left, area.Right - Width)),
                Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - Height)));
        };
        _refresh.Tick += (_, _) => Tick();
        _refresh.Start();
        FormClosed += (_, _) => _refresh.Dispose();
    }

    /// 스크롤을 끄고 창을 본체 크기에 맞춰 편다.
    internal void Unfold()
    {
        // Sizes the client area to the whole column even when that exceeds the screen; DoEvents
        // then handles pending resize and paint messages before returning.
        AutoScroll = false;
        ClientSize = _column.PreferredSize;
        Application.DoEvents();
    }

    /// 화면 밖으로 나가지 않게 맞춘다 — 목록이 늘 때마다.
    /// 가로는 버튼이 잘리지 않게, 세로는 한 화면에 다 들어가게.
    /// 넘치면 본체가 스크롤된다(AutoScroll).
    private void Fit()
    {
        // Layout runs first so PreferredSize reflects the rows that are visible now.
        _column.PerformLayout();
        var wanted = _column.PreferredSize;
        // Uses the screen under the cursor, not the screen the window is on.
        var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
        // 세로는 여유분(제목표시줄 + 가장자리)을 빼고 맞춘다.
        const int vertical = 60;
        // For a working area 1040 high and a Unit of 16: (1040 − 60) × 9 / 10 = 882, and 16 × 34 =
        // 544, so max is 544; a column 700 high then scrolls, and the width gains a scrollbar.
        int max = Math.Min((screen.Height - vertical) * 9 / 10, Look.Unit * 34);
        bool overflow = wanted.Height > max;
        AutoScroll = overflow;
        ClientSize = new Size(
            wanted.Width + (overflow ? SystemInformation.VerticalScrollBarWidth : 0),
            Math.Min(wanted.Height, max));
    }

    /// 주소나 폴더를 셸로 연다. 못 열면 그 사정을 콘솔에 남긴다.
    private static void Open(string target)
    {
        try
        {
            // Shell execution lets web links, mail links and folders open in their associated
            // handlers.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            Console.WriteLine($"[settings] 열지 못했다 {target}: {error.Message}");
        }
    }

    /// 확인을 받고 삭제한다. 삭제가 끝나면 앱을 닫는다.
    private void Uninstall()
    {
        // The second button (Cancel) is the default, so pressing Enter does not uninstall.
        var ok = MessageBox.Show(this, L.T("이 컴퓨터에서 듀모니를 삭제합니다. 설정은 남아 다시 설치하면 그대로 이어집니다.", "Zenmebex will be removed from this PC. Your settings are kept and come back if you install it again.", "このPCからDumoniを削除します。設定は残るので、再インストールするとそのまま引き継がれます。"),
            L.T("듀모니 삭제", "Uninstall Zenmebex", "Dumoniをアンインストール"), MessageBoxButtons.OKCancel,
            MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (ok != DialogResult.OK) return;
        // A nonzero result from Setup.Uninstall leaves the app running.
        if (Setup.Uninstall() != 0) return;
        // 떠 있는 창들을 모두 닫는다.
        Application.Exit();
    }

    private void Tick()
    {
        // 받아진 업데이트가 있으면 업데이트 칸이 그것을 알리고(누르면 다시 시작),
        // 없으면 업데이트 상태를 보인다.
        string ready = SelfUpdate.Ready;
        // ready holds the downloaded version text; null means nothing is waiting.
        string updateText = ready is not null
            ? L.T($"{ready} 받음 · 다시 켜서 적용 ›", $"{ready} downloaded · restart to apply ›", $"{ready} をダウンロード済み · 再起動して適用 ›")
            : SelfUpdate.State;
        // The label is touched only when its text differs, so the 400 ms timer does not force a
        // new layout each time.
        if (_update.Text != updateText)
        {
            _update.Text = updateText;
            _update.ForeColor = ready is null ? Look.Muted : Look.Accent;
            _update.Cursor = ready is null ? Cursors.Default : Cursors.Hand;
            _update.Parent?.PerformLayout();
        }

        // 이 묶음에 지금 띄우는 글만 본다 — 바뀌었을 때만 크기를 다시 맞춘다.
        var before = (_found.Visible, _forget.Visible, _pairState.Text, _link.Text);
        _scan.Text = TabletPairing.Scanning ? L.T("멈추기", "Stop", "停止") : L.T("찾기", "Find", "探す");
        _pairState.Text = TabletPairing.Status;
        RefreshTablets();
        // 찾은 기기가 있거나 찾는 중일 때만 고르기/연결 줄. 없을 때는 접어 둔다(빈 공간 제거).
        _found.Visible = TabletPairing.Scanning || _tablets.Items.Count > 0;
        // 페어링 지우기 단추는 페어링이 하나라도 있을 때만 보인다.
        // 페어링 조회는 4초에 한 번만 한다.
        if (_pairedCheck.ElapsedMilliseconds > 4000)
        {
            _pairedCheck.Restart();
            // The continuation runs off the UI thread, so it checks IsDisposed and marshals
            // through BeginInvoke; a failed or cancelled query leaves the button as it is.
            TabletPairing.PairedTabletsAsync().ContinueWith(task =>
            {
                if (!task.IsCompletedSuccessfully || IsDisposed) return;
                bool any = task.Result.Count > 0;
                // 다음 Tick 의 before 는 이미 바뀐 값을 보므로, 바뀌면 여기서 크기를 맞춘다.
                BeginInvoke(() => { if (_forget.Visible != any) { _forget.Visible = any; Fit(); } });
            });
        }
        // 바뀐 설정은 여기서 저장한다.
        if (Settings.Dirty) Settings.Save();

        if (before != (_found.Visible, _forget.Visible, _pairState.Text, _link.Text)) Fit();
    }

    /// 찾은 아이패드 한 대 — 목록에는 이름을 보이고, 연결에는 Id(블루투스 주소)를 쓴다.
    private sealed record TabletChoice(string Id, string Name)
    {
        /// <summary>
        /// The combo box shows ToString, so the list displays names while Id stays hidden.
        /// </summary>
        public override string ToString() => Name;
    }

    private void RefreshTablets()
    {
        var found = TabletPairing.Found;
        // Only the sets of ids are compared: found [B, A] against listed {A, B} counts as equal,
        // and a renamed device with the same id does not change the list.
        var ids = _tablets.Items.Cast<TabletChoice>().Select(c => c.Id).ToHashSet();
        if (ids.SetEquals(found.Select(f => f.Id))) return;
        // The selection is kept by id across the rebuild; otherwise the first item is chosen, and
        // an empty result leaves no selection.
        var keep = (_tablets.SelectedItem as TabletChoice)?.Id;
        _tablets.Items.Clear();
        foreach (var (id, name) in found) _tablets.Items.Add(new TabletChoice(id, name));
        var kept = _tablets.Items.Cast<TabletChoice>().FirstOrDefault(c => c.Id == keep);
        if (kept != null) _tablets.SelectedItem = kept;
        else if (_tablets.Items.Count > 0) _tablets.SelectedIndex = 0;
    }
}
