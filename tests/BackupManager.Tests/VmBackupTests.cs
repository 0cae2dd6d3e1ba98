/*
 * Drives VM backup, verify, restore, scheduling, inventory refresh and cancellation through
 * services resolved from a real dependency-injection container, each test with its own database.
 * The static constructor puts stubs/hyperv ahead of the rest of PATH, so any powershell.exe call
 * lands in that stub, and it points HYPERV_STANDIN_ROOT at HyperVRoot, the folder shared by all
 * tests where VM folders live. HyperVJob seeds such a VM with a random disk and saves a host and a
 * job. Tests then call VmBackupRunner or VmBackupService and inspect files, the operations list
 * and the run status store. The VMware test instead serves its VM over HTTPS from StandInServer.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using BackupManager.Core.DependencyInjection;
using BackupManager.Core.Localization;
using BackupManager.Core.Logging;
using BackupManager.Core.Monitoring;
using BackupManager.Core.VmBackup;
using BackupManager.StandIns;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.Tests;

/// <summary>Hyper-V goes through stubs/hyperv/powershell.exe (first on PATH), VMware through the "vmware" stand-in over HTTPS.</summary>
public class VmBackupTests
{
    /// <summary>
    /// Static field initializers run before the static constructor body, so this folder exists when
    /// its path is put in the environment.
    /// </summary>
    private static readonly string HyperVRoot = Temp();

    static VmBackupTests()
    {
        // Walks up from the test output folder until stubs/hyperv/powershell.exe is found.
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "hyperv", "powershell.exe"))) dir = Path.GetDirectoryName(dir)!;
        // Prepending the folder makes this powershell.exe win the PATH lookup; the change holds
        // for the whole process.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs", "hyperv") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("HYPERV_STANDIN_ROOT", HyperVRoot);
    }

    private static string Temp() => Directory.CreateTempSubdirectory("bm-vm-").FullName;

    private static ServiceProvider Services()
    {
        // The database is added as a singleton after AddBackupManager, so every resolved service
        // shares this test's database.
        var services = new ServiceCollection().AddBackupManager(DesktopLogSource.Desktop);
        services.AddSingleton(TestData.NewDatabase());
        return services.BuildServiceProvider();
    }

    /// <summary>A running VM on the Hyper-V stand-in, its local host and a job exporting it to a folder of its own.</summary>
    private static (VmBackupJob Job, byte[] Disk) HyperVJob(VmBackupRunner runner, VmBackupMode mode = VmBackupMode.ExportOnly)
    {
        // The first six hex characters of a new Guid keep VM folder names apart in the shared
        // HyperVRoot.
        var name = "vm-" + Guid.NewGuid().ToString("N")[..6];
        var id = Guid.NewGuid().ToString();
        var vm = Path.Combine(HyperVRoot, name);
        Directory.CreateDirectory(Path.Combine(vm, "Virtual Hard Disks"));
        // The VM's configuration is a .vmcx file holding JSON with its Id, Name and Running state,
        // the same fields the restore test reads back.
        File.WriteAllText(Directory.CreateDirectory(Path.Combine(vm, "Virtual Machines")).FullName + "/" + id + ".vmcx", new JsonObject { ["Id"] = id, ["Name"] = name, ["State"] = "Running" }.ToJsonString());
        // 200,000 random bytes make any change to the copied disk show up in a byte comparison.
        var disk = RandomNumberGenerator.GetBytes(200_000);
        File.WriteAllBytes(Path.Combine(vm, "Virtual Hard Disks", name + ".vhdx"), disk);
        var host = new VmHost { DisplayName = "local", Type = HypervisorType.HyperV };
        runner.Hosts.Save(host);
        var job = new VmBackupJob
        {
            Name = name, HostId = host.Id, VmId = id, VmName = name, Type = HypervisorType.HyperV, Mode = mode, RetentionCount = 1,
            Schedule = new VmSchedule { Kind = VmScheduleKind.Daily, Hour = 10 }, DestinationPath = Temp(),
        };
        runner.Jobs.Save(job);
        return (job, disk);
    }

    [Fact]
    public void HyperV_vm_is_exported_from_a_checkpoint_and_only_the_jobs_number_of_exports_is_kept()
    {
        using var services = Services();
        var runner = services.GetRequiredService<VmBackupRunner>();
        var (job, disk) = HyperVJob(runner, VmBackupMode.CheckpointExport);

        Assert.True(runner.Backup(job).Success);
        // With a retention of one, this second backup must leave only its own export folder under
        // destination/VmName.
        var result = runner.Backup(job);

        Assert.True(result.Success, result.Error);
        Assert.Equal(new[] { result.BackupPath }, Directory.GetDirectories(Path.Combine(job.DestinationPath!, job.VmName)));
        Assert.Equal(disk, File.ReadAllBytes(Path.Combine(result.BackupPath!, job.VmName, "Virtual Hard Disks", job.VmName + ".vhdx")));
        // The checkpoint taken for the export must be gone afterwards, leaving no subfolder under
        // Snapshots.
        Assert.Empty(Directory.GetDirectories(Path.Combine(HyperVRoot, job.VmName, "Snapshots")));
        var op = runner.Operations.GetAll().First();
        Assert.Equal((VmOperationKind.Backup, "Succeeded", "Succeeded"), (op.Kind, op.Status, runner.Jobs.Get(job.Id)!.LastResult));
        // The recorded bytes must exceed the 200,000-byte disk, so the count covers more than the
        // disk file alone.
        Assert.True(op.Bytes > disk.Length);
    }

    [Fact]
    public async Task Vmware_vm_is_downloaded_over_https_from_a_snapshot_without_its_memory()
    {
        await using var server = StandInServer.Start("vmware", https: true);
        // These credentials match the Username and password set on the host below.
        File.WriteAllText(Path.Combine(server.DataDir, "account.json"), """{"user":"root","password":"pw"}""");
        var vmDir = Directory.CreateDirectory(Path.Combine(server.DataDir, "vms", "vm-7")).FullName;
        File.WriteAllText(Path.Combine(vmDir, "vm.json"), """{"name":"db","powerState":"poweredOn","guestOs":"win"}""");
        // 3 << 20 is 3,145,728 bytes, much larger than the Hyper-V test disk.
        var disk = RandomNumberGenerator.GetBytes(3 << 20);
        File.WriteAllBytes(Path.Combine(vmDir, "db.vmdk"), disk);
        // A memory file beside the disk lets the test show that the backup leaves it out.
        File.WriteAllText(Path.Combine(vmDir, "db.vmem"), "memory");
        using var services = Services();
        var service = services.GetRequiredService<VmBackupService>();
        var host = new VmHost { DisplayName = "esx", Type = HypervisorType.Vmware, Host = "127.0.0.1", Port = new Uri(server.BaseUrl).Port, Username = "root", PasswordEncrypted = "pw" };
        service.Hosts.Save(host);

        // Without IgnoreSslErrors the HTTPS server's certificate is not accepted: TestConnection
        // returns null and LastTestOk is stored as false.
        Assert.Null(service.TestConnection(host));
        Assert.False(service.Hosts.Get(host.Id)!.LastTestOk);
        host.IgnoreSslErrors = true;
        // With certificate errors ignored, the same call returns 1.
        Assert.Equal(1, service.TestConnection(host));
        var vm = service.ListVms(host).Single();
        Assert.Equal(("db", true, "win"), (vm.Name, vm.IsPoweredOn, vm.GuestOs));

        // The job is never saved to the job store; it is passed straight to Backup with
        // verification switched on.
        var result = services.GetRequiredService<VmBackupRunner>().Backup(new VmBackupJob { HostId = host.Id, VmId = vm.Id, VmName = vm.Name,
            Type = HypervisorType.Vmware, Mode = VmBackupMode.CheckpointExport, VerifyAfterBackup = true, DestinationPath = Temp() });

        Assert.True(result.Success, result.Error);
        Assert.Equal(disk, File.ReadAllBytes(Path.Combine(result.BackupPath!, "db.vmdk")));
        Assert.False(File.Exists(Path.Combine(result.BackupPath!, "db.vmem")));
        // The snapshot taken for the download must be removed, leaving no folder under snapshots.
        Assert.Empty(Directory.GetDirectories(Path.Combine(server.DataDir, "snapshots")));
        Assert.Equal("Succeeded", service.Operations.GetAll().Single().Status);
    }

    [Fact]
    public void Verify_finds_a_damaged_export_and_refuses_a_folder_that_is_no_export()
    {
        using var services = Services();
        var service = services.GetRequiredService<VmBackupService>();
        var runner = services.GetRequiredService<VmBackupRunner>();
        var (job, _) = HyperVJob(runner);
        var path = runner.Backup(job).BackupPath!;
        Assert.True(service.Verify(path).Success);

        var disk = Path.Combine(path, job.VmName, "Virtual Hard Disks", job.VmName + ".vhdx");
        var bytes = File.ReadAllBytes(disk);
        // Flipping every bit of one byte changes the disk's content but not its size, so Verify
        // must notice the content.
        bytes[1000] ^= 0xFF;
        File.WriteAllBytes(disk, bytes);

        // The error names the damaged file by its path inside the export, with forward slashes.
        Assert.Equal(Loc.F("vm.verify_damaged", $"{job.VmName}/Virtual Hard Disks/{job.VmName}.vhdx"), service.Verify(path).Error);
        // The destination folder itself has no export manifest and is refused.
        Assert.Equal(Loc.T("vm.verify_no_manifest"), service.Verify(job.DestinationPath!).Error);
    }

    [Fact]
    public void Restore_brings_a_vm_back_under_a_new_name_and_is_licence_gated()
    {
        using var services = Services();
        var runner = services.GetRequiredService<VmBackupRunner>();
        var (job, disk) = HyperVJob(runner);
        // A new name and a new id let the restored VM sit beside the original, which still exists
        // in HyperVRoot.
        var request = new VmRestoreRequest { HostId = job.HostId, BackupPath = runner.Backup(job).BackupPath!, NewName = job.VmName + "-copy", GenerateNewId = true, PowerOnAfterRestore = true };

        // VmBackupService refuses the restore because no licence is activated, while
        // VmBackupRunner.Restore on the same request goes ahead below.
        Assert.Equal(Loc.T("licensing.status_notactivated"), services.GetRequiredService<VmBackupService>().Restore(request).Error);
        var result = runner.Restore(request);

        Assert.True(result.Success, result.Error);
        var restored = Path.Combine(HyperVRoot, request.NewName);
        Assert.Equal(disk, File.ReadAllBytes(Path.Combine(restored, "Virtual Hard Disks", job.VmName + ".vhdx")));
        var config = JsonNode.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(restored, "Virtual Machines"))[0]))!;
        // PowerOnAfterRestore leaves the restored VM in the Running state under its new name.
        Assert.Equal((request.NewName, "Running"), ((string)config["Name"]!, (string)config["State"]!));
        Assert.NotEqual(job.VmId, (string)config["Id"]!);
        // A second restore to the same name fails with restore_exists, and GetAll()[0] must then
        // be that failed Restore.
        Assert.Equal(Loc.F("vm.restore_exists", request.NewName), runner.Restore(request).Error);
        Assert.Equal((VmOperationKind.Restore, "Failed"), (runner.Operations.GetAll()[0].Kind, runner.Operations.GetAll()[0].Status));
    }

    [Fact]
    public void A_backup_kept_only_as_an_archive_restores_and_verifies()
    {
        using var services = Services();
        var runner = services.GetRequiredService<VmBackupRunner>();
        var (job, disk) = HyperVJob(runner);
        (job.ArchiveAfterExport, job.DeleteExportAfterArchive) = (true, true);
        var archive = runner.Backup(job).BackupPath!;
        var request = new VmRestoreRequest { HostId = job.HostId, BackupPath = archive, NewName = job.VmName + "-copy", GenerateNewId = true };

        var result = runner.Restore(request);

        Assert.True(result.Success, result.Error);
        Assert.Equal(disk, File.ReadAllBytes(Path.Combine(HyperVRoot, request.NewName, "Virtual Hard Disks", job.VmName + ".vhdx")));
        // Doubling the separator before the file name checks that Verify accepts a path to the
        // archive that is not normalized.
        var spelledApart = Path.GetDirectoryName(archive) + new string(Path.DirectorySeparatorChar, 2) + Path.GetFileName(archive);
        var verified = services.GetRequiredService<VmBackupService>().Verify(spelledApart);
        Assert.True(verified.Success, verified.Error);
        // Only the archive remains in its folder, so the export was deleted and neither restore
        // nor verify left files beside it.
        Assert.Equal(new[] { archive }, Directory.GetFileSystemEntries(Path.GetDirectoryName(archive)!));
    }

    [Fact]
    public void Scheduler_runs_a_due_job_once_and_the_licence_gate_refuses_it()
    {
        using var services = Services();
        var (job, _) = HyperVJob(services.GetRequiredService<VmBackupRunner>());
        var scheduler = services.GetRequiredService<VmBackupScheduler>();
        // The daily job is due at 10:00, so runs at 9:00 and 9:59 find nothing, 10:00:30 finds the
        // job once, and 10:02 does not run it again.
        var morning = new DateTime(2025, 3, 5, 9, 0, 0);

        Assert.Equal(0, scheduler.RunDue(morning));
        Assert.Equal(0, scheduler.RunDue(morning.AddMinutes(59)));
        Assert.Equal(1, scheduler.RunDue(morning.AddMinutes(60.5)));
        Assert.Equal(0, scheduler.RunDue(morning.AddMinutes(62)));

        var op = Assert.Single(services.GetRequiredService<VmBackupService>().Operations.GetAll());
        // The scheduler passes the licence gate, so its one run is recorded as Failed with the
        // not-activated message and nothing is exported.
        Assert.Equal(("Failed", Loc.T("licensing.status_notactivated")), (op.Status, op.Error));
        Assert.Empty(Directory.GetDirectories(job.DestinationPath!));
    }

    [Fact]
    public async Task Refresher_fills_the_inventory_and_notes_the_discovery_time()
    {
        using var services = Services();
        var (job, disk) = HyperVJob(services.GetRequiredService<VmBackupRunner>());
        var inventory = services.GetRequiredService<VmInventoryStore>();
        var refresher = services.GetRequiredService<VmInventoryRefresher>();

        refresher.Start();
        // Up to 600 polls of 100 ms give the refresher about a minute to finish its first
        // discovery.
        for (var i = 0; i < 600 && inventory.LastDiscoverUtc is null; i++) await Task.Delay(100);
        refresher.Stop();

        var vm = inventory.GetAll().Single(v => v.Name == job.VmName);
        // DisksBytes must equal the single 200,000-byte disk, and the VM must show as powered on.
        Assert.Equal((job.VmId, job.HostId, true, (long)disk.Length), (vm.Id, vm.HostId, vm.IsPoweredOn, vm.DisksBytes));
        Assert.InRange(inventory.LastDiscoverUtc!.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
    }

    [Fact]
    public async Task A_cancelled_backup_ends_as_interrupted()
    {
        using var services = Services();
        var runner = services.GetRequiredService<VmBackupRunner>();
        var (job, _) = HyperVJob(runner);
        // Sixty seconds per export leave time to cancel in the middle; the finally block clears
        // the variable so later tests run at normal speed.
        Environment.SetEnvironmentVariable("HYPERV_STANDIN_EXPORT_SECONDS", "60");
        try
        {
            // Backup runs on a pool thread, so the test can cancel it while it is still working.
            var backup = Task.Run(() => runner.Backup(job));
            var runs = services.GetRequiredService<RunStatusStore>();
            // Cancelling waits until the VM run reports the BackingUp phase, so the cancel lands
            // during the export.
            for (var i = 0; i < 600 && !runs.GetActiveRuns().Any(r => r.IsVm && r.Phase == RunPhase.BackingUp); i++) await Task.Delay(100);
            Assert.True(services.GetRequiredService<VmBackupService>().Cancel(runner.Operations.GetAll().Single().Id));

            var result = await backup.WaitAsync(TimeSpan.FromSeconds(60));

            Assert.False(result.Success);
            Assert.Equal("Interrupted", runner.Operations.GetAll().Single().Status);
            Assert.Equal(RunState.Cancelled, runs.GetRecent(TimeSpan.FromMinutes(5)).Single().State);
            // No partial export folder is left under the destination.
            Assert.Empty(Directory.GetDirectories(Path.Combine(job.DestinationPath!, job.VmName)));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HYPERV_STANDIN_EXPORT_SECONDS", null);
        }
    }
}
