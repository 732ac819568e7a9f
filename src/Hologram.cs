/*
 * Turns a 0..1 progress value into animation values for a vanishing tile and paints a light beam
 * over it. The tuning numbers are read once from the embedded pip-tile.json "holo" section. Each
 * lookup falls back to a built-in default when the resource or key is absent. SelfTest checks the
 * ends of the curve and that size never grows.
 */
using System;
using System.Drawing;
using System.Text.Json;

/// <summary>
/// 사라지는 타일의 홀로그램 효과 — 크기·투명도·흐름·점선·잔상 값과 빛줄기 그리기.
/// 시간·세기는 pip-tile.json(holo)에서만 온다.
/// </summary>
static class Hologram
{
    static readonly JsonElement Numbers = Load();

    static JsonElement Load()
    {
        using var stream = typeof(Hologram).Assembly.GetManifestResourceStream("pip-tile.json");
        if (stream == null) return default;
        using var doc = JsonDocument.Parse(stream);
        // Clone keeps the element usable after the document is disposed. A missing section, like a
        // missing resource, yields an Undefined element.
        return doc.RootElement.TryGetProperty("holo", out var h) ? h.Clone() : default;
    }

    static double Num(string key, double fallback) =>
        Numbers.ValueKind == JsonValueKind.Object && Numbers.TryGetProperty(key, out var v)
            ? v.GetDouble()
            : fallback;

    /// <summary>효과의 재생 시간(밀리초).</summary>
    public static double Ms => Num("ms", 380);

    public static (float size, float alpha, float drift, float dashed, float ghost) At(double gone)
    {
        double u = Math.Clamp(gone, 0, 1);
        // Cubic ease-in-out: u=0.25 gives 4·0.25³=0.0625, and u=0.75 gives 1−0.5³/2=0.9375.
        double at = u < 0.5 ? 4 * u * u * u : 1 - Math.Pow(-2 * u + 2, 3) / 2;
        double ghostFrom = Num("ghostFrom", 0.75);
        return (
            size:   (float)(1 - at),
            alpha:  (float)(1 - Num("fade", 0.4) * at),
            drift:  (float)(Num("drift", 0.07) * at),
            dashed: (float)Math.Sin(Math.PI * at),
            ghost:  (float)Math.Clamp((u - ghostFrom) / Math.Max(0.01, 1 - ghostFrom), 0, 1)
        );
    }

    public static void Beam(Graphics g, float x, RectangleF figure, float strength)
    {
        if (strength <= 0.01f) return;

        float top = figure.Y - figure.Height * 0.03f;
        float height = figure.Height * 1.06f;
        float width = figure.Height * 0.085f;
        float core = Math.Max(1.5f, figure.Height * 0.02f);

        // The wide translucent glow goes first, then the narrow white core over it. Both alphas
        // scale with strength.
        using (var glow = new SolidBrush(Color.FromArgb((int)(70 * strength), 150, 205, 255)))
            g.FillRectangle(glow, x - width / 2, top, width, height);
        using (var line = new SolidBrush(Color.FromArgb((int)(230 * strength), 255, 255, 255)))
            g.FillRectangle(line, x - core / 2, top, core, height);
    }

    public static void SelfTest()
    {
        var stand = At(0);
        var gone = At(1);

        if (Math.Abs(stand.size - 1) > 0.001 || stand.dashed > 0.001 || stand.ghost > 0.001)
            throw new Exception($"서 있을 때 홀로그램이 걸려 있다: {stand}");
        if (gone.size > 0.001 || gone.dashed > 0.001 || Math.Abs(gone.ghost - 1) > 0.001)
            throw new Exception($"다 넘어갔는데 남아 있다: {gone}");
        if (At(0.5).ghost > 0)
            throw new Exception("반쯤 남아 있는데 점선이 돋았다 — 둘이 겹쳐 보인다");

        // Prev starts above any size, so the first sample passes.
        float prev = 2;
        for (double u = 0; u <= 1.0001; u += 0.05)
        {
            float s = At(u).size;
            if (s > prev + 0.0001) throw new Exception($"남은 폭이 다시 늘었다(u={u:F2})");
            prev = s;
        }

        Console.WriteLine($"hologram: ok, {Ms}ms");
    }
}
