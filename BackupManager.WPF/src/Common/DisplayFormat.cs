using System.Globalization;
using BackupManager.Core.Localization;
using BackupManager.Core.Utils;

namespace BackupManager.WPF.Common;

/// <summary>Formats numbers, dates, durations and sizes for the current UI language.</summary>
public static class DisplayFormat
{
    /// <summary>ASCII digits in Persian digits when the UI is Persian.</summary>
    public static string Digits(string? text)
    {
        if (string.IsNullOrEmpty(text) || Loc.CurrentLanguage != "fa") return text ?? "";
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            if (chars[i] is >= '0' and <= '9') chars[i] = (char)('۰' + (chars[i] - '0'));
        return new string(chars);
    }

    public static string Date(DateTime value) => Digits(value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture));

    public static string Time(DateTime value, bool withSeconds) =>
        Digits(value.ToString(withSeconds ? "HH:mm:ss" : "HH:mm", CultureInfo.InvariantCulture));

    public static string DateTimeText(DateTime value, bool withSeconds) => Date(value) + " " + Time(value, withSeconds);

    public static string Duration(TimeSpan value)
    {
        if (value < TimeSpan.Zero) value = TimeSpan.Zero;
        return Digits($"{(int)value.TotalHours:00}:{value.Minutes:00}:{value.Seconds:00}");
    }

    public static string Size(long bytes) => Digits(FileSizeFormatter.Format(bytes));

    /// <summary>In a right-to-left UI, text that starts with a Latin letter is embedded left-to-right.</summary>
    public static string Bidi(string? text)
    {
        text ??= "";
        return Loc.IsRtl && StartsWithLatin(text) ? "\u202A" + text + "\u202C" : text;
    }

    /// <summary>True when the first letter of the text is a Latin one.</summary>
    public static bool StartsWithLatin(string? text)
    {
        foreach (var c in text ?? "")
            if (char.IsLetter(c)) return c < 'ʰ';
        return false;
    }
}
