using System.Net.Http.Json;
using System.Text.Json;
using BackupManager.Core.Localization;
using BackupManager.Core.Models;

namespace BackupManager.Core.Transfer;

/// <summary>Uploads to a Drive folder over Google's REST API (resumable uploads) and keeps the newest files there.</summary>
public static class GoogleDriveUploader
{
    private const string FolderMime = "application/vnd.google-apps.folder";
    private const string Google = "https://www.googleapis.com";

    /// <summary>Checks the sign-in and finds (or makes) the backup folder, returning its id.</summary>
    public static async Task<(bool success, string message, string folderId)> TestAsync(GoogleDriveSettings gd, CancellationToken ct = default)
    {
        try
        {
            var token = await GoogleDriveAuth.GetAccessTokenAsync(gd, ct);
            var id = await FindOrCreateFolderAsync(gd, token, FolderName(gd), "root", ct);
            return (true, Loc.F("gdrive.test_ok", FolderName(gd)), id);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (false, Loc.F("gdrive.test_failed", ex.Message), "");
        }
    }

    /// <summary>Uploads the files into <paramref name="remoteFolder"/> below the backup folder, then deletes the oldest backup sets beyond <paramref name="keepLast"/> (0: none).</summary>
    public static async Task<(long bytes, int deleted)> UploadAsync(GoogleDriveSettings gd, IReadOnlyList<string> files, string remoteFolder,
        int keepLast, Action<string, long, long>? progress, CancellationToken ct)
    {
        var token = await GoogleDriveAuth.GetAccessTokenAsync(gd, ct);
        var folder = string.IsNullOrWhiteSpace(gd.FolderId) ? await FindOrCreateFolderAsync(gd, token, FolderName(gd), "root", ct) : gd.FolderId;
        foreach (var part in remoteFolder.Split('/', StringSplitOptions.RemoveEmptyEntries))
            folder = await FindOrCreateFolderAsync(gd, token, part, folder, ct);

        long bytes = 0;
        foreach (var file in files)
        {
            var start = new HttpRequestMessage(HttpMethod.Post, GoogleDriveAuth.Url(gd, Google, "/upload/drive/v3/files?uploadType=resumable"))
            {
                Content = JsonContent.Create(new { name = Path.GetFileName(file), parents = new[] { folder } })
            };
            var session = await StartSessionAsync(start, token, ct);
            await using var stream = new ProgressStream(file, (sent, total) => progress?.Invoke(file, sent, total));
            var length = stream.Length;
            var content = new StreamContent(stream);
            content.Headers.ContentLength = length;
            await GoogleDriveAuth.SendAsync(new HttpRequestMessage(HttpMethod.Put, session) { Content = content }, token, ct);
            bytes += length;
        }

        var deleted = 0;
        if (keepLast > 0)
        {
            var list = await GoogleDriveAuth.SendAsync(new HttpRequestMessage(HttpMethod.Get, FilesUrl(gd,
                "'" + folder + "' in parents and mimeType != '" + FolderMime + "' and trashed = false", "files(id,name,createdTime)")), token, ct);
            var listed = list.GetProperty("files").EnumerateArray()
                .Select(f => (id: f.GetProperty("id").GetString()!, name: f.GetProperty("name").GetString()!, at: f.GetProperty("createdTime").GetDateTime()))
                .OrderByDescending(f => f.at).ThenByDescending(f => f.name, StringComparer.Ordinal).ToList();
            var doomed = RemoteUploadService.OldSets(listed.Select(f => f.name), files, keepLast);
            foreach (var f in listed.Where(f => doomed.Contains(f.name)))
            {
                await GoogleDriveAuth.SendAsync(new HttpRequestMessage(HttpMethod.Delete, GoogleDriveAuth.Url(gd, Google, "/drive/v3/files/" + f.id)), token, ct);
                deleted++;
            }
        }
        return (bytes, deleted);
    }

    private static string FolderName(GoogleDriveSettings gd) => string.IsNullOrWhiteSpace(gd.FolderName) ? "BackupManager" : gd.FolderName.Trim();

    private static string FilesUrl(GoogleDriveSettings gd, string q, string fields) =>
        GoogleDriveAuth.Url(gd, Google, "/drive/v3/files?pageSize=1000&q=" + Uri.EscapeDataString(q) + "&fields=" + Uri.EscapeDataString(fields));

    private static async Task<string> FindOrCreateFolderAsync(GoogleDriveSettings gd, string token, string name, string parent, CancellationToken ct)
    {
        var q = "name = '" + name.Replace("\\", "\\\\").Replace("'", "\\'") + "' and mimeType = '" + FolderMime + "' and '" + parent + "' in parents and trashed = false";
        var found = await GoogleDriveAuth.SendAsync(new HttpRequestMessage(HttpMethod.Get, FilesUrl(gd, q, "files(id)")), token, ct);
        if (found.GetProperty("files").EnumerateArray().FirstOrDefault() is { ValueKind: JsonValueKind.Object } f)
            return f.GetProperty("id").GetString()!;
        var made = await GoogleDriveAuth.SendAsync(new HttpRequestMessage(HttpMethod.Post, GoogleDriveAuth.Url(gd, Google, "/drive/v3/files?fields=id"))
        {
            Content = JsonContent.Create(new { name, mimeType = FolderMime, parents = new[] { parent } })
        }, token, ct);
        return made.GetProperty("id").GetString()!;
    }

    private static async Task<Uri> StartSessionAsync(HttpRequestMessage request, string token, CancellationToken ct)
    {
        using (request)
        {
            request.Headers.Authorization = new("Bearer", token);
            using var response = await GoogleDriveAuth.Http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode || response.Headers.Location is null)
                throw new HttpRequestException((int)response.StatusCode + " " + await response.Content.ReadAsStringAsync(ct));
            return response.Headers.Location;
        }
    }
}
