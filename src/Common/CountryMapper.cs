using System.Text.RegularExpressions;

namespace v2rayN.Common;

/// <summary>
/// The server's country from its name: a flag emoji, a country name (Russian or English) or an
/// upper-case two-letter code in it. Codes are those with a picture in Resources/flags.
/// </summary>
public static class CountryMapper
{
    private sealed record Place(string Code, string Ru, string[] En);

    private static readonly Place[] Countries =
    [
        new("ru", "Россия", ["Russia"]),
        new("de", "Германия", ["Germany"]),
        new("nl", "Нидерланды", ["Netherlands", "Holland"]),
        new("fi", "Финляндия", ["Finland"]),
        new("se", "Швеция", ["Sweden"]),
        new("no", "Норвегия", ["Norway"]),
        new("ee", "Эстония", ["Estonia"]),
        new("lv", "Латвия", ["Latvia"]),
        new("lt", "Литва", ["Lithuania"]),
        new("pl", "Польша", ["Poland"]),
        new("fr", "Франция", ["France"]),
        new("gb", "Великобритания", ["United Kingdom", "Britain", "England", "UK"]),
        new("ch", "Швейцария", ["Switzerland"]),
        new("at", "Австрия", ["Austria"]),
        new("cz", "Чехия", ["Czech"]),
        new("it", "Италия", ["Italy"]),
        new("es", "Испания", ["Spain"]),
        new("tr", "Турция", ["Turkey", "Türkiye"]),
        new("kz", "Казахстан", ["Kazakhstan"]),
        new("ge", "Грузия", ["Georgia"]),
        new("am", "Армения", ["Armenia"]),
        new("ae", "ОАЭ", ["Emirates", "UAE", "Dubai"]),
        new("us", "США", ["United States", "USA"]),
        new("ca", "Канада", ["Canada"]),
        new("jp", "Япония", ["Japan"]),
        new("sg", "Сингапур", ["Singapore"]),
        new("hk", "Гонконг", ["Hong Kong"]),
        new("in", "Индия", ["India"]),
    ];

    /// <summary>The country's code (the flag picture's name) and its Russian name; nulls when none is found.</summary>
    public static (string? Country, string? Name) Parse(string? remarks)
    {
        if (string.IsNullOrWhiteSpace(remarks)) return (null, null);
        var hit = FromFlag(remarks) ?? FromName(remarks) ?? FromCode(remarks);
        return (hit?.Code, hit?.Ru);
    }

    // A flag is two regional indicator symbols (U+1F1E6…U+1F1FF), each a surrogate pair.
    private static Place? FromFlag(string s)
    {
        for (var i = 0; i + 3 < s.Length; i++)
        {
            if (!char.IsSurrogatePair(s, i) || !char.IsSurrogatePair(s, i + 2)) continue;
            int a = char.ConvertToUtf32(s, i) - 0x1F1E6, b = char.ConvertToUtf32(s, i + 2) - 0x1F1E6;
            if (a is < 0 or > 25 || b is < 0 or > 25) continue;
            var code = new string([(char)('a' + a), (char)('a' + b)]);
            return Countries.FirstOrDefault(c => c.Code == code);
        }
        return null;
    }

    private static Place? FromName(string s)
        => Countries.FirstOrDefault(c => HasWord(s, c.Ru, RegexOptions.IgnoreCase) || c.En.Any(e => HasWord(s, e, RegexOptions.IgnoreCase)));

    private static Place? FromCode(string s)
        => Countries.FirstOrDefault(c => HasWord(s, c.Code.ToUpperInvariant(), RegexOptions.None));

    // A whole word, so "Finland-2" or "[DE]" match but "Indiana" or "in" in lower case do not.
    private static bool HasWord(string s, string word, RegexOptions options)
        => Regex.IsMatch(s, @"(?<!\p{L})" + Regex.Escape(word) + @"(?!\p{L})", options);
}
