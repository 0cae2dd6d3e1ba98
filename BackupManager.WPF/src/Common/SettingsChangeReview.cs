/*
 * Makes deep copies of settings by a JSON round trip, and lists what differs between two settings
 * objects by serializing both to JSON trees and walking them side by side. ChangedLines takes the
 * union of top-level keys and filters them by section. Compare then recurses into members that are
 * objects on both sides and compares anything else by its JSON text. A value whose last name part
 * contains Password, Secret, Token or Key is listed by path only.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BackupManager.Core.Models;

namespace BackupManager.WPF.Common;

/// <summary>Deep copies of settings and the readable list of what changed between two of them.</summary>
public static class SettingsChangeReview
{
    private static readonly string[] DestinationSections = { "Ftp", "Share", "PrivateCloud", "GoogleDrive", "CompanyCloudUpload" };
    private static readonly string[] SecretWords = { "Password", "Secret", "Token", "Key" };

    public static AppSettings Snapshot(AppSettings settings) => Clone(settings)!;

    /// <summary>
    /// A null value comes back as is; anything else is serialized and read back, so the copy holds
    /// only what the serializer writes and can read back.
    /// </summary>
    public static T Clone<T>(T value) =>
        value is null ? value : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    /// <summary>One line per changed value ("Section.Name: old → new"); secrets are not shown.</summary>
    public static IReadOnlyList<string> ChangedLines(AppSettings baseline, AppSettings current) => ChangedLines(baseline, current, null);

    /// <summary>The changed lines of one section; "destinations" stands for every upload destination.</summary>
    public static IReadOnlyList<string> ChangedLines(AppSettings baseline, AppSettings current, string? section)
    {
        var before = JsonSerializer.SerializeToNode(baseline) as JsonObject ?? new JsonObject();
        var after = JsonSerializer.SerializeToNode(current) as JsonObject ?? new JsonObject();
        var lines = new List<string>();
        foreach (var name in before.Select(p => p.Key).Union(after.Select(p => p.Key)))
        {
            // "destinations" lets through only the five names in DestinationSections (matched
            // case-sensitively); another non-null section must equal the key ignoring case; null
            // lets every key through.
            if (section == "destinations" ? !DestinationSections.Contains(name)
                : section != null && !string.Equals(section, name, StringComparison.OrdinalIgnoreCase)) continue;
            Compare(name, before[name], after[name], lines);
        }
        return lines;
    }

    private static void Compare(string path, JsonNode? a, JsonNode? b, List<string> lines)
    {
        if (a is JsonObject oa && b is JsonObject ob)
        {
            foreach (var name in oa.Select(p => p.Key).Union(ob.Select(p => p.Key)))
                Compare(path + "." + name, oa[name], ob[name], lines);
            return;
        }
        // A missing key, an array, a plain value or an object on one side only is compared as
        // whole JSON text, so a change inside an array gives one line for the whole array.
        var textA = a?.ToJsonString() ?? "null";
        var textB = b?.ToJsonString() ?? "null";
        if (textA == textB) return;
        // The leaf is the last path part: for "Ftp.Password" it is "Password", so only
        // "Ftp.Password" is listed.
        var leaf = path[(path.LastIndexOf('.') + 1)..];
        lines.Add(SecretWords.Any(w => leaf.Contains(w, StringComparison.OrdinalIgnoreCase))
            ? path
            : $"{path}: {Short(textA)} → {Short(textB)}");
    }

    /// <summary>
    /// Text over 60 characters keeps its first 60 plus "…", so a 75-character value shows as 61
    /// characters.
    /// </summary>
    private static string Short(string text) => text.Length > 60 ? text[..60] + "…" : text;
}
