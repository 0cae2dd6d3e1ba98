/*
 * Uploads three small archives to each kind of remote destination and checks the bytes, progress,
 * retention and the names left on the server. The servers run as child processes on a free
 * loopback port: vsftpd, sshd, s3rver under node, the Google server from StandInServer, and a
 * plain folder for the share. Every upload test goes through AssertUploadAsync, which keeps two of
 * three files and then lists what the server really stored. Each server is wrapped in Server, so
 * disposing it kills the whole process tree. FTP and SFTP log in as one system account, which
 * EnsureUser creates with useradd and re-passwords with chpasswd.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BackupManager.Core.Licensing;
using BackupManager.Core.Models;
using BackupManager.Core.Panel;
using BackupManager.Core.Storage;
using BackupManager.Core.Transfer;
using BackupManager.StandIns;
using Renci.SshNet;

namespace BackupManager.Tests;

/// <summary>Uploads, retention and connection tests against real FTP/SFTP servers, s3rver, the Google stand-in and a folder.</summary>
public class TransferTests
{
    /// <summary>
    /// One local account serves both FTP and SFTP; EnsureUser makes sure it exists and sets this
    /// password on it.
    /// </summary>
    private const string User = "bmtransfer", Password = "Bm-Transfer-7";
    /// <summary>
    /// The key is generated on first use and then reused by every sshd start in the run, which
    /// gives the host-key test a known first key.
    /// </summary>
    private static readonly Lazy<string> HostKey = new(NewHostKey);

    [Fact]
    public async Task An_ftp_upload_sends_every_file_and_keeps_the_newest()
    {
        var root = OpenDir();
        using var server = StartVsftpd(root, out var port);
        // vsftpd chroots the user into root, so the remote path "/" lands in root and the uploads
        // appear under root/job1.
        await AssertUploadAsync(new AppSettings { Ftp = Ftp(port, false) }, RemoteDestination.FtpRetention, () => Names(Path.Combine(root, "job1")));
    }

    [Fact]
    public async Task An_sftp_upload_sends_every_file_and_keeps_the_newest()
    {
        var root = OpenDir();
        using var server = StartSshd(HostKey.Value, out var port);
        var ftp = Ftp(port, true);
        // sshd has no chroot here, so the remote path must be the absolute folder the test lists
        // afterwards.
        ftp.RemotePath = root;
        await AssertUploadAsync(new AppSettings { Ftp = ftp }, RemoteDestination.Sftp, () => Names(Path.Combine(root, "job1")));
    }

    [Fact]
    public void A_changed_sftp_host_key_is_refused()
    {
        // Both servers are pinned to this one port, so the verifier sees the same host and port
        // with a different key.
        var port = TestData.FreePort();
        using (StartSshd(HostKey.Value, out port, port)) Connect();
        // The first connection succeeds with the shared key; the second server presents a freshly
        // generated key on the same port, and connecting must throw.
        using (StartSshd(NewHostKey(), out port, port)) Assert.ThrowsAny<Exception>(Connect);

        void Connect()
        {
            using var client = new SftpClient("127.0.0.1", port, User, Password);
            SftpHostKeyVerifier.Attach(client, "127.0.0.1", port);
            client.Connect();
        }
    }

    [Fact]
    public async Task A_private_cloud_upload_sends_every_file_and_keeps_the_newest()
    {
        var port = TestData.FreePort();
        var s3rver = Path.Combine(RepoRoot(), "stubs", "s3rver");
        // npm ci runs only when the s3rver package is not yet installed under stubs/s3rver.
        if (!Directory.Exists(Path.Combine(s3rver, "node_modules", "s3rver"))) Run("npm", "ci --no-audit --no-fund", s3rver);
        var data = OpenDir();
        // The bucket named backups is configured at start, matching Bucket below, and objects are
        // kept as files under the data folder, which the listing filters with the _S3rver_object
        // pattern.
        using var server = Start("node", $"--openssl-legacy-provider node_modules/s3rver/bin/s3rver.js -d {data} -a 127.0.0.1 -p {port} --silent --configure-bucket backups", port, s3rver);
        var pc = new PrivateCloudSettings { Enabled = true, Endpoint = $"http://127.0.0.1:{port}", Bucket = "backups", AccessKey = "S3RVER", SecretKey = "S3RVER", PathPrefix = "srv" };
        await AssertUploadAsync(new AppSettings { PrivateCloud = pc }, RemoteDestination.PrivateCloud,
            () => Names(Path.Combine(data, "backups", "srv", "job1"), "*._S3rver_object"));

        var test = await PrivateCloudUploader.TestAsync(pc);
        Assert.True(test.success, test.message);
        pc.AccessKey = "wrong";
        Assert.False((await PrivateCloudUploader.TestAsync(pc)).success);
        Assert.NotNull(PrivateCloudUploader.Validate(new PrivateCloudSettings { Endpoint = "s3.example.com", Bucket = "b", AccessKey = "a", SecretKey = "s" }));
    }

    [Fact]
    public async Task Google_drive_signs_in_uploads_and_keeps_the_newest()
    {
        await using var google = StandInServer.Start("google");
        var gd = new GoogleDriveSettings { Enabled = true, ClientId = "client", ClientSecret = "secret", FolderName = "Backups", ApiBaseUrl = google.BaseUrl };
        using var browser = new HttpClient();
        // The sign-in's browser step becomes a plain GET of the URL it would open, so the flow
        // completes with no user and no real browser.
        GoogleDriveAuth.OpenBrowser = url => _ = browser.GetAsync(url);
        (gd.RefreshToken, gd.AccountEmail) = await GoogleDriveAuth.ConnectAsync(gd, new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token);
        Assert.Equal(GoogleStandIn.Account, gd.AccountEmail);
        var (ok, _, folderId) = await GoogleDriveUploader.TestAsync(gd);
        // A non-empty folder id shows the test call reached the Backups folder through the token
        // just obtained.
        Assert.True(ok && folderId.Length > 0);

        await AssertUploadAsync(new AppSettings { GoogleDrive = gd }, RemoteDestination.GoogleDrive,
            () => Directory.GetFiles(Path.Combine(google.DataDir, "files")).Select(File.ReadAllText));
        // A changed client secret must make the test call fail.
        gd.ClientSecret = "other";
        Assert.False((await GoogleDriveUploader.TestAsync(gd)).success);
    }

    [Fact]
    public async Task A_share_copy_keeps_the_newest()
    {
        var share = OpenDir();
        // Share is set through an initializer on the existing instance, and its Path is the folder
        // listed afterwards under job1.
        await AssertUploadAsync(new AppSettings { Share = { Enabled = true, Path = share } }, RemoteDestination.Share, () => Names(Path.Combine(share, "job1")));
        // The check is pointed at a subfolder that does not exist yet and, with no credentials,
        // must still report ok.
        Assert.True((await PathAccess.TestAsync(Path.Combine(share, "new"), null, null)).ok);
    }

    [Fact]
    public async Task A_wrong_password_gives_a_failure_message()
    {
        using var server = StartVsftpd(OpenDir(), out var port);
        var ftp = Ftp(port, false);
        ftp.Password = "wrong";
        var info = await new StorageInfoService().GetFtpStorageAsync("FTP", ftp);
        Assert.True(info.IsError);
        // The label passed in prefixes the error message, so it starts with "FTP: ".
        Assert.StartsWith("FTP: ", info.ErrorMessage);

        // Two attempts with no delay run the retry path without slowing the test.
        var settings = new AppSettings { Ftp = ftp, UploadRetry = { MaxAttempts = 2, DelaySeconds = 0 } };
        var results = await Service(settings).UploadAsync([NewFiles()[0]], "job1", [RemoteDestination.Ftp], null, null, CancellationToken.None);
        Assert.False(Assert.Single(results).Success);
        Assert.NotEmpty(results[0].Message);
    }

    [Fact]
    public void Storage_info_reports_a_folders_capacity()
    {
        var service = new StorageInfoService();
        var info = service.GetPathStorage("Local", OpenDir(), null, null);
        Assert.False(info.IsError);
        Assert.True(info.HasCapacity && info.TotalBytes > 0 && info.FreeBytes <= info.TotalBytes && info.UsedPercent is >= 0 and <= 100);
        // A folder that does not exist must come back as an error instead of capacity figures.
        Assert.True(service.GetPathStorage("Local", Path.Combine(OpenDir(), "missing"), null, null).IsError);
    }

    /// <summary>Three files go to one destination that keeps two: the oldest is removed remotely.</summary>
    private static async Task AssertUploadAsync(AppSettings settings, RemoteDestination destination, Func<IEnumerable<string>> remote)
    {
        // Retries are switched off, so a failure shows at once in the result rather than after
        // repeated attempts.
        settings.UploadRetry.Enabled = false;
        var files = NewFiles();
        var sent = new Dictionary<string, long>();
        // With KeepLastFiles = 2 and files bk-1, bk-2 and bk-3, only bk-1 must go, so
        // RetentionDeleted is 1 and the listing ends as bk-2, bk-3.
        var results = await Service(settings).UploadAsync(files, "job1", [destination], new RemoteRetentionSettings { Enabled = true, KeepLastFiles = 2 },
            new SyncProgress(p => sent[p.File] = p.BytesSent), new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token);
        var result = Assert.Single(results);
        Assert.True(result.Success, result.Message);
        Assert.Equal(1, result.RetentionDeleted);
        // Bytes counts all three uploads: 5,005 + 10,005 + 15,005 = 30,015.
        Assert.Equal(files.Sum(f => new FileInfo(f).Length), result.Bytes);
        // The last progress report for bk-3 must equal its full 15,005 bytes; the dictionary keeps
        // only the latest report per file.
        Assert.Equal(new FileInfo(files[2]).Length, sent[files[2]]);
        // Splitting on '.' or ':' reduces both names such as bk-2.zip and contents such as
        // bk-2:xxx to bk-2, so one check fits every destination.
        Assert.Equal(new[] { "bk-2", "bk-3" }, remote().Select(f => f.Split('.', ':')[0]).Order().ToArray());
    }

    private static RemoteUploadService Service(AppSettings settings)
    {
        // Each service gets a fresh database for its licence state, and the same settings object
        // feeds both the panel client and the upload service.
        var license = new LicenseService(TestData.NewDatabase());
        return new(settings, new PanelApiClient(settings, license), license);
    }

    private static FtpSettings Ftp(int port, bool sftp) =>
        new() { Enabled = true, UseSftp = sftp, Host = "127.0.0.1", Port = port, Username = User, Password = Password, RemotePath = "/" };

    private static string[] NewFiles()
    {
        var dir = OpenDir();
        return Enumerable.Range(1, 3).Select(i =>
        {
            var path = Path.Combine(dir, $"bk-{i}.zip");
            // The text is "bk-N:" plus 5,000 × N x's, so the files are 5,005, 10,005 and 15,005
            // bytes.
            File.WriteAllText(path, $"bk-{i}:" + new string('x', 5000 * i));
            return path;
        }).ToArray();
    }

    private static IEnumerable<string> Names(string dir, string pattern = "*") => Directory.GetFiles(dir, pattern).Select(f => Path.GetFileName(f));

    private static string OpenDir()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bm-transfer-" + Guid.NewGuid().ToString("N"))).FullName;
        // The mode gives read, write and enter rights to every user, so the server account can
        // work in a folder the test process created.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(dir, (UnixFileMode)0b111_111_111);
        return dir;
    }

    private static Server StartVsftpd(string root, out int port)
    {
        EnsureUser();
        port = TestData.FreePort();
        var conf = Path.Combine(OpenDir(), "vsftpd.conf");
        var empty = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(conf)!, "empty")).FullName;
        // The empty folder given to secure_chroot_dir is writable by its owner only and readable
        // and enterable by all.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(empty, (UnixFileMode)0b111_101_101);
        // background=NO keeps vsftpd in the foreground, so the started process is the server
        // itself and killing it stops the server.
        File.WriteAllText(conf, $"listen=YES\nlisten_ipv6=NO\nlisten_address=127.0.0.1\nlisten_port={port}\nbackground=NO\nanonymous_enable=NO\n" +
            $"local_enable=YES\nwrite_enable=YES\nlocal_umask=022\nlocal_root={root}\nchroot_local_user=YES\nallow_writeable_chroot=YES\npasv_enable=YES\npasv_address=127.0.0.1\n" +
            $"seccomp_sandbox=NO\nisolate=NO\nisolate_network=NO\nsecure_chroot_dir={empty}\npam_service_name=vsftpd\nxferlog_enable=NO\n");
        return Start("/usr/sbin/vsftpd", conf, port);
    }

    private static Server StartSshd(string hostKey, out int port, int? fixedPort = null)
    {
        EnsureUser();
        port = fixedPort ?? TestData.FreePort();
        // /run/sshd is created first because sshd will not start without that directory.
        Directory.CreateDirectory("/run/sshd");
        var conf = Path.Combine(OpenDir(), "sshd_config");
        File.WriteAllText(conf, $"Port {port}\nListenAddress 127.0.0.1\nHostKey {hostKey}\nPidFile none\nUsePAM no\nPasswordAuthentication yes\n" +
            $"KbdInteractiveAuthentication no\nPermitRootLogin no\nAllowUsers {User}\nStrictModes no\nAuthorizedKeysFile none\nSubsystem sftp internal-sftp\n");
        // -D keeps sshd in the foreground for the same reason, and -E sends its log to a file next
        // to the config.
        return Start("/usr/sbin/sshd", $"-D -E {conf}.log -f {conf}", port);
    }

    private static string NewHostKey()
    {
        var key = Path.Combine(OpenDir(), "host_key");
        // The key is ed25519 with an empty passphrase, and the private key path is what sshd's
        // HostKey setting takes.
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {key}");
        return key;
    }

    private static void EnsureUser()
    {
        // id exits non-zero when the account is missing, so useradd runs only then, while the
        // password is set again on every call.
        if (Run("id", User, check: false) != 0) Run("useradd", $"-M -d / -s /bin/bash {User}");
        Run("sh", $"-c \"echo {User}:{Password} | chpasswd\"");
    }

    /// <summary>Starts a server and waits until it accepts connections on the port.</summary>
    private static Server Start(string exe, string args, int port, string? dir = null)
    {
        // An empty WorkingDirectory means the current directory when dir is null.
        var process = Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = dir ?? "" })!;
        var until = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            // Each probe connection is opened and closed at once; the first success means the
            // server is listening.
            try { using var probe = new TcpClient("127.0.0.1", port); return new Server(process); }
            catch (SocketException) when (DateTime.UtcNow < until && !process.HasExited) { Thread.Sleep(200); }
        }
    }

    private static int Run(string exe, string args, string? dir = null, bool check = true)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = dir ?? "" })!;
        p.WaitForExit();
        if (check && p.ExitCode != 0) throw new InvalidOperationException($"{exe} {args} exited with {p.ExitCode}");
        return p.ExitCode;
    }

    private static string RepoRoot()
    {
        // Walks up from the test output folder to the first folder that holds BackupManager.sln.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "BackupManager.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    private sealed class Server(Process process) : IDisposable
    {
        public void Dispose()
        {
            // Killing the whole tree also stops any children the server started, then the wait
            // gives it up to 10 seconds to exit before the handle is released.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            process.WaitForExit(10000);
            process.Dispose();
        }
    }

    private sealed class SyncProgress(Action<UploadProgress> report) : IProgress<UploadProgress>
    {
        /// <summary>
        /// Locking on the instance runs report one call at a time, so the plain Dictionary in
        /// AssertUploadAsync is not written from two threads at once.
        /// </summary>
        public void Report(UploadProgress value) { lock (this) report(value); }
    }
}
