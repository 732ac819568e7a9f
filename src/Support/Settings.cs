using System.Text.Json;

/// 사용자 설정. LocalApplicationData/Zenmebex/settings.json 에 둔다(--reset 이 지운다).
/// 바꾼 쪽은 Dirty 를 세우고, 창의 타이머가 Save 한다.
/// 아이패드 위치·감도·단축키 방식(PointerCrossing, KeyboardSharing)도 여기에 함께 남긴다.
internal static class Settings
{
    internal static string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmebex", "settings.json");

    public static volatile bool Dirty;
    /// Load 할 때 설정 파일이 있었다 — 처음 설치가 아니다.
    public static bool Existed { get; private set; }

    public static bool AutoStart { get; set; } = true;
    /// 0 자동, 1 한국어, 2 English, 3 日本語
    public static int Language { get; set; }
    public static bool MascotOnDesktop { get; set; } = true;
    /// 0 상, 1 중, 2 하
    public static int MascotSize { get; set; }
    public static bool EverConnected { get; set; }
    public static bool ToldAboutTray { get; set; }
    public static string? NoticeSeen { get; set; }
    public static int BeaconId { get; set; }
    public static bool BeaconPairs { get; set; }
    public static bool BeaconFlip { get; set; }

    /// 파일에 적히는 모양. 처음 값은 지금 값이라, 파일에 없는 항목은 그대로 남는다.
    private sealed class Saved
    {
        public bool AutoStart { get; set; } = Settings.AutoStart;
        public int Language { get; set; } = Settings.Language;
        public bool MascotOnDesktop { get; set; } = Settings.MascotOnDesktop;
        public int MascotSize { get; set; } = Settings.MascotSize;
        public bool EverConnected { get; set; } = Settings.EverConnected;
        public bool ToldAboutTray { get; set; } = Settings.ToldAboutTray;
        public string? NoticeSeen { get; set; } = Settings.NoticeSeen;
        public int BeaconId { get; set; } = Settings.BeaconId;
        public bool BeaconPairs { get; set; } = Settings.BeaconPairs;
        public bool BeaconFlip { get; set; } = Settings.BeaconFlip;
        public bool TabletOnLeft { get; set; } = PointerCrossing.TabletOnLeft;
        public int SensitivityPercent { get; set; } = PointerCrossing.SensitivityPercent;
        public bool WindowsKeys { get; set; } = KeyboardSharing.WindowsKeys;
    }

    public static void Load()
    {
        Existed = File.Exists(FilePath);
        if (!Existed) return;
        Saved s;
        try { s = JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath)) ?? new Saved(); }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            Console.WriteLine($"[settings] 설정 파일을 못 읽어 기본값으로 돈다: {ex.Message}");
            return;
        }
        Apply(s);
    }

    private static void Apply(Saved s)
    {
        AutoStart = s.AutoStart;
        Language = s.Language;
        MascotOnDesktop = s.MascotOnDesktop;
        MascotSize = s.MascotSize;
        EverConnected = s.EverConnected;
        ToldAboutTray = s.ToldAboutTray;
        NoticeSeen = s.NoticeSeen;
        BeaconId = s.BeaconId;
        BeaconPairs = s.BeaconPairs;
        BeaconFlip = s.BeaconFlip;
        PointerCrossing.TabletOnLeft = s.TabletOnLeft;
        PointerCrossing.SensitivityPercent = s.SensitivityPercent;
        KeyboardSharing.WindowsKeys = s.WindowsKeys;
    }

    public static void Save()
    {
        // 쓰는 사이에 다시 세운 Dirty 는 다음 저장으로 넘긴다.
        Dirty = false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new Saved(), new JsonSerializerOptions { WriteIndented = true }));
            if (File.Exists(FilePath)) File.Replace(temp, FilePath, null);
            else File.Move(temp, FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"[settings] 저장하지 못했다: {ex.Message}");
            Dirty = true;   // 다음 저장이 다시 해 본다
        }
    }

    public static void SelfTest()
    {
        var real = FilePath;
        var before = JsonSerializer.Serialize(new Saved());
        var dir = Path.Combine(Path.GetTempPath(), "zenmebex-settings-" + Guid.NewGuid().ToString("N"));
        FilePath = Path.Combine(dir, "settings.json");
        try
        {
            Load();
            if (Existed) throw new Exception("settings: 파일이 없는데 있었다고 한다");

            // 한 바퀴: 바꾸고 저장하고, 다른 값으로 흐트러뜨린 뒤 읽으면 저장한 값이 돌아온다.
            AutoStart = false; Language = 3; MascotOnDesktop = false; MascotSize = 2; EverConnected = true;
            ToldAboutTray = true; NoticeSeen = "9.9.9"; BeaconId = 0x307C1234; BeaconPairs = true; BeaconFlip = true;
            PointerCrossing.TabletOnLeft = true; PointerCrossing.SensitivityPercent = 170; KeyboardSharing.WindowsKeys = false;
            Dirty = true;
            Save();
            if (Dirty) throw new Exception("settings: 저장했는데 Dirty 가 남았다");
            var saved = JsonSerializer.Serialize(new Saved());
            AutoStart = true; Language = 1; MascotOnDesktop = true; MascotSize = 0; EverConnected = false;
            ToldAboutTray = false; NoticeSeen = null; BeaconId = 1; BeaconPairs = false; BeaconFlip = false;
            PointerCrossing.TabletOnLeft = false; PointerCrossing.SensitivityPercent = 100; KeyboardSharing.WindowsKeys = true;
            Load();
            if (!Existed) throw new Exception("settings: 저장한 파일을 못 봤다");
            if (JsonSerializer.Serialize(new Saved()) != saved)
                throw new Exception("settings: 저장한 값이 돌아오지 않았다: " + JsonSerializer.Serialize(new Saved()));

            // 옛 판이 남긴 파일: 적힌 항목만 읽고, 없는 항목은 그대로 둔다.
            File.WriteAllText(FilePath, "{\"Language\":2}");
            Load();
            if (Language != 2 || MascotSize != 2 || BeaconId != 0x307C1234 || PointerCrossing.SensitivityPercent != 170)
                throw new Exception("settings: 없는 항목이 기본값으로 바뀌거나 적힌 항목을 안 읽었다");
            Console.WriteLine("settings: ok");
        }
        finally
        {
            FilePath = real;
            Apply(JsonSerializer.Deserialize<Saved>(before)!);
            Dirty = false;
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
