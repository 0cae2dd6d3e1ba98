using BackupManager.Core.Logging;

namespace BackupManager.Core.VmBackup;

/// <summary>Discovers each host's VMs into the inventory every <see cref="Period"/>, and soon after a discovery is requested.</summary>
public sealed class VmInventoryRefresher
{
    private readonly VmBackupService _service;
    private readonly VmInventoryStore _inventory;
    private readonly VmLoop _loop;

    public VmInventoryRefresher(VmBackupService service, VmInventoryStore inventory)
    {
        _service = service;
        _inventory = inventory;
        _loop = new VmLoop(TimeSpan.FromSeconds(15), RefreshIfDue);
    }

    public TimeSpan Period { get; init; } = TimeSpan.FromMinutes(30);

    public void Start() => _loop.Start();

    public void Stop() => _loop.Stop();

    private void RefreshIfDue()
    {
        // A null stamp, set by RequestDiscover, makes discovery due now; the 15-second tick picks
        // a request up within that time.
        if (_inventory.LastDiscoverUtc is { } last && DateTime.UtcNow - last < Period) return;
        foreach (var host in _service.Hosts.GetAll())
        {
            // One host's failure does not stop the others, and that host keeps its previous
            // inventory.
            try
            {
                _inventory.ReplaceHost(host.Id, _service.ListVms(host));
            }
            catch (Exception ex)
            {
                AppLogger.Error($"VM discovery on {host.DisplayName} failed: {ex.Message}", ex);
            }
        }
    }
}
