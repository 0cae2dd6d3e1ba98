using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using BackupManager.Core.Localization;
using BackupManager.Core.Models;

namespace BackupManager.Core.Transfer;

/// <summary>Uploads to S3-compatible storage (Arvan, Liara, R2, MinIO...) and keeps the newest objects there.</summary>
public static class PrivateCloudUploader
{
    /// <summary>Null when the settings can be used, otherwise what is wrong.</summary>
    public static string? Validate(PrivateCloudSettings pc)
    {
        if (!Uri.TryCreate(pc.Endpoint?.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            return Loc.T("pcloud.err_endpoint");
        if (string.IsNullOrWhiteSpace(pc.Bucket)) return Loc.T("pcloud.err_bucket");
        if (string.IsNullOrWhiteSpace(pc.AccessKey) || string.IsNullOrWhiteSpace(pc.SecretKey)) return Loc.T("pcloud.err_keys");
        return null;
    }

    /// <summary>Lists the bucket with the given keys.</summary>
    public static async Task<(bool success, string message)> TestAsync(PrivateCloudSettings pc, CancellationToken ct = default)
    {
        if (Validate(pc) is { } problem) return (false, problem);
        try
        {
            using var s3 = Client(pc);
            await s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = pc.Bucket, Prefix = Prefix(pc, ""), MaxKeys = 1 }, ct);
            return (true, Loc.F("pcloud.test_ok", pc.Bucket));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (false, Loc.F("pcloud.test_failed", ex.Message));
        }
    }

    /// <summary>Uploads the files below the path prefix and <paramref name="remoteFolder"/>, then deletes the oldest backup sets beyond <paramref name="keepLast"/> (0: none).</summary>
    public static async Task<(long bytes, int deleted)> UploadAsync(PrivateCloudSettings pc, IReadOnlyList<string> files, string remoteFolder,
        int keepLast, Action<string, long, long>? progress, CancellationToken ct)
    {
        if (Validate(pc) is { } problem) throw new InvalidOperationException(problem);
        using var s3 = Client(pc);
        var transfer = new TransferUtility(s3);
        var prefix = Prefix(pc, remoteFolder);
        long bytes = 0;
        foreach (var file in files)
        {
            var request = new TransferUtilityUploadRequest { BucketName = pc.Bucket, Key = prefix + Path.GetFileName(file), FilePath = file };
            request.UploadProgressEvent += (_, e) => progress?.Invoke(file, e.TransferredBytes, e.TotalBytes);
            await transfer.UploadAsync(request, ct);
            bytes += new FileInfo(file).Length;
        }

        var deleted = 0;
        if (keepLast > 0)
        {
            var objects = new List<S3Object>();
            var list = new ListObjectsV2Request { BucketName = pc.Bucket, Prefix = prefix };
            ListObjectsV2Response page;
            do
            {
                page = await s3.ListObjectsV2Async(list, ct);
                objects.AddRange((page.S3Objects ?? []).Where(o => !o.Key[prefix.Length..].Contains('/')));
                list.ContinuationToken = page.NextContinuationToken;
            } while (page.IsTruncated == true);
            foreach (var old in RemoteUploadService.OldSets(objects.OrderByDescending(o => o.LastModified).ThenByDescending(o => o.Key, StringComparer.Ordinal)
                         .Select(o => o.Key[prefix.Length..]), files, keepLast))
            {
                await s3.DeleteObjectAsync(pc.Bucket, prefix + old, ct);
                deleted++;
            }
        }
        return (bytes, deleted);
    }

    private static string Prefix(PrivateCloudSettings pc, string remoteFolder) =>
        string.Concat(new[] { pc.PathPrefix, remoteFolder }.Select(p => (p ?? "").Trim('/')).Where(p => p.Length > 0).Select(p => p + "/"));

    private static AmazonS3Client Client(PrivateCloudSettings pc) => new(new BasicAWSCredentials(pc.AccessKey, pc.SecretKey), new AmazonS3Config
    {
        ServiceURL = pc.Endpoint!.Trim(),
        ForcePathStyle = pc.UsePathStyle,
        AuthenticationRegion = string.IsNullOrWhiteSpace(pc.Region) ? "us-east-1" : pc.Region.Trim(),
        RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
        ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED,
    });
}
