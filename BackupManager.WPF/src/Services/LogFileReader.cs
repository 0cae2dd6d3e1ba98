/*
 * Collects recent log entries for display: it lists .bmlog files under the logs folder newest
 * first, decodes each through SealedLogReader with the owner's private key, parses each line as a
 * LogEvent and turns it into a LogLine. Without a key or logs folder it returns an empty list, and
 * read errors are swallowed so a result is always returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BackupManager.Core.Localization;
using BackupManager.Core.Logging;
using BackupManager.Core.Utils;

namespace BackupManager.WPF.Services;

public record LogLine(
    DateTime? Timestamp,
    string Level,
    string Message,
    string Raw,
    string Source = "",
    string EventCode = "");

public class LogFileReader
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly OwnerAccess _owner;

    public LogFileReader(OwnerAccess owner)
    {
        _owner = owner;
    }

    public string LogFilePath => AppPaths.Logs;

    public List<LogLine> ReadTail(int maxLines = 500)
    {
        var lines = new List<LogLine>();
        var privateKey = _owner.PrivateKey;
        if (privateKey == null || !Directory.Exists(AppPaths.Logs)) return lines; // no owner / no logs yet

        try
        {
            // Includes subfolders; newest-first order lets the early stop below skip older files.
            var files = new DirectoryInfo(AppPaths.Logs)
                .GetFiles("*.bmlog", SearchOption.AllDirectories)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ToList();

            // Raw Message is a developer-language English string (e.g.
            // "BackupEngine: job {id}: DestinationChecksum failed ..."). Prefer the bilingual
            // MessageFa when the active language is Persian; fall back to Message otherwise.
            var preferFa = string.Equals(Loc.CurrentLanguage, "fa", StringComparison.OrdinalIgnoreCase);

            foreach (var f in files)
            {
                try
                {
                    foreach (var line in SealedLogReader.ReadLines(f.FullName, privateKey))
                    {
                        var evt = JsonSerializer.Deserialize<LogEvent>(line, JsonOptions);
                        if (evt is not null)
                        {
                            var message = preferFa && !string.IsNullOrWhiteSpace(evt.MessageFa)
                                ? evt.MessageFa
                                : evt.Message;
                            lines.Add(new LogLine(
                                evt.OccurredUtc.ToLocalTime(),
                                MapLevel(evt.Level),
                                message,
                                line,
                                evt.Source,
                                evt.EventCode));
                        }
                    }
                }
                catch { /* skip unreadable / unverifiable files */ }

                // Checked only after a whole file is read, so the count can pass the limit; with
                // maxLines 500, no further file is opened once 1000 lines are held.
                if (lines.Count >= maxLines * 2) break;
            }
        }
        catch { }

        // Sorts oldest to newest and keeps the last maxLines, giving the newest entries in
        // chronological order.
        return lines.OrderBy(l => l.Timestamp).TakeLast(maxLines).ToList();
    }

    /// <summary>
    /// Three level names get short labels; any other value passes through unchanged, so "Error"
    /// stays "Error".
    /// </summary>
    private static string MapLevel(string level) => level switch
    {
        "Critical" => "Fatal",
        "Warning" => "Warn",
        "Information" => "Info",
        _ => level
    };
}
