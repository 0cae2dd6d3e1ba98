namespace BackupManager.WPF.Security;

/// <summary>The owner's public key, as Core holds it, so the key stands in one place.</summary>
public static class OwnerLogKey
{
    public static string PublicPem => BackupManager.Core.Logging.OwnerLogKey.PublicPem;
}
