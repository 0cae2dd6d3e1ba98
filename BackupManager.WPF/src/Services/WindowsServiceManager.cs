/*
 * Wraps the Windows service control manager for one named service: status, start and stop go
 * through ServiceController, while install and uninstall run sc.exe with each argument passed
 * separately. Every method but GetStatus reports a success flag with a message instead of
 * throwing: localized "ok" text on success, otherwise the exception text or sc.exe's output. Start
 * and stop run on the thread pool and wait up to 30 seconds for the target state.
 */
using System.Diagnostics;
using System.ServiceProcess;
using BackupManager.Core.Localization;

namespace BackupManager.WPF.Services;

/// <summary>State of the backup Windows service as the service control manager reports it.</summary>
public enum ServiceRunState
{
    NotInstalled,
    Stopped,
    StartPending,
    StopPending,
    Running,
    Other
}

/// <summary>Installs, removes, starts and stops the backup Windows service.</summary>
public class WindowsServiceManager
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    public ServiceRunState GetStatus(string serviceName)
    {
        try
        {
            using var controller = Find(serviceName);
            // No controller gives a null status and so NotInstalled; Paused and the pause or
            // continue pending states map to Other.
            return controller?.Status switch
            {
                null => ServiceRunState.NotInstalled,
                ServiceControllerStatus.Running => ServiceRunState.Running,
                ServiceControllerStatus.Stopped => ServiceRunState.Stopped,
                ServiceControllerStatus.StartPending => ServiceRunState.StartPending,
                ServiceControllerStatus.StopPending => ServiceRunState.StopPending,
                _ => ServiceRunState.Other
            };
        }
        catch
        {
            // Any exception while querying, not only a missing service, reads as NotInstalled.
            return ServiceRunState.NotInstalled;
        }
    }

    public Task<(bool Success, string Message)> InstallAsync(string serviceName, string displayName, string exePath,
        string? accountName, string? accountPassword)
    {
        // sc.exe takes each "name=" and its value as separate arguments; the quotes keep a path
        // with spaces as one executable path, and "start= auto" makes the service start with
        // Windows.
        var args = new List<string> { "create", serviceName, "binPath=", $"\"{exePath}\"", "start=", "auto", "DisplayName=", displayName };
        if (!string.IsNullOrWhiteSpace(accountName))
            args.AddRange(new[] { "obj=", accountName, "password=", accountPassword ?? "" });
        return RunScAsync(args);
    }

    public async Task<(bool Success, string Message)> UninstallAsync(string serviceName)
    {
        // Only a Running service is stopped first; the stop's result is not checked, and delete
        // runs either way.
        if (GetStatus(serviceName) == ServiceRunState.Running) await StopAsync(serviceName);
        return await RunScAsync(new[] { "delete", serviceName });
    }

    public Task<(bool Success, string Message)> StartAsync(string serviceName) =>
        ControlAsync(serviceName, c => { c.Start(); c.WaitForStatus(ServiceControllerStatus.Running, Wait); });

    public Task<(bool Success, string Message)> StopAsync(string serviceName) =>
        ControlAsync(serviceName, c => { c.Stop(); c.WaitForStatus(ServiceControllerStatus.Stopped, Wait); });

    private static ServiceController? Find(string serviceName) =>
        ServiceController.GetServices().FirstOrDefault(s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));

    private static Task<(bool Success, string Message)> ControlAsync(string serviceName, Action<ServiceController> action) =>
        Task.Run(() =>
        {
            try
            {
                using var controller = Find(serviceName);
                if (controller is null) return (false, Loc.T("service.state_not_installed"));
                // A service that misses the target state within 30 seconds makes WaitForStatus
                // throw, which comes back as false with that message.
                action(controller);
                return (true, Loc.T("winsvc.ok"));
            }
            catch (Exception ex)
            {
                // ServiceController wraps Win32 failures in InvalidOperationException, so the
                // inner message is the one that names the cause.
                return (false, ex.InnerException?.Message ?? ex.Message);
            }
        });

    private static async Task<(bool Success, string Message)> RunScAsync(IEnumerable<string> args)
    {
        try
        {
            var info = new ProcessStartInfo("sc.exe") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            foreach (var a in args) info.ArgumentList.Add(a);
            using var process = Process.Start(info)!;
            // Output is read before waiting for exit, so a full output pipe cannot stall sc.exe
            // while this waits.
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            // A nonzero exit code returns sc.exe's trimmed standard output as the message.
            return process.ExitCode == 0 ? (true, Loc.T("winsvc.ok")) : (false, output.Trim());
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
