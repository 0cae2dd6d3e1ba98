/*
 * Finds the 7-Zip program and runs it as a child process. ExecutablePath looks in each PATH folder
 * and, on Windows, the 7-Zip folders under both Program Files folders, taking the first where the
 * program exists. RunAsync starts it with the caller's arguments and turns the percentages it
 * prints into progress. A non-zero exit code becomes an IOException carrying 7z's error text.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace BackupManager.Core.Compression;

/// <summary>Runs the 7-Zip program (7z.exe on Windows, 7z from p7zip elsewhere).</summary>
public static class SevenZipService
{
    /// <summary>The program's path, or null when 7-Zip is not installed.</summary>
    public static string? ExecutablePath
    {
        get
        {
            var name = OperatingSystem.IsWindows() ? "7z.exe" : "7z";
            var folders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).ToList();
            if (OperatingSystem.IsWindows())
                folders.AddRange(new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                    .Select(f => Path.Combine(Environment.GetFolderPath(f), "7-Zip")));
            // Empty PATH entries are skipped, so they do not resolve to the bare program name in
            // the current folder.
            return folders.Where(f => f.Length > 0).Select(f => Path.Combine(f, name)).FirstOrDefault(File.Exists);
        }
    }

    public static bool IsAvailable => ExecutablePath is not null;

    /// <summary>Runs 7z with <paramref name="args"/>, reporting its percentage (0..1); throws with 7z's message on failure.</summary>
    public static async Task RunAsync(IEnumerable<string> args, IProgress<double>? progress, CancellationToken ct)
    {
        var start = new ProcessStartInfo(ExecutablePath ?? throw new InvalidOperationException(Localization.Loc.T("engine.sevenzip_missing")))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // -bsp1 sends progress percentages to standard output, where the loop below reads them. -y
        // answers yes to every prompt, so the hidden process never waits for input.
        foreach (var arg in args.Append("-bsp1").Append("-y")) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Cancelling kills 7z and its child processes; the exception for a process that has
        // already exited is ignored.
        using var kill = ct.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } });
        // Standard error is read alongside standard output, so neither pipe fills up and stalls
        // 7z.
        var error = process.StandardError.ReadToEndAsync(ct);
        var buffer = new char[4096];
        int read;
        // A chunk may hold several percentages, and each is reported as a fraction: "42%" becomes
        // 0.42.
        while ((read = await process.StandardOutput.ReadAsync(buffer, ct)) > 0)
            foreach (Match m in Regex.Matches(new string(buffer, 0, read), @"(\d{1,3})%"))
                progress?.Report(int.Parse(m.Groups[1].Value) / 100.0);
        await process.WaitForExitAsync(ct);
        if (process.ExitCode != 0)
            throw new IOException(Localization.Loc.F("engine.sevenzip_failed", process.ExitCode, (await error).Trim()));
    }
}
