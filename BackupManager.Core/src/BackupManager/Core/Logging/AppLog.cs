/*
 * Builds each event as a JSON record and seals it with AES-GCM, then appends it as one Base64 line
 * to a file owned by the running process. The first Write after start or after Shutdown calls
 * EnsureFile, which draws a fresh key, wraps it for the owner's RSA key and writes it as the
 * header line. Every later line is sealed with that key, its own position counter as nonce and the
 * header bytes as associated data, so SealedLogReader must count lines in the same order. Gate
 * guards the writer, cipher, header and counter; the text is formatted before the lock is taken.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BackupManager.Core.Localization;
using BackupManager.Core.Utils;

namespace BackupManager.Core.Logging;

/// <summary>
/// Structured event log. Each event is a <see cref="LogEvent"/> JSON line sealed for the owner's
/// public key (<see cref="OwnerLogKey"/>) into one *.bmlog file per run under
/// <see cref="AppPaths.Logs"/>; only the owner's private key reads it back
/// (<see cref="SealedLogReader"/>). The text of an event is "log.&lt;code&gt;" from the strings,
/// formatted with the arguments.
/// </summary>
public static class AppLog
{
    /// <summary>
    /// Web defaults give the event JSON camelCase names, and the data argument is serialized the
    /// same way.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly object Gate = new();
    private static StreamWriter? _writer;
    private static AesGcm? _aes;
    private static byte[] _header = Array.Empty<byte>();
    /// <summary>
    /// Position of the next sealed line in the current file; it is the nonce, so it must never
    /// repeat under one key.
    /// </summary>
    private static long _index;

    /// <summary>The program that writes; set once at start by AddBackupManager.</summary>
    public static DesktopLogSource Source { get; set; } = DesktopLogSource.Desktop;

    public static void Info(string eventCode, params object?[]? args) => Write("Information", eventCode, null, null, args);

    public static void Warn(string eventCode, params object?[]? args) => Write("Warning", eventCode, null, null, args);

    public static void Warn(string eventCode, Exception? ex, object? data, params object?[]? args) => Write("Warning", eventCode, ex, data, args);

    public static void Critical(string eventCode, Exception? ex, params object?[]? args) => Write("Critical", eventCode, ex, null, args);

    /// <summary>Flushes and closes the current file; a later event opens a new one.</summary>
    public static void Shutdown()
    {
        // Disposing the writer flushes it; nulling both fields makes the next Write create a new
        // file with a new key.
        lock (Gate)
        {
            _writer?.Dispose();
            _aes?.Dispose();
            _writer = null;
            _aes = null;
        }
    }

    private static void Write(string level, string eventCode, Exception? ex, object? data, object?[]? args)
    {
        try
        {
            // Both language texts share this suffix, e.g. data new { Count = 2 } with an
            // IOException "x" gives ` {"count":2} [IOException: x]`.
            var suffix = (data is null ? "" : " " + JsonSerializer.Serialize(data, JsonOptions))
                + (ex is null ? "" : $" [{ex.GetType().Name}: {ex.Message}]");
            var evt = new LogEvent
            {
                OccurredUtc = DateTime.UtcNow,
                Level = level,
                Message = (Text("en", eventCode, args) ?? Fallback(eventCode, args)) + suffix,
                MessageFa = Text("fa", eventCode, args) is { } fa ? fa + suffix : null,
                Source = Source.ToString(),
                EventCode = eventCode,
            };
            // Serialized outside the lock so that other threads wait only for the encryption and
            // the write.
            var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(evt, JsonOptions));
            lock (Gate)
            {
                EnsureFile();
                // Layout is the 16-byte tag followed by the ciphertext, which is as long as the
                // plaintext; a 100-byte event becomes 116 bytes and a 156-character Base64 line.
                var sealedBytes = new byte[SealedLogReader.TagSize + plain.Length];
                // The post-increment seals the first event line with nonce 0, matching the
                // reader's counter, which starts at 0.
                _aes!.Encrypt(SealedLogReader.Nonce(_index++), plain, sealedBytes.AsSpan(SealedLogReader.TagSize),
                    sealedBytes.AsSpan(0, SealedLogReader.TagSize), _header);
                _writer!.WriteLine(Convert.ToBase64String(sealedBytes));
                _writer.Flush();
            }
        }
        catch
        {
            // Logging never breaks the caller.
        }
    }

    private static string? Text(string language, string eventCode, object?[]? args)
    {
        var template = Loc.In(language, "log." + eventCode);
        if (template is null) return null;
        try
        {
            // Null args become an empty array; a template that needs more arguments than were
            // given throws FormatException and is returned unformatted.
            return string.Format(CultureInfo.InvariantCulture, template, args ?? Array.Empty<object?>());
        }
        catch (FormatException)
        {
            return template;
        }
    }

    /// <summary>
    /// For example, ("disk_full", ["C:", 5]) gives "disk_full: C:, 5", and with no args just
    /// "disk_full".
    /// </summary>
    private static string Fallback(string eventCode, object?[]? args) =>
        args is { Length: > 0 } ? eventCode + ": " + string.Join(", ", args) : eventCode;

    private static void EnsureFile()
    {
        // One file and key serve every event until Shutdown clears the writer.
        if (_writer is not null) return;
        var key = RandomNumberGenerator.GetBytes(32);
        using var owner = RSA.Create();
        owner.ImportFromPem(OwnerLogKey.PublicPem);
        var header = SealedLogReader.HeaderPrefix + Convert.ToBase64String(owner.Encrypt(key, RSAEncryptionPadding.OaepSHA256));
        Directory.CreateDirectory(AppPaths.Logs);
        // Source, UTC second, process id and a random GUID keep names distinct, and CreateNew
        // throws instead of overwriting an existing file.
        var path = Path.Combine(AppPaths.Logs,
            $"{Source}-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}-{Guid.NewGuid():N}.bmlog");
        // No byte-order mark, so the file starts with the header text; FileShare.Read lets a
        // reader open the file while it is still being written.
        _writer = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read), new UTF8Encoding(false));
        _writer.WriteLine(header);
        _aes = new AesGcm(key, SealedLogReader.TagSize);
        // The header text without its newline is the associated data; the reader gets the same
        // string back from ReadLine.
        _header = Encoding.UTF8.GetBytes(header);
        // The new key starts again at nonce 0.
        _index = 0;
    }
}
