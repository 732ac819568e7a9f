/*
 * Shows a one-time message about fixed problems on the first run after an update, but not after a
 * fresh install. The shown marker is compared with Id and stored in Settings before anything is
 * shown, so the message appears at most once even if the window is never seen. The message box
 * waits for a short timer, so it appears after startup.
 */
using System.Windows.Forms;

// 업데이트 뒤 처음 켤 때 한 번만 고친 내용을 알린다 새로 설치한 사용자에게는 띄우지 않는다
internal static class UpdateNotice
{
    private const string Id = "1.0.20";

    public static void ShowOnce()
    {
        if (Settings.NoticeSeen == Id)
        {
            return;
        }

        // The marker is stored before the Existed check, so a new install also records it and
        // never sees this message later.
        Settings.NoticeSeen = Id;
        Settings.Dirty = true;

        if (!Settings.Existed)
        {
            return;
        }

        // A one-shot delay: the handler stops and disposes the timer on its first tick, so the box
        // appears 2500 ms after ShowOnce and only once.
        var wait = new System.Windows.Forms.Timer { Interval = 2500 };
        wait.Tick += (_, _) =>
        {
            wait.Stop();
            wait.Dispose();

            MessageBox.Show(
                Body(),
                L.T(
                    "듀모니가 업데이트됐습니다",
                    "Zenmebex has been updated",
                    "Dumoniがアップデートされました"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1,
                MessageBoxOptions.DefaultDesktopOnly);
        };
        wait.Start();
    }

    /// <summary>
    /// Passes the same message to L.T in Korean, English and Japanese, in that order, matching the
    /// title strings above.
    /// </summary>
    private static string Body() => L.T(
        "이번 업데이트에서 고친 문제입니다.\n\n"
            + "• 블루투스로는 연결됐는데 아이패드 앱에 \"페어링이 되지 않았습니다\"가 뜨던 문제\n"
            + "• 확장 화면을 켜면 검은 화면이 나온 뒤 끊기던 문제\n\n"
            + "연결이 되지 않았던 분은 한 번만 아래처럼 다시 연결해 주세요.\n"
            + "1. 아이패드: 설정 → Bluetooth → 이 노트북 옆 ⓘ → 이 기기 지우기\n"
            + "2. 노트북: 설정 → Bluetooth 및 장치에 아이패드가 있으면 제거\n"
            + "3. 아이패드의 syvera 앱에서 [기기 찾기]로 다시 연결\n\n"
            + "이미 잘 쓰고 계셨다면 아무것도 하지 않으셔도 됩니다.",
        "This update fixes the following problems.\n\n"
            + "• The iPad app showed \"Pairing failed\" even though Bluetooth was connected\n"
            + "• The extended display went black and disconnected right after starting\n\n"
            + "If you couldn't connect before, please connect again once as follows.\n"
            + "1. iPad: Settings → Bluetooth → ⓘ next to this PC → Forget This Device\n"
            + "2. PC: Settings → Bluetooth & devices → remove the iPad if it is listed\n"
            + "3. In the Zenmebex app on your iPad, connect again with [Find device]\n\n"
            + "If everything was already working, there is nothing you need to do.",
        "今回のアップデートで次の問題を修正しました。\n\n"
            + "• Bluetoothは接続されているのに、iPadアプリに「ペアリングされていません」と表示される問題\n"
            + "• 画面拡張を開始すると黒い画面のあと切断される問題\n\n"
            + "接続できなかった方は、一度だけ次の手順で接続し直してください。\n"
            + "1. iPad：設定 → Bluetooth → このPCの横の ⓘ → このデバイスの登録を解除\n"
            + "2. PC：設定 → Bluetoothとデバイス にiPadがあれば削除\n"
            + "3. iPadのDumoniアプリで［デバイスを探す］から接続し直す\n\n"
            + "すでに問題なくお使いの場合は、何もする必要はありません。");
}
