using System.Security.Principal;

namespace BackupManager.Core.VmBackup;

public static class VmPrivileges
{
    private const string HyperVAdministratorsSid = "S-1-5-32-578";

    /// <summary>True when this process runs elevated or its user is in "Hyper-V Administrators".</summary>
    public static bool IsElevatedOrHyperVAdmin() => Environment.IsPrivilegedProcess ||
        (OperatingSystem.IsWindows() && new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(new SecurityIdentifier(HyperVAdministratorsSid)));
}
