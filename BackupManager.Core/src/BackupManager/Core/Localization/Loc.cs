using System.Globalization;
using System.Text.Json;

namespace BackupManager.Core.Localization;

public record LanguageInfo(string Code, string NativeName);

/// <summary>
/// The app's texts by key, in English (the default) and Persian. Each language is an embedded
/// Strings/&lt;code&gt;.json of key to text; a key missing from the current language falls back to
/// English, then to the key itself.
/// </summary>
public static class Loc
{
    private const string DefaultLanguage = "en";

    private static readonly Dictionary<string, Dictionary<string, string>> Tables = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = LoadTable("en"),
        ["fa"] = LoadTable("fa"),
    };

    public static IReadOnlyList<LanguageInfo> Languages { get; } = new[]
    {
        new LanguageInfo("en", "English"),
        new LanguageInfo("fa", "فارسی"),
    };

    public static string CurrentLanguage { get; private set; } = DefaultLanguage;

    public static bool IsRtl => CurrentLanguage == "fa";

    /// <summary>Switches the language; an unknown or empty code selects English.</summary>
    public static void SetLanguage(string? code)
    {
        var match = Languages.FirstOrDefault(l => string.Equals(l.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase));
        CurrentLanguage = match?.Code ?? DefaultLanguage;
    }

    public static string T(string key) => In(CurrentLanguage, key) ?? In(DefaultLanguage, key) ?? key;

    public static string F(string key, params object?[] args)
    {
        var template = T(key);
        try
        {
            return string.Format(CultureInfo.CurrentCulture, template, args);
        }
        catch (FormatException)
        {
            return template;
        }
    }

    public static bool Has(string key) => In(CurrentLanguage, key) is not null || In(DefaultLanguage, key) is not null;

    /// <summary>The text of a key in one language, or null when that language lacks it.</summary>
    internal static string? In(string language, string key) =>
        Tables.TryGetValue(language, out var table) && table.TryGetValue(key, out var text) ? text : null;

    private static Dictionary<string, string> LoadTable(string code)
    {
        using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"BackupManager.Core.Localization.Strings.{code}.json");
        return stream is null
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
    }
}
