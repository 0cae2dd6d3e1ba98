namespace BackupManager.Core.Logging;

/// <summary>
/// The owner's public key that <see cref="AppLog"/> seals its files for. This is the development
/// pair, whose private half is stubs/owner-key.pem; a deployment builds in its own public key.
/// </summary>
public static class OwnerLogKey
{
    public const string PublicPem = """
-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAmBAxr5ezCVidnzOktRLV
SOEWZCq2I0l9DOTh2yHQua4x8T+KtaEXPxF99zZb9c2UGqZANnRTnEjknceL89eS
0NptBzfh6HNyO+4h7yNyihpu29q6GBU45XryfuzaUmX/aHsyR1g8exU2T4v8oaaR
w4F5uBvuEQGXgibWyvujWccRe1dr/x4oE8jDoZ21mY3lGZJx5qeF9uRovUHSNt2d
+OxMNmK8hTSGthySgoJk1Z4N9EFRfSyeTUi9RwyqSlEeasiC5SduYvs4mH/lH0rW
g+L0cjwji9lUgJ2+M3NlOxJygFgjSZO/j7U7mdSFJKigFQKSVjwwDh9B11Kkj454
NwIDAQAB
-----END PUBLIC KEY-----
""";
}
