using System.Text.Json;
using BackupManager.Core.Config;

namespace BackupManager.Core.VmBackup;

/// <summary>The VMs last found on each host, and when discovery last ran (null: it is due).</summary>
public class VmInventoryStore
{
    private readonly AppDatabase _database;

    public VmInventoryStore(AppDatabase database)
    {
        _database = database;
    }

    public DateTime? LastDiscoverUtc
    {
        get
        {
            using var connection = _database.Open();
            // A missing row or a NULL stamp reads as null, meaning discovery is due.
            return AppDatabase.Scalar(connection, "SELECT LastTicks FROM VmDiscovery WHERE Id = 1") is long ticks
                ? new DateTime(ticks, DateTimeKind.Utc) : null;
        }
    }

    public IReadOnlyList<VmInfo> GetAll()
    {
        var vms = new List<VmInfo>();
        using var connection = _database.Open();
        using var command = AppDatabase.Command(connection, "SELECT Json FROM VmInventory ORDER BY rowid");
        using var reader = command.ExecuteReader();
        while (reader.Read()) vms.Add(JsonSerializer.Deserialize<VmInfo>(reader.GetString(0))!);
        return vms;
    }

    /// <summary>Makes discovery due now (the refresher and the page both act on it).</summary>
    public void RequestDiscover() => Stamp(null);

    /// <summary>Replaces one host's VMs and notes the discovery time.</summary>
    public void ReplaceHost(string hostId, List<VmInfo> vms)
    {
        using (var connection = _database.Open())
        using (var transaction = connection.BeginTransaction())
        {
            // Delete and inserts share one transaction, so readers never see a host half replaced.
            AppDatabase.Execute(connection, "DELETE FROM VmInventory WHERE HostId = $host", ("$host", hostId));
            foreach (var vm in vms)
            {
                // Each VM is tagged with the host it is stored under; the passed objects are
                // changed in place.
                vm.HostId = hostId;
                AppDatabase.Execute(connection, "INSERT OR REPLACE INTO VmInventory (HostId, Id, Json) VALUES ($host, $id, $json)",
                    ("$host", hostId), ("$id", vm.Id), ("$json", JsonSerializer.Serialize(vm)));
            }
            transaction.Commit();
        }
        // Any one host's replacement moves the single discovery stamp, after the commit.
        Stamp(DateTime.UtcNow.Ticks);
    }

    public void DeleteHost(string hostId)
    {
        using var connection = _database.Open();
        // Removing a host's VMs leaves the discovery stamp untouched.
        AppDatabase.Execute(connection, "DELETE FROM VmInventory WHERE HostId = $host", ("$host", hostId));
    }

    private void Stamp(long? ticks)
    {
        using var connection = _database.Open();
        // Discovery state is a single row with Id 1.
        AppDatabase.Execute(connection, "INSERT OR REPLACE INTO VmDiscovery (Id, LastTicks) VALUES (1, $ticks)", ("$ticks", ticks));
    }
}
