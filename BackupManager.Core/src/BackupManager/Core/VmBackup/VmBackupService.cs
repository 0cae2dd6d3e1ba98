using BackupManager.Core.Licensing;
using BackupManager.Core.Monitoring;

namespace BackupManager.Core.VmBackup;

/// <summary>The VM page's and the scheduler's entry: hosts, jobs and history, with backup and restore behind the licence gate.</summary>
public class VmBackupService
{
    private readonly VmBackupRunner _runner;
    private readonly LicenseService _licenses;
    private readonly RunStatusStore _runs;

    public VmBackupService(VmBackupRunner runner, LicenseService licenses, RunStatusStore runs)
    {
        _runner = runner;
        _licenses = licenses;
        _runs = runs;
    }

    public VmStore<VmBackupJob> Jobs => _runner.Jobs;
    public VmStore<VmHost> Hosts => _runner.Hosts;
    public VmStore<VmOperation> Operations => _runner.Operations;

    /// <summary>The number of VMs on the host, or null (with <see cref="VmHost.LastError"/> set) when it cannot be reached.</summary>
    public int? TestConnection(VmHost host)
    {
        int? count;
        try
        {
            count = _runner.ListVms(host).Count;
            (host.LastTestOk, host.LastError) = (true, null);
        }
        catch (Exception ex)
        {
            count = null;
            (host.LastTestOk, host.LastError) = (false, ex.Message);
        }
        if (host.Id.Length > 0) Hosts.Save(host);
        return count;
    }

    public List<VmInfo> ListVms(VmHost host) => _runner.ListVms(host);

    public VmResult Backup(VmBackupJob job) => Licensed(out var reason) ? _runner.Backup(job) : _runner.Refuse(job, reason!);

    public VmResult Restore(VmRestoreRequest request) => Licensed(out var reason) ? _runner.Restore(request) : new VmResult(false, reason);

    public VmResult Verify(string backupPath) => _runner.Verify(backupPath);

    /// <summary>Asks the runner of a running operation (in this process or the service) to stop it.</summary>
    public bool Cancel(string operationId)
    {
        if (Operations.Get(operationId) is not { Status: "Running" } op) return false;
        _runs.SendCommand(op.RunId, RunCommand.Cancel);
        return true;
    }

    private bool Licensed(out string? reason) => LicenseEnforcement.CanUseVmBackup(_licenses.GetStatus().License, out reason);
}
