using System;
using System.IO;
using System.Security.Cryptography;
using BackupManager.WPF.Security;

namespace BackupManager.WPF.Services;

/// <summary>
/// Holds the owner's private key while unlocked. A key file is accepted only when its public half
/// equals the built-in owner public key.
/// </summary>
public sealed class OwnerAccess
{
    private RSA? _privateKey;

    public bool IsUnlocked => _privateKey is not null;
    public event Action? Changed;

    // Private key handle loaded from the operator's key file. Null until the console is unlocked.
    internal RSA? PrivateKey => _privateKey;

    public bool TryUnlock(string pemPath, out string error)
    {
        error = string.Empty;
        RSA? candidate = null;
        try
        {
            var builtInPublic = OwnerLogKey.PublicPem;
            if (string.IsNullOrWhiteSpace(builtInPublic))
            {
                error = "OwnerLogKey.PublicPem is empty (no owner public key was built into this app).";
                return false;
            }

            // Compare the two PUBLIC keys by their canonical SubjectPublicKeyInfo DER bytes.
            // Byte-exact comparison of the PEM text was brittle: generated on Windows, the CRLF line
            // endings (and any Notepad/paste trailing-whitespace edit) made a key that was actually the
            // right one fail the check — you couldn't log in to the desktop console with the console
            // login key. ExportSubjectPublicKeyInfo normalises every encoding variant (CRLF/LF, trailing
            // blanks, PKCS#1 "BEGIN RSA PUBLIC KEY" vs X.509 "BEGIN PUBLIC KEY", base64 whitespace) to the
            // one canonical DER; and since the modulus+exponent are the key's identity, it still refuses a
            // *different* key. This compares public keys only — the private key is then imported as-is.
            using var builtIn = RSA.Create();
            builtIn.ImportFromPem(builtInPublic.AsSpan());

            // Not in a using block: on success, ownership passes to _privateKey. On mismatch it is
            // disposed here, on a failure in the catch below.
            candidate = RSA.Create();
            candidate.ImportFromPem(File.ReadAllText(pemPath).AsSpan());
            if (!builtIn.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(candidate.ExportSubjectPublicKeyInfo()))
            {
                candidate.Dispose();
                error = "This key does not match the owner key of this app.";
                BackupManager.Core.Logging.AppLog.Warn("desktop.login.failed", null, new { reason = "owner key mismatch" }, null);
                return false;
            }

            // The built-in public key matches too: the file must also hold the private half, which
            // exporting the private parameters proves.
            try { candidate.ExportParameters(true); }
            catch (CryptographicException)
            {
                candidate.Dispose();
                error = "This key file holds no private key.";
                BackupManager.Core.Logging.AppLog.Warn("desktop.login.failed", null, new { reason = "owner key without private part" }, null);
                return false;
            }

            // Disposes any earlier key before replacing it, so unlocking twice does not leave a
            // live RSA handle behind. Changed fires only after the new key is in place.
            _privateKey?.Dispose();
            _privateKey = candidate;
            Changed?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, such as an unreadable file or malformed PEM, comes back as false plus
            // the exception message rather than a throw; a key not yet handed on is disposed.
            if (!ReferenceEquals(candidate, _privateKey)) candidate?.Dispose();
            error = ex.Message;
            return false;
        }
    }

    public void Lock()
    {
        // Locking when already locked does nothing and does not raise Changed.
        if (_privateKey is null) return;
        _privateKey.Dispose();
        _privateKey = null;
        Changed?.Invoke();
    }
}
