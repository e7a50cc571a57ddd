using System.Windows;

namespace v2rayN.Common;

/// <summary>
/// Legal documents of the about tab: the element Tag ("public-offer", "privacy-policy" or "rules")
/// is the cabinet slug and gives the window title.
/// </summary>
public static class FdLegal
{
    public static string DocType(string? tag) => (tag ?? "").Trim().ToLowerInvariant();

    public static string DocTitle(string? tag) => DocType(tag) switch
    {
        "public-offer" => "Публичная оферта",
        "privacy-policy" => "Политика конфиденциальности",
        "rules" => "Правила сервиса",
        _ => "Документ",
    };

    /// <summary>
    /// True when the answer is not HTML but the key of a Window resource of the application,
    /// which is then shown instead of the document window.
    /// </summary>
    public static bool IsLocalSentinel(string html)
    {
        var key = html.Trim();
        return key.Length > 0 && !key.Contains('<') && !key.Any(char.IsWhiteSpace)
            && Application.Current?.Resources.Contains(key) == true;
    }
}
