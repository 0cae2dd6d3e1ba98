/*
 * Encrypts and decrypts whole files with password-derived keys and an HMAC tag. EncryptFileAsync
 * writes a header, streams the plain file through a CryptoStream, then rereads all it wrote to
 * compute the tag and appends it. DecryptFileAsync reads the 38-byte header and checks the tag
 * over everything before the last 32 bytes, and only then decrypts. Keys derives both keys from
 * one salt, and SubStream bounds reads so the tag is never hashed or decrypted as ciphertext.
 */
using System.Security.Cryptography;

namespace BackupManager.Core.Compression;

/// <summary>
/// AES-256-CBC of a whole file with a password: "BMENC1", salt (16), IV (16), ciphertext, HMAC-SHA256 (32) of all
/// before it; the keys come from PBKDF2-SHA256 of the password and salt. Encrypted files end in ".enc".
/// </summary>
public static class BackupEncryption
{
    public const string Extension = ".enc";
    /// <summary>
    /// Written first in every encrypted file; DecryptFileAsync rejects a file that does not start
    /// with these six bytes.
    /// </summary>
    private static readonly byte[] Magic = "BMENC1"u8.ToArray();

    /// <summary>Writes <paramref name="path"/>.enc and deletes the plain file.</summary>
    public static async Task<string> EncryptFileAsync(string path, string password, CancellationToken ct)
    {
        var target = path + Extension;
        // A fresh random salt per file gives each file its own key pair, even under the same
        // password.
        var salt = RandomNumberGenerator.GetBytes(16);
        var (key, macKey) = Keys(password, salt);
        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV();
        await using (var output = File.Create(target))
        {
            await output.WriteAsync(Magic, ct);
            await output.WriteAsync(salt, ct);
            await output.WriteAsync(aes.IV, ct);
            // Disposing the CryptoStream writes the final padded block. leaveOpen keeps the file
            // stream usable for the tag that follows.
            await using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write, leaveOpen: true))
            await using (var input = File.OpenRead(path))
                await input.CopyToAsync(crypto, ct);
            // The tag covers magic, salt, IV and ciphertext, so rewinding to 0 and hashing to the
            // current end takes in exactly those bytes.
            output.Position = 0;
            var mac = await HMACSHA256.HashDataAsync(macKey, output, ct);
            await output.WriteAsync(mac, ct);
        }
        // The plain file is deleted only after the encrypted file has been written and closed; an
        // exception above leaves it in place.
        File.Delete(path);
        return target;
    }

    /// <summary>Checks the password and the file's integrity, then writes the plain file to <paramref name="target"/>.</summary>
    public static async Task DecryptFileAsync(string path, string password, string target, CancellationToken ct)
    {
        await using var input = File.OpenRead(path);
        // 6 magic bytes + 16 salt + 16 IV = 38.
        var head = new byte[38];
        await input.ReadExactlyAsync(head, ct);
        if (!head.AsSpan(0, 6).SequenceEqual(Magic)) throw new InvalidDataException(Localization.Loc.T("engine.not_encrypted"));
        var (key, macKey) = Keys(password, head[6..22]);
        var mac = new byte[32];
        input.Position = input.Length - 32;
        await input.ReadExactlyAsync(mac, ct);
        input.Position = 0;
        // The tag is checked before any plaintext is written, so a wrong password or a changed
        // byte throws without creating target. FixedTimeEquals compares in constant time.
        var expected = await HMACSHA256.HashDataAsync(macKey, new SubStream(input, input.Length - 32), ct);
        if (!CryptographicOperations.FixedTimeEquals(mac, expected)) throw new CryptographicException(Localization.Loc.T("engine.decrypt_failed"));
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = head[22..38];
        // Decryption starts right after the header and stops 32 bytes before the end, leaving out
        // the tag.
        input.Position = 38;
        await using var output = File.Create(target);
        await using var crypto = new CryptoStream(output, aes.CreateDecryptor(), CryptoStreamMode.Write);
        await new SubStream(input, input.Length - 32).CopyToAsync(crypto, ct);
    }

    private static (byte[] Key, byte[] MacKey) Keys(string password, byte[] salt)
    {
        // 200,000 iterations yield 64 bytes: the first 32 are the AES-256 key, the last 32 the
        // HMAC key.
        var bytes = Rfc2898DeriveBytes.Pbkdf2(password, salt, 200_000, HashAlgorithmName.SHA256, 64);
        return (bytes[..32], bytes[32..]);
    }

    /// <summary>Reads the inner stream from its position up to <c>end</c>.</summary>
    private sealed class SubStream(Stream inner, long end) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => end;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
        /// <summary>
        /// Caps each read at end minus the current position, so reading stops at end while the
        /// inner stream goes on. Length reports end as an absolute offset.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, (int)Math.Min(count, end - inner.Position));
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
