/*
 * Turns a backup source into the files to upload, and reads them back. CreateAsync asks Plan
 * whether the settings call for 7z, a password or volumes. If any does, the work goes to
 * SevenZipService; otherwise WriteZip builds a .zip in-process, and a single file with compression
 * off is not archived. Parts then lists what was written. When Security encryption is on, each
 * output is swapped for its BackupEncryption ".enc" file. ExtractAsync reverses this: it decrypts,
 * then unzips or runs 7z on the first part, and UsesSevenZip repeats the CreateAsync test ahead of
 * time.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using BackupManager.Core.Localization;
using BackupManager.Core.Models;

namespace BackupManager.Core.Compression;

/// <summary>Makes a backup's archive as <see cref="AppSettings.Compression"/> and <see cref="AppSettings.Security"/> say.</summary>
public class ArchiveService
{
    private readonly AppSettings _settings;

    public ArchiveService(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Archives a file or folder into <paramref name="outputFolder"/> as <paramref name="baseName"/> plus the format's
    /// extension; returns the files made (several parts when split), ready to upload.
    /// </summary>
    public async Task<IReadOnlyList<string>> CreateAsync(string sourcePath, string outputFolder, string baseName,
        IProgress<double>? progress, CancellationToken ct)
    {
        var c = _settings.Compression;
        var isFile = File.Exists(sourcePath);
        if (!isFile && !Directory.Exists(sourcePath)) throw new DirectoryNotFoundException(Loc.F("engine.source_missing", sourcePath));
        Directory.CreateDirectory(outputFolder);
        IReadOnlyList<string> files = new[] { sourcePath };
        // A folder always becomes an archive, at level 0 when compression is off. Only a single
        // file with compression disabled skips this block and is returned as it is.
        if (c.Enabled || !isFile)
        {
            var (sevenZ, password, split, size) = Plan(sourcePath, isFile);
            var level = c.Enabled ? Math.Clamp(c.Level, 0, 9) : 0;
            var archive = Path.Combine(outputFolder, baseName + (sevenZ ? ".7z" : ".zip"));
            try
            {
                // The in-process zip writer has no 7z format, password or volume support, so any
                // one of the three sends the work to the 7z program.
                if (sevenZ || password is not null || split)
                {
                    var args = new List<string> { "a", sevenZ ? "-t7z" : "-tzip", $"-mx={level}" };
                    // For 7z, -mhe=on also encrypts the file names in the header; a zip gets
                    // AES-256 entry encryption.
                    if (password is not null) args.AddRange(new[] { "-p" + password, sevenZ ? "-mhe=on" : "-mem=AES256" });
                    // Volume size is in MB and at least 1, so a SplitPartSizeMb of 0 or less still
                    // gives 1 MB parts, named archive.001, archive.002 and so on.
                    if (split) args.Add($"-v{Math.Max(1, c.SplitPartSizeMb)}m");
                    args.AddRange(new[] { archive, Path.GetFullPath(sourcePath) });
                    await SevenZipService.RunAsync(args, progress, ct);
                }
                else await Task.Run(() => WriteZip(sourcePath, isFile, archive, level, size, progress, ct), ct);
            }
            catch
            {
                // Removes whatever a failed or cancelled run left, whether a whole archive or some
                // volumes, before rethrowing. When nothing was written, Parts finds no files.
                foreach (var part in Parts(archive)) File.Delete(part);
                throw;
            }
            files = Parts(archive);
        }
        // Encryption applies whether or not an archive was made, so a single file passed through
        // is encrypted too; EncryptFileAsync deletes each plain file it replaces.
        if (!_settings.Security.EncryptEnabled) return files;
        var encrypted = new List<string>();
        foreach (var file in files) encrypted.Add(await BackupEncryption.EncryptFileAsync(file, _settings.Security.Password, ct));
        return encrypted;
    }

    /// <summary>The archive that one of <see cref="CreateAsync"/>'s files belongs to: its path without the part number and ".enc".</summary>
    public static string ArchiveOf(string file) => Regex.Replace(file, @"(\.\d{3})?(\.enc)?$", "", RegexOptions.IgnoreCase);

    /// <summary>
    /// Reads back what <see cref="CreateAsync"/> made: decrypts ".enc" files with the Security password, then unpacks
    /// the archive (the first of its parts) into <paramref name="outputFolder"/>; returns the files now there.
    /// </summary>
    public async Task<IReadOnlyList<string>> ExtractAsync(IReadOnlyList<string> archiveFiles, string? password, string outputFolder, CancellationToken ct)
    {
        Directory.CreateDirectory(outputFolder);
        var plain = new List<string>();
        var decrypted = new List<string>();
        // Ordinal order puts ".001" before ".002", so plain[0] below is the first volume of a
        // split set.
        foreach (var file in archiveFiles.Order(StringComparer.Ordinal))
        {
            if (!file.EndsWith(BackupEncryption.Extension, StringComparison.OrdinalIgnoreCase)) { plain.Add(file); continue; }
            // Dropping ".enc" restores the archive's own name: "set.7z.001.enc" is written as
            // "set.7z.001" in the output folder.
            var target = Path.Combine(outputFolder, Path.GetFileNameWithoutExtension(file));
            await BackupEncryption.DecryptFileAsync(file, _settings.Security.Password, target, ct);
            plain.Add(target);
            decrypted.Add(target);
        }
        // Only the first part is unpacked. 7z finds the following volumes beside it by name, which
        // is why every part is decrypted into the same folder.
        var first = plain[0];
        var extension = Path.GetExtension(first).ToLowerInvariant();
        // A zip without an archive password is read by ZipFile. A password-protected zip, a 7z or
        // a first volume needs the 7z program.
        if (extension == ".zip" && password is null)
            await Task.Run(() => ZipFile.ExtractToDirectory(first, outputFolder, overwriteFiles: true), ct);
        else if (extension is ".zip" or ".7z" or ".001")
            await SevenZipService.RunAsync(new[] { "x", "-p" + (password ?? ""), "-o" + outputFolder, first }, null, ct);
        else if (!decrypted.Contains(first))
            File.Copy(first, Path.Combine(outputFolder, Path.GetFileName(first)), true);
        else decrypted.Remove(first);
        // Decrypted archives are temporary copies and are deleted once unpacked. A decrypted plain
        // file that is itself the result was taken off this list above, so it stays.
        foreach (var file in decrypted) File.Delete(file);
        return Directory.GetFiles(outputFolder, "*", SearchOption.AllDirectories);
    }

    /// <summary>Whether <see cref="CreateAsync"/> makes this source's archive with 7z (which cannot be paused mid-way).</summary>
    public bool UsesSevenZip(string sourcePath)
    {
        // With compression off, CreateAsync never uses 7z, because Plan then reports no 7z, no
        // password and no split.
        if (!_settings.Compression.Enabled) return false;
        var (sevenZ, password, split, _) = Plan(sourcePath, File.Exists(sourcePath));
        return sevenZ || password is not null || split;
    }

    /// <summary>
    /// Every flag also requires Compression.Enabled. Size is the file's length, or the sum over
    /// every file under the folder. Split is chosen only when size exceeds the threshold:
    /// SplitThresholdMb 100 means more than 104,857,600 bytes. The password counts only when
    /// protection is on and the password is not empty.
    /// </summary>
    private (bool SevenZ, string? Password, bool Split, long Size) Plan(string sourcePath, bool isFile)
    {
        var c = _settings.Compression;
        var size = isFile ? new FileInfo(sourcePath).Length
            : Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        return (c.Enabled && string.Equals(c.Format, "7z", StringComparison.OrdinalIgnoreCase),
            c.Enabled && c.PasswordProtected && c.Password.Length > 0 ? c.Password : null,
            c.Enabled && c.SplitEnabled && size > c.SplitThresholdMb * 1024L * 1024, size);
    }

    /// <summary>
    /// When the named archive exists, it is the only output. Otherwise 7z wrote volumes, found as
    /// the archive name plus any extension ("set.7z.001", "set.7z.002") and sorted ordinally.
    /// </summary>
    private static IReadOnlyList<string> Parts(string archive) => File.Exists(archive) ? new[] { archive }
        : Directory.GetFiles(Path.GetDirectoryName(archive)!, Path.GetFileName(archive) + ".*").Order(StringComparer.Ordinal).ToArray();

    private static void WriteZip(string source, bool isFile, string archive, int level, long total, IProgress<double>? progress, CancellationToken ct)
    {
        // Maps the 0-9 level onto four levels: 0 none, 1-3 fastest, 4-6 optimal, 7-9 smallest
        // size.
        var compression = level switch { 0 => CompressionLevel.NoCompression, <= 3 => CompressionLevel.Fastest, <= 6 => CompressionLevel.Optimal, _ => CompressionLevel.SmallestSize };
        // Entries are relative to the source's parent, so the folder's own name is kept: source
        // "D:\Data\Docs" gives root "D:\Data" and entries like "Docs/a.txt". Trimming a trailing
        // separator first stops GetDirectoryName returning the folder itself.
        var root = Path.GetDirectoryName(Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar))!;
        var files = isFile ? new[] { source } : Directory.GetFiles(source, "*", SearchOption.AllDirectories);
        var buffer = new byte[1 << 20];
        long done = 0;
        using var zip = ZipFile.Open(archive, ZipArchiveMode.Create);
        foreach (var file in files)
        {
            var entry = zip.CreateEntry(Path.GetRelativePath(root, Path.GetFullPath(file)).Replace('\\', '/'), compression);
            entry.LastWriteTime = File.GetLastWriteTime(file);
            using var input = File.OpenRead(file);
            using var output = entry.Open();
            int read;
            while ((read = input.Read(buffer)) > 0)
            {
                // Cancellation is checked once per 1 MiB chunk, so a large file can be stopped
                // part-way; CreateAsync's catch then deletes the partial archive.
                ct.ThrowIfCancellationRequested();
                output.Write(buffer, 0, read);
                done += read;
                // Progress is bytes read divided by the total from Plan; an empty source (total 0)
                // reports 1.
                progress?.Report(total > 0 ? (double)done / total : 1);
            }
        }
    }
}
