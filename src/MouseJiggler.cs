/*
 * Moves the cursor around a 10-pixel grid near (x, y) every 30 ms until the token is cancelled.
 */
using System.Runtime.InteropServices;

static class MouseJiggler
{
    [DllImport("user32.dll")]
    static extern bool SetCursorPos(int x, int y);

    // 시험용: 커서를 30ms마다 옮긴다.
    public static async Task JiggleAsync(int x, int y, CancellationToken token)
    {
        var i = 0;
        while (!token.IsCancellationRequested)
        {
            SetCursorPos(x + (i % 20) * 10, y + (i % 10) * 10);
            i++;
            // Swallows the cancellation, so the loop ends at its own check.
            await Task.Delay(30, token).ContinueWith(_ => { }, TaskScheduler.Default);
        }
    }
}
