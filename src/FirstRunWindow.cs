/// 처음 켰을 때(설정 파일이 아직 없을 때) 한 번 뜨는 안내 창.
/// 아이패드에서 무엇을 하면 되는지, 아이패드 목록에서 고를 이 노트북의 이름, 창을 닫아도 트레이에서 돈다는 것.
internal sealed class FirstRunWindow : Form
{
    public FirstRunWindow()
    {
        Text = "Zenmebex";
        BackColor = Look.Back;
        ForeColor = Look.Ink;
        Font = Look.Body;
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;

        int unit = Look.Unit;
        var column = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(unit * 5 / 4, unit, unit * 5 / 4, unit),
            BackColor = Look.Back,
        };

        var title = Look.Text(L.T("듀모니에 오신 것을 환영합니다", "Welcome to Zenmebex", "Dumoniへようこそ"),
            new Font(Look.Face, 15f, FontStyle.Bold));
        title.Margin = new Padding(unit / 4, 0, 0, unit / 2);
        column.Controls.Add(title);
        column.Controls.Add(Look.Caption(L.T(
            "아이패드를 이 노트북의 확장 화면, 클립보드, 키보드·마우스로 씁니다.",
            "Use your iPad as this PC's extended display, clipboard, and keyboard and mouse.",
            "iPadをこのPCの拡張ディスプレイ、クリップボード、キーボード・マウスとして使えます。")));

        column.Controls.Add(Look.Section(L.T("시작하기", "Getting started", "はじめに")));
        column.Controls.Add(Look.Group(
            Look.Row("1   " + L.T("아이패드에서 듀모니 앱을 엽니다", "Open the Zenmebex app on your iPad",
                "iPadでDumoniアプリを開きます"), null),
            Look.Row("2   " + L.T("[기기\u00A0찾기]를 누르고 이 노트북을 고릅니다", "Tap [Find\u00A0device] and choose this PC",
                "[デバイスを探す] をタップしてこのPCを選びます"), null),
            Look.Row("3   " + L.T("이 노트북에 뜨는 페어링 번호를 넣습니다", "Enter the pairing code shown on this PC",
                "このPCに表示されるペアリングコードを入力します"), null)));
        column.Controls.Add(Look.Group(
            Look.Row(L.T("이 노트북의 이름", "This PC's name", "このPCの名前"),
                Look.Text(Environment.MachineName, Look.Body, Look.Muted))));
        column.Controls.Add(Look.Caption(L.T(
            "창을 닫아도 듀모니는 작업 표시줄 오른쪽 ^ 안에서 계속 실행됩니다.",
            "Closing the window keeps Zenmebex running under ^ at the right of the taskbar.",
            "ウィンドウを閉じても、Dumoniはタスクバー右側の ^ の中で実行を続けます。")));

        var start = Look.Button(L.T("시작하기", "Get started", "はじめる"));
        start.Margin = new Padding(unit / 2, unit / 4, 0, 0);
        start.Click += (_, _) => Close();
        column.Controls.Add(start);
        AcceptButton = start;

        Controls.Add(column);
        column.PerformLayout();
        ClientSize = column.PreferredSize;
        Shown += (_, _) => Console.WriteLine("[firstrun] 처음 켤 때의 안내 창을 띄웠다");
    }
}
