using System.Diagnostics;
using System.Text.Json;

namespace BackupManager.Core.VmBackup;

/// <summary>
/// Runs Hyper-V cmdlets through powershell.exe; a remote host is reached through the cmdlets' own
/// -ComputerName and -Credential (the password goes in the environment, never on the command line).
/// </summary>
internal sealed class HyperVClient
{
    /// <summary>
    /// Every script run by this client targets this host; a remote host is reached through the
    /// prelude built in Run.
    /// </summary>
    private readonly VmHost _host;

    public HyperVClient(VmHost host)
    {
        _host = host;
    }

    public List<VmInfo> ListVms()
    {
        var output = Run("Get-VM | ForEach-Object { [pscustomobject]@{ Id = [string]$_.Id; Name = $_.Name; State = [string]$_.State; " +
            "SizeBytes = [long]($_.HardDrives | Get-VHD | Measure-Object -Property FileSize -Sum).Sum } } | ConvertTo-Json -Compress", null);
        var vms = new List<VmInfo>();
        // A host with no VMs returns empty output, which JsonDocument.Parse would reject.
        if (string.IsNullOrWhiteSpace(output)) return vms;
        using var doc = JsonDocument.Parse(output);
        // ConvertTo-Json emits a single object rather than an array when exactly one VM comes
        // back, so a lone object is wrapped into a one-item list.
        var items = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToList() : new() { doc.RootElement };
        foreach (var item in items)
        {
            var state = item.GetProperty("State").GetString() ?? "";
            vms.Add(new VmInfo
            {
                Id = item.GetProperty("Id").GetString() ?? "",
                Name = item.GetProperty("Name").GetString() ?? "",
                PowerState = state,
                IsPoweredOn = state == "Running",
                DisksBytes = item.TryGetProperty("SizeBytes", out var size) && size.ValueKind == JsonValueKind.Number ? size.GetInt64() : 0,
            });
        }
        return vms;
    }

    /// <summary>Exports the VM into <paramref name="folder"/> (as folder\VmName), from a checkpoint when the job says so.</summary>
    public void Export(VmBackupJob job, string folder, Action check)
    {
        var name = Quote(job.VmName);
        if (job.Mode == VmBackupMode.ExportOnly)
        {
            Run($"Export-VM -Name {name} -Path {Quote(folder)}", check);
            return;
        }
        // The random 8-hex-digit suffix keeps the checkpoint name from clashing with checkpoints
        // already on the VM, and the same name removes it afterwards.
        var checkpoint = Quote("BackupManager-" + Guid.NewGuid().ToString("N")[..8]);
        // The VM's checkpoint type is set to the job's mode before the checkpoint is taken, in the
        // same script.
        Run($"Set-VM -Name {name} -CheckpointType {job.CheckpointMode}; Checkpoint-VM -Name {name} -SnapshotName {checkpoint}", check);
        try
        {
            Run($"Export-VMSnapshot -VMName {name} -Name {checkpoint} -Path {Quote(folder)}", check);
        }
        finally
        {
            // Removal runs even when the export throws or is cancelled, and gets no check so a
            // pending cancel cannot skip it.
            Run($"Remove-VMSnapshot -VMName {name} -Name {checkpoint}", null);
        }
    }

    /// <summary>Imports a copy of an exported VM under <paramref name="name"/>, replacing a VM of that name when asked.</summary>
    public void Import(string configFile, string name, VmRestoreRequest request, bool replace, Action check)
    {
        // SilentlyContinue lets the script go on when no VM of that name exists; under the Stop
        // preference the lookup would otherwise fail the import.
        var script = replace ? $"Get-VM -Name {Quote(name)} -ErrorAction SilentlyContinue | Remove-VM -Force; " : "";
        // -Copy imports from a copy and leaves the export files in place, so the same export can
        // be restored again.
        script += $"$vm = Import-VM -Path {Quote(configFile)} -Copy" + (request.GenerateNewId ? " -GenerateNewId" : "");
        if (!string.IsNullOrWhiteSpace(request.VmPath))
        {
            var path = Path.Combine(request.VmPath, name);
            script += $" -VirtualMachinePath {Quote(path)} -VhdDestinationPath {Quote(Path.Combine(path, "Virtual Hard Disks"))}";
        }
        // The imported VM keeps its exported name until Rename-VM gives it the requested one.
        script += $"; Rename-VM -VM $vm -NewName {Quote(name)}" + (request.PowerOnAfterRestore ? "; Start-VM -VM $vm" : "");
        Run(script, check);
    }

    /// <summary>Runs a script and returns its output; a failed script throws with PowerShell's error text.</summary>
    private string Run(string script, Action? check)
    {
        // Stop turns cmdlet errors into a non-zero exit with the message on stderr, which Run
        // reports as the exception text.
        var prelude = "$ErrorActionPreference = 'Stop'; $ProgressPreference = 'SilentlyContinue'; ";
        var info = new ProcessStartInfo("powershell.exe")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        if (!_host.IsLocalHyperV)
        {
            // The password reaches the child only through its environment, so it never appears
            // among the process arguments.
            info.Environment["BM_HV_PASSWORD"] = _host.PasswordEncrypted;
            // Default parameter values point every *-VM* and *-VHD cmdlet at the remote host, so
            // scripts need no -ComputerName of their own; the *-VHD cmdlets get no credential.
            prelude += $"$c = New-Object System.Management.Automation.PSCredential({Quote(_host.Username)}, " +
                "(ConvertTo-SecureString $env:BM_HV_PASSWORD -AsPlainText -Force)); " +
                $"$PSDefaultParameterValues = @{{ '*-VM*:ComputerName' = {Quote(_host.Host)}; '*-VM*:Credential' = $c; '*-VHD:ComputerName' = {Quote(_host.Host)} }}; ";
        }
        foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", prelude + script })
            info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Both streams are drained asynchronously before waiting, so a full pipe cannot stall the
        // child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // Polling every 200 ms lets check pause or cancel; a throw from it kills the whole process
        // tree before it propagates.
        while (!process.WaitForExit(200))
        {
            try
            {
                check?.Invoke();
            }
            catch
            {
                process.Kill(true);
                throw;
            }
        }
        // The untimed wait also lets the redirected streams reach their end before the results are
        // read.
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException(error.Result.Trim() is { Length: > 0 } text ? text : "powershell.exe exit code " + process.ExitCode);
        return output.Result;
    }

    /// <summary>
    /// Single-quoted PowerShell strings expand nothing; doubling an embedded quote is their only
    /// escape.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
}
