/// 보이는 글자를 고르는 곳. 실행 파일마다 떠 있는 언어를 바꾸지 않고, 사용자가
/// 설정에서 고른 언어로 표시한다.
internal static class L
{
    /// 고른 언어 번호(Settings.Language 와 같은 순서: 자동, 한국어, English, 日本語).
    /// "자동"은 컴퓨터 언어를 따른다. 한국어/일본어가 아니면 영어.
    private static int Chosen
    {
        get
        {
            var number = Settings.Language;
            if (number is >= 1 and <= 3) return number;
            return System.Globalization.CultureInfo.CurrentUICulture
                .TwoLetterISOLanguageName.ToLowerInvariant() switch
                    {
                        "ko" => 1,
                        "ja" => 3,
                        _ => 2,
                    };
        }
    }

    public static bool Japanese => Chosen == 3;

    /// 고른 언어에 맞는 글: 한국어, 일본어, 그 밖에는 영어.
    public static string T(string ko, string en, string ja) => Chosen switch
    {
        1 => ko,
        3 => ja,
        _ => en,
    };
}
