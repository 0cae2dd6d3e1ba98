/*
 * Fills report templates with a run's values and draws the same values as a PNG card, both for
 * real runs and for previews with sample data. Text and image share one dictionary per report
 * kind: BackupValues, which UploadValues extends. Fill swaps {Name} tokens from that dictionary,
 * and Draw lays out one row per non-empty value in the order of the placeholder lists. Drawing
 * shapes each Arabic-script or other run separately with HarfBuzz and places the runs right to
 * left when the current language is right-to-left.
 */
using System.Text.RegularExpressions;
using BackupManager.Core.Localization;
using BackupManager.Core.Models;
using BackupManager.Core.Monitoring;
using BackupManager.Core.Transfer;
using BackupManager.Core.Utils;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace BackupManager.Core.Notifications;

/// <summary>Builds the backup and upload reports as text (from a template) and as PNG images.</summary>
public static partial class ReportBuilder
{
    [GeneratedRegex(@"\{(\w+)\}")]
    private static partial Regex Token();

    /// <summary>
    /// A run of Arabic-script letters (with the spaces and marks between them), of other characters (digits of any script
    /// among them, with the spaces between them), or of the spaces between such runs.
    /// </summary>
    [GeneratedRegex(@"[\p{IsArabic}-[\d]](?:[^\p{L}\p{N}]*[\p{IsArabic}-[\d]])*|[\S-[\p{IsArabic}-[\d]]](?:\s*[\S-[\p{IsArabic}-[\d]]])*|\s+")]
    private static partial Regex ScriptRun();

    /// <summary>A face with Persian letters: Windows' own, else DejaVu Sans, else whatever Skia offers.</summary>
    private static readonly Lazy<SKTypeface> Face = new(() =>
        new[] { "Segoe UI", "Tahoma", "DejaVu Sans" }.Select(f => SKTypeface.FromFamilyName(f)).FirstOrDefault(t => t?.ContainsGlyph('ب') == true)
        ?? SKFontManager.Default.MatchCharacter('ب') ?? SKTypeface.Default);

    /// <summary>
    /// Previews push a made-up run, and uploads whose outcome follows success, through the same
    /// code as real reports, so the editor shows what would be sent.
    /// </summary>
    public static string PreviewBackupReport(string template, bool success, string centerCode, string centerName) =>
        BackupReport(template, SampleRun(success), centerCode, centerName);

    public static string PreviewUploadReport(string template, bool success, string centerCode, string centerName) =>
        UploadReport(template, SampleRun(success), SampleUploads(success), centerCode, centerName);

    public static byte[]? PreviewBackupImage(bool success, string centerCode, string centerName) =>
        BackupImage(SampleRun(success), centerCode, centerName);

    public static byte[]? PreviewUploadImage(bool success, string centerCode, string centerName) =>
        UploadImage(SampleRun(success), SampleUploads(success), centerCode, centerName);

    /// <summary>The template (or the default one when empty) with the run's placeholders filled; unknown ones stay.</summary>
    public static string BackupReport(string? template, BackupHistory run, string centerCode, string centerName) =>
        Fill(Or(template, run.Success ? DefaultTemplates.BackupSuccess : DefaultTemplates.BackupFailed), BackupValues(run, centerCode, centerName));

    public static string UploadReport(string? template, BackupHistory run, IReadOnlyList<UploadResult> uploads, string centerCode, string centerName) =>
        Fill(Or(template, UploadsSucceeded(uploads) ? DefaultTemplates.UploadSuccess : DefaultTemplates.UploadFailed),
            UploadValues(run, uploads, centerCode, centerName));

    /// <summary>
    /// The image uses no template: its title comes from the language resources and its rows from
    /// every backup placeholder.
    /// </summary>
    public static byte[]? BackupImage(BackupHistory run, string centerCode, string centerName) =>
        Draw(Loc.T(run.Success ? "report.title_backup_success" : "report.title_backup_failed"), run.Success,
            BackupValues(run, centerCode, centerName), NotificationPlaceholders.BackupNames);

    public static byte[]? UploadImage(BackupHistory run, IReadOnlyList<UploadResult> uploads, string centerCode, string centerName)
    {
        // The title, colour and status follow the uploads, not the backup run's own outcome.
        var ok = UploadsSucceeded(uploads);
        return Draw(Loc.T(ok ? "report.title_upload_success" : "report.title_upload_failed"), ok,
            UploadValues(run, uploads, centerCode, centerName), NotificationPlaceholders.UploadNames);
    }

    /// <summary>True when there were uploads and every one succeeded.</summary>
    public static bool UploadsSucceeded(IReadOnlyList<UploadResult> uploads) => uploads.Count > 0 && uploads.All(u => u.Success);

    private static string Or(string? template, string fallback) => string.IsNullOrWhiteSpace(template) ? fallback : template;

    /// <summary>
    /// Unknown tokens stay as written. For example, with JobName "Nightly", "{JobName} {Foo}"
    /// becomes "Nightly {Foo}". Names match case-sensitively, because the dictionary uses the
    /// default comparer.
    /// </summary>
    private static string Fill(string template, Dictionary<string, string> values) =>
        Token().Replace(template, m => values.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);

    /// <summary>
    /// Every name in NotificationPlaceholders.BackupNames has a key here, and Draw relies on this
    /// when it indexes the dictionary. The error fields are blank on success and the size is blank
    /// when not positive, so Draw leaves those rows out.
    /// </summary>
    private static Dictionary<string, string> BackupValues(BackupHistory run, string centerCode, string centerName) => new()
    {
        ["CenterCode"] = centerCode,
        ["CenterName"] = centerName,
        ["JobName"] = run.JobName ?? "",
        ["Database"] = run.DatabaseName ?? "",
        ["Status"] = Loc.T(run.Success ? "report.status_success" : "report.status_failed"),
        ["Date"] = run.StartTime.ToString("yyyy-MM-dd"),
        ["StartTime"] = run.StartTime.ToString("HH:mm:ss"),
        ["EndTime"] = run.EndTime.ToString("HH:mm:ss"),
        ["Duration"] = MonitorFormat.Duration(run.Duration),
        ["FileName"] = Path.GetFileName(run.FilePath ?? ""),
        ["FileSize"] = run.FileSize > 0 ? FileSizeFormatter.Format(run.FileSize) : "",
        ["ErrorStage"] = run.Success ? "" : run.ErrorStage ?? "",
        ["Error"] = run.Success ? "" : run.Message ?? "",
    };

    private static Dictionary<string, string> UploadValues(BackupHistory run, IReadOnlyList<UploadResult> uploads, string centerCode, string centerName)
    {
        var values = BackupValues(run, centerCode, centerName);
        // With no uploads, UploadsSucceeded is false, so an empty list reports failure.
        values["Status"] = Loc.T(UploadsSucceeded(uploads) ? "report.status_success" : "report.status_failed");
        values["Destinations"] = string.Join(", ", uploads.Select(u => u.Destination.ToString()).Distinct());
        values["Succeeded"] = uploads.Count(u => u.Success).ToString();
        values["Failed"] = uploads.Count(u => !u.Success).ToString();
        // One line per upload, e.g. "✔ Ftp: OK" then "✖ GoogleDrive: <message>". Draw splits these
        // lines into separate rows.
        values["Details"] = string.Join("\n", uploads.Select(u => (u.Success ? "✔ " : "✖ ") + u.Destination + ": " + u.Message));
        return values;
    }

    /// <summary>
    /// The sample ends now and starts 3 minutes 12 seconds earlier, so Duration has a value. A
    /// failed sample also gets an error stage and message.
    /// </summary>
    private static BackupHistory SampleRun(bool success)
    {
        var end = DateTime.Now;
        return new BackupHistory
        {
            JobName = Loc.T("report.sample_job"), DatabaseName = "SalesDb", Success = success,
            StartTime = end.AddMinutes(-3).AddSeconds(-12), EndTime = end,
            FilePath = Path.Combine("Backups", "SalesDb_" + end.ToString("yyyyMMdd_HHmm") + ".zip"), FileSize = 157_286_400,
            ErrorStage = success ? null : "Backup", Message = success ? null : Loc.T("report.sample_error"),
        };
    }

    /// <summary>
    /// The first upload always succeeds, so a failed preview shows one succeeded row and one failed
    /// row.
    /// </summary>
    private static List<UploadResult> SampleUploads(bool success) => new()
    {
        new UploadResult(RemoteDestination.Ftp, true, "OK", 157_286_400, 0),
        new UploadResult(RemoteDestination.GoogleDrive, success, success ? "OK" : Loc.T("report.sample_error"), success ? 157_286_400 : 0, 0),
    };

    /// <summary>A card: a coloured title bar, then one row per non-empty placeholder (label and value).</summary>
    private static byte[]? Draw(string title, bool success, Dictionary<string, string> values, string[] names)
    {
        // Card width, outer padding, title-bar height and row height, all in pixels.
        const int width = 760, pad = 28, head = 84, line = 34;
        var rtl = Loc.IsRtl;
        var typeface = Face.Value;
        using var shaper = new SKShaper(typeface);
        using var titleFont = new SKFont(typeface, 30);
        using var font = new SKFont(typeface, 20);
        // Status is left out because the title bar's colour shows it, and empty values are left
        // out too. Each value is split at line breaks and wrapped to 760 − 2·28 − 220 = 484
        // pixels, and only a placeholder's first line gets its label.
        var rows = names.Where(n => n != "Status" && values[n].Length > 0)
            .SelectMany(n => values[n].Split('\n').SelectMany(v => Wrap(v, font, width - 2 * pad - 220))
                .Select((v, i) => (Label: i == 0 ? NotificationPlaceholders.Label(n) : "", Value: v)))
            .ToList();
        // For example, 8 rows give 84 + 28 + 8·34 + 28 = 412 pixels.
        var height = head + pad + rows.Count * line + pad;
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        // Without a surface no image is made, and the report goes out as text only.
        if (surface is null) return null;
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.White);
        using var paint = new SKPaint { IsAntialias = true, Color = success ? new SKColor(0x2E, 0x7D, 0x32) : new SKColor(0xC6, 0x28, 0x28) };
        canvas.DrawRect(0, 0, width, head, paint);
        paint.Color = SKColors.White;
        // The title baseline is at 84/2 + 11 = 53, measured from the left edge, or from the right
        // edge in right-to-left languages.
        Text(canvas, shaper, title, rtl ? width - pad : pad, head / 2f + 11, rtl, titleFont, paint);
        // The first row's baseline is 84 + 28 + 22 = 134, and each later row is 34 pixels lower.
        var y = head + pad + 22f;
        foreach (var (label, value) in rows)
        {
            paint.Color = new SKColor(0x61, 0x61, 0x61);
            Text(canvas, shaper, label, rtl ? width - pad : pad, y, rtl, font, paint);
            paint.Color = new SKColor(0x21, 0x21, 0x21);
            // Values start 220 pixels in from the label edge, on whichever side the text direction
            // starts.
            Text(canvas, shaper, value, rtl ? width - pad - 220 : pad + 220, y, rtl, font, paint);
            y += line;
        }
        using var image = surface.Snapshot();
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        return png?.ToArray();
    }

    /// <summary>Breaks a value at spaces into lines no wider than <paramref name="max"/>.</summary>
    private static IEnumerable<string> Wrap(string text, SKFont font, float max)
    {
        var current = "";
        foreach (var word in text.Split(' '))
        {
            var next = current.Length == 0 ? word : current + " " + word;
            // A line breaks only when it already holds a word, so a word wider than max stays
            // whole on its own line. Double spaces give empty words that keep the extra space.
            if (current.Length > 0 && font.MeasureText(next) > max) { yield return current; current = word; }
            else current = next;
        }
        // The last line is always returned, so an empty line between breaks still gives one empty
        // row.
        yield return current;
    }

    /// <summary>
    /// Draws the text from x (its right edge when rtl): each run of <see cref="ScriptRun"/> is shaped alone, as HarfBuzz
    /// does not reorder directions, and the runs follow one another right to left when rtl.
    /// </summary>
    private static void Text(SKCanvas canvas, SKShaper shaper, string text, float x, float y, bool rtl, SKFont font, SKPaint paint)
    {
        foreach (Match run in ScriptRun().Matches(text))
        {
            var width = shaper.Shape(run.Value, font).Width;
            // In right-to-left mode each run ends at x, so it is drawn from x − width and x then
            // moves left by that width; the first run ends up rightmost.
            canvas.DrawShapedText(shaper, run.Value, rtl ? x - width : x, y, SKTextAlign.Left, font, paint);
            x += rtl ? -width : width;
        }
    }
}
