/// 컨트롤 하나를 안에 든 컨트롤까지 그림으로 옮긴다.
/// Windows 의 DrawToBitmap 은 안의 컨트롤도 그리지만(WM_PRINT), Mono 의 것은 그 컨트롤만 그려서
/// 창 그림이 빈 바탕으로 나왔다. 그래서 안의 것을 뒤에서 앞으로 제자리에 덧그린다 —
/// Windows 에서는 같은 그림을 한 번 더 그릴 뿐이다.
internal static class ControlPicture
{
    public static void Draw(Control control, Bitmap bitmap, Rectangle target)
    {
        // 제 그림에 따로 그려 제자리에 붙인다. Mono 의 TextRenderer 는 옮겨 그리는 Graphics 에서
        // 글자를 한 번 더 옮겨 잘라 버린다(Segments 의 글자가 빠졌다).
        using (var own = new Bitmap(Math.Max(1, target.Width), Math.Max(1, target.Height)))
        using (Graphics pencil = Graphics.FromImage(bitmap))
        {
            control.DrawToBitmap(own, new Rectangle(Point.Empty, own.Size));
            pencil.DrawImage(own, new Rectangle(target.Location, own.Size));
        }
        // 창이면 안의 것은 제목 표시줄·테두리 안쪽(클라이언트 영역)부터 놓인다.
        Point client = control is Form ? control.PointToScreen(Point.Empty) - (Size)control.Location : Point.Empty;
        for (int i = control.Controls.Count - 1; i >= 0; i--) // 맨 뒤(마지막)부터
        {
            Control inner = control.Controls[i];
            if (inner.Visible && inner.Width > 0 && inner.Height > 0)
                Draw(inner, bitmap, new Rectangle(target.X + client.X + inner.Left, target.Y + client.Y + inner.Top, inner.Width, inner.Height));
        }
    }
}
