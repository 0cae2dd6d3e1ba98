using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace BackupManager.Core.Logging;

/// <summary>
/// Reads *.bmlog files. A file starts with a header line, "BMLOG1 " and the file's AES-256 key
/// encrypted for the owner's RSA public key (OAEP-SHA256); each further line is one event, AES-GCM
/// sealed with that key, the line's position as nonce and the header as associated data, so a
/// changed, moved or foreign line fails its tag.
/// </summary>
public static class SealedLogReader
{
    internal const string HeaderPrefix = "BMLOG1 ";
    internal const int TagSize = 16;

    /// <summary>Yields the verified JSON lines; throws on a file that cannot be opened or verified.</summary>
    public static IEnumerable<string> ReadLines(string filePath, RSA privateKey)
    {
        using var reader = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8);
        var header = reader.ReadLine();
        if (header is null || !header.StartsWith(HeaderPrefix, StringComparison.Ordinal))
            throw new InvalidDataException("Not a sealed log file: " + filePath);

        var key = privateKey.Decrypt(Convert.FromBase64String(header[HeaderPrefix.Length..]), RSAEncryptionPadding.OaepSHA256);
        using var aes = new AesGcm(key, TagSize);
        var headerBytes = Encoding.UTF8.GetBytes(header);
        long index = 0;
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (line.Length == 0) continue;
            var sealedBytes = Convert.FromBase64String(line);
            var plain = new byte[sealedBytes.Length - TagSize];
            aes.Decrypt(Nonce(index++), sealedBytes.AsSpan(TagSize), sealedBytes.AsSpan(0, TagSize), plain, headerBytes);
            yield return Encoding.UTF8.GetString(plain);
        }
    }

    internal static byte[] Nonce(long index)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), index);
        return nonce;
    }
}
