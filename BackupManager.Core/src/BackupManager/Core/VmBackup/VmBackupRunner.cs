using System.Security.Cryptography;
using System.Text.Json;
using BackupManager.Core.Compression;
using BackupManager.Core.Config;
using BackupManager.Core.Licensing;
using BackupManager.Core.Localization;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Monitoring;
using BackupManager.Core.Transfer;

namespace BackupManager.Core.VmBackup;

/// <summary>
/// Does the VM work below the licence gate (which <see cref="VmBackupService"/> holds): exports and
/// restores through the host's client, verifies exports against their manifest, keeps the job's
/// number of exports, archives and uploads, and records each operation and its run.
/// </summary>
public class VmBackupRunner
{
    private const string ManifestFile = "manifest.json";
    private readonly AppSettings _settings;
    private readonly RunStatusStore _runs;
    private readonly ArchiveService _archives;
    private readonly RemoteUploadService _uploads;

    public VmBackupRunner(AppDatabase database, AppSettings settings, RunStatusStore runs, ArchiveService archives, RemoteUploadService uploads)
    {
        _settings = settings;
        _runs = runs;
        _archives = archives;
        _uploads = uploads;
        // Operations sort by start ticks so GetAll lists them newest first; jobs and hosts get
        // sort 0 and keep insertion order.
        Jobs = new VmStore<VmBackupJob>(database, "VmJobs");
        Hosts = new VmStore<VmHost>(database, "VmHosts");
        Operations = new VmStore<VmOperation>(database, "VmOperations", o => o.StartTime.Ticks);
    }

    public VmStore<VmBackupJob> Jobs { get; }
    public VmStore<VmHost> Hosts { get; }
    public VmStore<VmOperation> Operations { get; }

    public List<VmInfo> ListVms(VmHost host)
    {
        List<VmInfo> vms;
        if (host.Type == HypervisorType.HyperV) vms = new HyperVClient(host).ListVms();
        else
            using (var client = new VmwareClient(host)) vms = client.ListVms();
        // Discovered VMs are tagged with the host and hypervisor they came from.
        foreach (var vm in vms) (vm.HostId, vm.Type) = (host.Id, host.Type);
        return vms;
    }

    /// <summary>Backs up the job's VM and notes the result on the job.</summary>
    public VmResult Backup(VmBackupJob job)
    {
        var host = Hosts.Get(job.HostId);
        // Without its host the backup is recorded as a failed operation and nothing runs.
        var result = host is null
            ? Refuse(job, Loc.T("vm.host_missing"))
            : Run(VmOperationKind.Backup, host, job.VmName, job.Id, run => Export(job, host, run));
        // The job's last run and result are saved on success and on failure alike.
        job.LastRunUtc = DateTime.UtcNow;
        job.LastResult = result.Success ? "Succeeded" : result.Error;
        Jobs.Save(job);
        return result;
    }

    /// <summary>Records a backup that was not started, as failed with <paramref name="reason"/>.</summary>
    internal VmResult Refuse(VmBackupJob job, string reason)
    {
        Operations.Save(new VmOperation
        {
            HostId = job.HostId, JobId = job.Id, VmName = job.VmName, Type = job.Type, StartTime = DateTime.UtcNow,
            Duration = TimeSpan.Zero, Status = "Failed", Error = reason,
        });
        return new VmResult(false, reason);
    }

    public VmResult Restore(VmRestoreRequest request) => FromExport(request.BackupPath, export => Restore(request, export));

    private VmResult Restore(VmRestoreRequest request, string export)
    {
        var manifest = ReadManifest(export);
        if (manifest is null) return new VmResult(false, Loc.T("vm.verify_no_manifest"));
        // A restore goes to TargetHostId when given, else to the original host, and that host must
        // be of the export's hypervisor type.
        var host = Hosts.Get(request.TargetHostId ?? request.HostId);
        if (host is null || host.Type != manifest.Type) return new VmResult(false, Loc.T("vm.host_missing"));
        var name = request.NewName ?? manifest.VmName;
        return Run(VmOperationKind.Restore, host, name, null, run =>
        {
            run.Phase(RunPhase.Verifying, false);
            // Restore verifies the export against its manifest even when the backup job did not.
            var verified = Verify(export, run.Check);
            if (!verified.Success) throw new InvalidOperationException(verified.Error);
            // Names match case-insensitively; an existing VM is replaced only when
            // OverwriteExisting is set.
            var exists = ListVms(host).Any(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (exists && !request.OverwriteExisting) throw new InvalidOperationException(Loc.F("vm.restore_exists", name));
            run.Phase(RunPhase.Copying, false);
            if (host.Type == HypervisorType.HyperV)
            {
                // The first .vmcx found anywhere under the export is taken as the VM
                // configuration.
                var config = Directory.EnumerateFiles(export, "*.vmcx", SearchOption.AllDirectories).FirstOrDefault()
                    ?? throw new InvalidOperationException(Loc.T("vm.verify_no_manifest"));
                new HyperVClient(host).Import(config, name, request, exists, run.Check);
            }
            else
            {
                using var client = new VmwareClient(host);
                var vmId = client.CreateVm(name, request.Datastore, exists);
                long done = 0, total = manifest.Files.Sum(f => f.Size);
                foreach (var file in manifest.Files)
                {
                    using (var source = File.OpenRead(Path.Combine(export, file.Path))) client.Upload(vmId, file.Path, source);
                    run.Progress(done += file.Size, total);
                }
                if (request.PowerOnAfterRestore) client.PowerOn(vmId);
            }
            run.Bytes = manifest.Files.Sum(f => f.Size);
            // The path the caller gave is recorded, not the temporary extraction folder.
            return request.BackupPath;
        });
    }

    /// <summary>Checks every file of an export against the sizes and SHA-256 hashes in its manifest.</summary>
    public VmResult Verify(string backupPath) => FromExport(backupPath, export => Verify(export, null) with { BackupPath = backupPath });

    /// <summary>Runs <paramref name="work"/> on the export at <paramref name="backupPath"/>; an archive is first extracted into a folder beside it, removed afterwards.</summary>
    private VmResult FromExport(string backupPath, Func<string, VmResult> work)
    {
        // A path that is not a file is taken as an export folder and used as is.
        if (!File.Exists(backupPath)) return work(backupPath);
        var archive = ArchiveService.ArchiveOf(backupPath);
        var folder = Path.Combine(Path.GetDirectoryName(backupPath)!, "extract-" + Guid.NewGuid().ToString("N"));
        try
        {
            var name = Path.GetFileName(archive);
            // Every file in the archive's folder that maps to the same archive name is treated as
            // a part of one multi-part set.
            var parts = Directory.GetFiles(Path.GetDirectoryName(archive)!).Where(f => ArchiveService.ArchiveOf(Path.GetFileName(f)) == name).ToList();
            var password = _settings.Compression.PasswordProtected ? _settings.Compression.Password : null;
            try { _archives.ExtractAsync(parts, password, folder, CancellationToken.None).GetAwaiter().GetResult(); }
            catch (Exception ex) { return new VmResult(false, ex.Message); } // a damaged archive or a wrong password
            // An extracted archive holds the export as its top-level folder; with no subfolder,
            // the extraction folder itself is used.
            return work(Directory.EnumerateDirectories(folder).FirstOrDefault() ?? folder);
        }
        finally
        {
            // The extracted copy is removed whether the work succeeds or throws.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    private static VmResult Verify(string backupPath, Action? check)
    {
        var manifest = ReadManifest(backupPath);
        if (manifest is null) return new VmResult(false, Loc.T("vm.verify_no_manifest"));
        foreach (var file in manifest.Files)
        {
            check?.Invoke();
            var path = Path.Combine(backupPath, file.Path);
            // The size is checked before hashing, so a truncated file fails without being read;
            // checking stops at the first damaged file.
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size || Hash(path) != file.Sha256)
                return new VmResult(false, Loc.F("vm.verify_damaged", file.Path));
        }
        return new VmResult(true, null, backupPath);
    }

    private VmResult Run(VmOperationKind kind, VmHost host, string vmName, string? jobId, Func<VmRun, string> work)
    {
        var snapshot = new RunSnapshot { IsVm = true, JobName = vmName, Target = host.DisplayName, Phase = RunPhase.Preparing };
        // JobId is set only when the id parses as a Guid; restores pass null.
        if (Guid.TryParse(jobId, out var jobGuid)) snapshot.JobId = jobGuid;
        var op = new VmOperation { RunId = snapshot.RunId, HostId = host.Id, JobId = jobId, VmName = vmName, Kind = kind, Type = host.Type, StartTime = DateTime.UtcNow };
        // The operation is saved before the work starts so a running one shows in the list, and
        // saved again with its outcome.
        Operations.Save(op);
        using var run = new VmRun(_runs, snapshot);
        try
        {
            op.BackupPath = work(run);
            op.Status = "Succeeded";
            run.End(RunState.Succeeded, null);
        }
        catch (OperationCanceledException)
        {
            op.Status = "Interrupted";
            op.Error = Loc.T("vm.interrupted");
            run.End(RunState.Cancelled, op.Error);
        }
        catch (Exception ex)
        {
            op.Status = "Failed";
            op.Error = ex.Message;
            run.End(RunState.Failed, ex.Message);
            AppLogger.Error($"VM {kind} of {vmName} failed: {ex.Message}", ex);
        }
        op.Duration = DateTime.UtcNow - op.StartTime;
        op.Bytes = run.Bytes;
        // Speed is in MiB/s, with the duration floored at 1 ms to avoid dividing by zero: 2048 MiB
        // over 40 s gives 51.2.
        op.SpeedMBps = op.Bytes / 1048576.0 / Math.Max(0.001, op.Duration.Value.TotalSeconds);
        Operations.Save(op);
        return new VmResult(op.Status == "Succeeded", op.Error, op.BackupPath);
    }

    private string Export(VmBackupJob job, VmHost host, VmRun run)
    {
        // Characters invalid in file names become '_', so the VM name can serve as folder name and
        // file prefix.
        var prefix = string.Concat(job.VmName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var root = Path.Combine(job.DestinationPath ?? Path.Combine(_settings.BackupPath, "VM"), prefix);
        // The stamp is fixed-width local time down to milliseconds, so ordinal order of stamps is
        // time order, which retention relies on.
        var stamp = prefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        var folder = Path.Combine(root, stamp);
        Directory.CreateDirectory(folder);
        try
        {
            // Only the VMware copy allows pausing during the backup phase.
            run.Phase(RunPhase.BackingUp, host.Type == HypervisorType.Vmware);
            if (host.Type == HypervisorType.HyperV) new HyperVClient(host).Export(job, folder, run.Check);
            else ExportVmware(job, host, folder, run);
            run.Phase(RunPhase.Verifying, true);
            // The manifest covers every file in the folder, and their total size becomes the run's
            // byte count.
            run.Bytes = WriteManifest(folder, job.VmName, host.Type, run);
            if (job.VerifyAfterBackup && Verify(folder, run.Check) is { Success: false } verified)
                throw new InvalidOperationException(verified.Error);
        }
        catch
        {
            // A partial export folder is removed on any failure, cancellation included.
            Directory.Delete(folder, true);
            throw;
        }

        var backupPath = folder;
        if (job.ArchiveAfterExport)
        {
            run.Phase(RunPhase.Compressing, false);
            // The archive goes into root beside the export folder with the stamp as its base name,
            // so retention finds it under the same prefix.
            var files = _archives.CreateAsync(folder, root, stamp, null, run.Token).GetAwaiter().GetResult();
            var targets = job.UploadTargets ?? LicenseEnforcement.GetEnabledDestinations(_settings);
            if (targets.Count > 0)
            {
                run.Phase(RunPhase.Copying, false);
                var results = _uploads.UploadAsync(files, "VM/" + prefix, targets, null, null, run.Token).GetAwaiter().GetResult();
                // A single failed destination fails the whole operation; the local archive stays.
                if (results.Where(r => !r.Success).Select(r => r.Destination + ": " + r.Message).ToList() is { Count: > 0 } failed)
                    throw new InvalidOperationException(string.Join("; ", failed));
            }
            if (job.DeleteExportAfterArchive)
            {
                Directory.Delete(folder, true);
                // With the folder gone, the first archive part stands for the backup.
                backupPath = files[0];
            }
        }

        run.Phase(RunPhase.Cleanup, false);
        // Names are grouped by their first stamp-length characters so a folder and its archive
        // parts count as one backup; the newest groups are kept, at least one. With RetentionCount
        // 3, the three newest stamps survive, the one just made among them.
        var expired = Directory.EnumerateFileSystemEntries(root, prefix + "_*")
            .GroupBy(p => Path.GetFileName(p)[..Math.Min(Path.GetFileName(p).Length, stamp.Length)])
            .OrderByDescending(g => g.Key, StringComparer.Ordinal).Skip(Math.Max(1, job.RetentionCount)).SelectMany(g => g);
        foreach (var path in expired)
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else File.Delete(path);
        }
        return backupPath;
    }

    private static void ExportVmware(VmBackupJob job, VmHost host, string folder, VmRun run)
    {
        using var client = new VmwareClient(host);
        // A snapshot is taken only in checkpoint mode; otherwise the files are read without one.
        var snapshot = job.Mode == VmBackupMode.CheckpointExport ? client.CreateSnapshot(job.VmId, job.Quiesce, job.IncludeMemory) : null;
        try
        {
            var files = client.Files(job.VmId, snapshot);
            long done = 0, total = files.Sum(f => f.Size);
            var buffer = new byte[1 << 20];
            foreach (var file in files)
            {
                using var source = client.Download(job.VmId, snapshot, file.Name);
                using var target = File.Create(Path.Combine(folder, file.Name));
                int read;
                while ((read = source.Read(buffer)) > 0)
                {
                    target.Write(buffer, 0, read);
                    run.Progress(done += read, total);
                }
            }
        }
        finally
        {
            // The snapshot is deleted even when a download fails or is cancelled.
            if (snapshot is not null) client.DeleteSnapshot(job.VmId, snapshot);
        }
    }

    private static long WriteManifest(string folder, string vmName, HypervisorType type, VmRun run)
    {
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(path =>
        {
            run.Check();
            // Paths are stored relative to the export with '/' separators; Path.Combine on Windows
            // accepts them when verifying.
            return new VmManifestFile(Path.GetRelativePath(folder, path).Replace('\\', '/'), new FileInfo(path).Length, Hash(path));
        }).ToList();
        // The manifest is written after the file list is built, so it never lists itself.
        File.WriteAllText(Path.Combine(folder, ManifestFile), JsonSerializer.Serialize(new VmManifest(vmName, type, DateTime.UtcNow, files)));
        return files.Sum(f => f.Size);
    }

    private static VmManifest? ReadManifest(string backupPath)
    {
        var path = Path.Combine(backupPath, ManifestFile);
        // A path that is not a folder, such as an archive, yields no manifest.
        return Directory.Exists(backupPath) && File.Exists(path) ? JsonSerializer.Deserialize<VmManifest>(File.ReadAllText(path)) : null;
    }

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        // Uppercase hex, the same form that is written to and compared against the manifest.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private record VmManifest(string VmName, HypervisorType Type, DateTime CreatedUtc, List<VmManifestFile> Files);

    private record VmManifestFile(string Path, long Size, string Sha256);
}
