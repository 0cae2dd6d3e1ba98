using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using BackupManager.Core.Localization;

namespace BackupManager.Licensing;

public enum PasswordRecoveryStatus
{
    Valid,
    /// <summary>No response, or not in the form "challenge.signature".</summary>
    Malformed,
    /// <summary>The response answers another challenge.</summary>
    WrongChallenge,
    /// <summary>The signature is not the panel's.</summary>
    InvalidSignature
}

/// <summary>One recovery request: a fresh random challenge that the panel's answer must sign.</summary>
public sealed class PasswordRecoverySession
{
    internal PasswordRecoverySession(string challengeText) => ChallengeText = challengeText;

    public string ChallengeText { get; }
}

/// <summary>
/// Checks the panel's answer to a password-recovery challenge. Once the e-mailed code is right, the
/// panel answers <c>ChallengeText "." base64url(signature)</c>, the signature being ECDSA P-256
/// SHA-256 (IEEE P1363) of the UTF-8 bytes of <c>"BackupManager.PasswordRecovery:" + ChallengeText</c>
/// made with the recovery key, whose public half is below.
/// </summary>
public static class PasswordRecoveryService
{
    private const string Purpose = "BackupManager.PasswordRecovery:";
    private const string PublicPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/NfZtpVJwURZd947SfzQOZrqKMu/
9bWwyQ0d2FiEE+JmeemPUMfg9NBoYLxEA1EV9jWV2B6PrVkRNbBJIHL2Kg==
-----END PUBLIC KEY-----
""";

    public static PasswordRecoverySession NewSession() => new(Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)));

    public static PasswordRecoveryStatus Verify(PasswordRecoverySession session, string? response)
    {
        var dot = response?.LastIndexOf('.') ?? -1;
        if (dot <= 0) return PasswordRecoveryStatus.Malformed;
        if (response![..dot] != session.ChallengeText) return PasswordRecoveryStatus.WrongChallenge;
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(PublicPem);
            return key.VerifyData(Encoding.UTF8.GetBytes(Purpose + session.ChallengeText), Base64Url.DecodeFromChars(response.AsSpan(dot + 1)), HashAlgorithmName.SHA256)
                ? PasswordRecoveryStatus.Valid
                : PasswordRecoveryStatus.InvalidSignature;
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return PasswordRecoveryStatus.Malformed;
        }
    }

    public static string Describe(PasswordRecoveryStatus status) => Loc.T("recovery.status_" + status.ToString().ToLowerInvariant());
}
