/*
 * Tests the notification path. ReportBuilder fills placeholders and renders PNGs, the panel API
 * supplies the central bot configuration, and NotificationService delivers to bot, webhook and
 * e-mail channels. StandInServer processes act as the panel, the bot APIs and the webhook
 * receiver, and they record what they receive under their DataDir, which the assertions read back.
 * Setup saves the settings, has the panel serve a bot-config.json, refreshes
 * NotificationConfigService and only then builds NotificationService, so that order must hold
 * before any report is sent. Mail goes to an aiosmtpd process run by Python, whose Mailbox handler
 * stores it as a Maildir.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using BackupManager.Core.Config;
using BackupManager.Core.Licensing;
using BackupManager.Core.Models;
using BackupManager.Core.Notifications;
using BackupManager.Core.Panel;
using BackupManager.Core.Transfer;
using BackupManager.StandIns;
using MimeKit;
using SkiaSharp;

namespace BackupManager.Tests;

public class NotificationTests
{
    /// <summary>A config service whose settings point at a panel stand-in; the test writes its bot-config.json.</summary>
    private static (NotificationConfigService, StandInServer) WithPanel(AppDatabase db, AppSettings? settings = null)
    {
        var panel = StandInServer.Start("panel");
        settings ??= new AppSettings();
        settings.PanelApi.BaseUrl = panel.BaseUrl;
        // SaveStrict stores the settings in the same database that LicenseService and
        // NotificationConfigService are given, so every service sees the same panel URL.
        new SettingsStore(db).SaveStrict(settings);
        var license = new LicenseService(db);
        return (new NotificationConfigService(db, new PanelApiClient(settings, license), license), panel);
    }

    /// <summary>
    /// A fixed start time makes the Date, StartTime and Duration placeholders produce known text.
    /// </summary>
    private static readonly DateTime Start = new(2025, 3, 5, 22, 0, 0);

    /// <summary>
    /// The run ends 75 seconds after it starts, which shows as a Duration of 01:15.
    /// </summary>
    private static BackupHistory FailedRun() => new()
    {
        JobName = "Sales", DatabaseName = "SalesDb", Success = false, StartTime = Start, EndTime = Start.AddSeconds(75),
        ErrorStage = "Backup", Message = "disk full",
    };

    [Fact]
    public void Placeholders_are_filled_from_a_run_and_unknown_ones_stay()
    {
        var run = FailedRun();
        // Traced: Date gives 2025-03-05, StartTime 22:00:00, the 75 s duration 01:15, Error the
        // run's Message, and the centre code and name come from the arguments. The unknown {Nope}
        // is left as written.
        Assert.Equal("Sales/SalesDb/2025-03-05 22:00:00/01:15/disk full/C7 Main/{Nope}",
            ReportBuilder.BackupReport("{JobName}/{Database}/{Date} {StartTime}/{Duration}/{Error}/{CenterCode} {CenterName}/{Nope}", run, "C7", "Main"));
        // An empty template falls back to a default that still carries the error and leaves no
        // unfilled placeholder.
        var byDefault = ReportBuilder.BackupReport("", run, "C7", "Main");
        Assert.Contains("disk full", byDefault);
        Assert.DoesNotContain("{", byDefault);

        // One upload succeeded and one failed. Details lists each destination as a tick or cross,
        // the destination, then its message, one line each.
        var uploads = new List<UploadResult> { new(RemoteDestination.Ftp, true, "OK", 10, 0), new(RemoteDestination.GoogleDrive, false, "quota", 0, 0) };
        Assert.Equal("1|1|Ftp, GoogleDrive|✔ Ftp: OK\n✖ GoogleDrive: quota",
            ReportBuilder.UploadReport("{Succeeded}|{Failed}|{Destinations}|{Details}", run, uploads, "C7", "Main"));
    }

    [Fact]
    public void The_report_image_is_a_png_with_a_red_bar_for_a_failure()
    {
        var png = ReportBuilder.PreviewBackupImage(false, "C7", "Main")!;
        // The first four bytes are the PNG signature. Pixel (4,4) lies in the coloured bar: the
        // failure colour for a failed backup, and a different colour for a successful upload.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        using var bitmap = SKBitmap.Decode(png);
        Assert.Equal(new SKColor(0xC6, 0x28, 0x28), bitmap.GetPixel(4, 4));
        using var ok = SKBitmap.Decode(ReportBuilder.PreviewUploadImage(true, "C7", "Main"));
        Assert.Equal(new SKColor(0x2E, 0x7D, 0x32), ok.GetPixel(4, 4));
    }

    [Fact]
    public async Task A_refreshed_bot_config_is_stored_and_loaded_back()
    {
        var (config, panel) = WithPanel(TestData.NewDatabase());
        await using var _ = panel;
        var file = Path.Combine(panel.DataDir, "bot-config.json");
        // Nothing is stored before the first refresh, and the refresh fails while the panel has no
        // bot-config.json.
        Assert.Null(config.Load());
        Assert.False(await config.RefreshAsync(default));
        File.WriteAllText(file, """{"centerCode":"C7","centerName":"Main","enabled":true,"botUsername":"@bm_bot","botToken":"t1"}""");
        Assert.True(await config.RefreshAsync(default));
        // This refresh fails on bad JSON, yet Load below still returns the earlier good config, so
        // a failed refresh keeps what was stored.
        File.WriteAllText(file, "not json");
        Assert.False(await config.RefreshAsync(default));

        var loaded = config.Load()!;
        Assert.Equal(("C7", "Main", "@bm_bot", true), (loaded.CenterCode, loaded.CenterName, loaded.BotUsername, loaded.IsUsable));
    }

    [Fact]
    public async Task A_failed_backup_report_reaches_each_enabled_channel_and_not_a_disabled_one()
    {
        await using var bots = StandInServer.Start("bots");
        await using var hook = StandInServer.Start("webhook");
        var mailDir = Path.Combine(hook.DataDir, "mail");
        // FreePort supplies the SMTP port. python3 is taken from /usr/bin when it exists there,
        // otherwise from PATH.
        var smtpPort = TestData.FreePort();
        using var smtp = Process.Start(new ProcessStartInfo(File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3",
            $"-m aiosmtpd -n -l 127.0.0.1:{smtpPort} -c aiosmtpd.handlers.Mailbox {mailDir}") { RedirectStandardError = true })!;
        try
        {
            // The report is sent only once the SMTP server accepts connections, or the mail
            // channel would fail.
            await WaitForPort(smtpPort);
            var (db, service) = await Setup(bots.BaseUrl, n =>
            {
                // Bale has no token of its own. Its message shows up under the central bot's
                // folder for chat 7, so it is sent with the bot config from the panel.
                n.Bale = new() { Enabled = true, ChatIds = { "7" } };
                // Telegram is configured but disabled, so no "tg" folder may appear.
                n.Telegram = new() { Enabled = false, BotToken = "tg", ChatIds = { "42" }, ApiBaseUrl = bots.BaseUrl };
                n.Webhook = new() { Enabled = true, Url = hook.BaseUrl + "/hooks/backup" };
                n.Email = new() { Enabled = true, SmtpHost = "127.0.0.1", SmtpPort = smtpPort, UseSsl = false, FromAddress = "bm@example.test", ToAddresses = { "ops@example.test" } };
            });

            await service.SendBackupReportAsync(FailedRun());

            Assert.Contains("disk full", File.ReadAllText(Path.Combine(bots.DataDir, "central_1", "7", "1.txt")));
            Assert.False(Directory.Exists(Path.Combine(bots.DataDir, "tg")));
            // The webhook body reports the failed run and the centre code taken from the bot
            // config.
            using var posted = JsonDocument.Parse(File.ReadAllText(Path.Combine(hook.DataDir, "1.json")));
            Assert.False(posted.RootElement.GetProperty("success").GetBoolean());
            Assert.Equal("C7", posted.RootElement.GetProperty("centerCode").GetString());
            var mail = MimeMessage.Load(Assert.Single(Directory.GetFiles(Path.Combine(mailDir, "new"))));
            Assert.Contains("disk full", mail.TextBody);
            Assert.Equal("ops@example.test", mail.To.Mailboxes.Single().Address);
        }
        finally
        {
            // Kills the SMTP process tree whether or not the assertions pass.
            smtp.Kill(true);
        }
    }

    [Fact]
    public async Task In_image_mode_a_bot_gets_a_png_and_with_notifications_off_nothing_is_sent()
    {
        await using var bots = StandInServer.Start("bots");
        var (db, service) = await Setup(bots.BaseUrl, n =>
        {
            // In image mode the enabled Telegram channel receives 1.png under its token and chat
            // folders. Its first byte is 0x89, the start of a PNG.
            n.SendAsImage = true;
            n.Telegram = new() { Enabled = true, BotToken = "tg", ChatIds = { "42" }, ApiBaseUrl = bots.BaseUrl };
        });
        var uploads = new List<UploadResult> { new(RemoteDestination.Ftp, true, "OK", 10, 0) };
        await service.SendUploadReportAsync(FailedRun(), uploads);
        var chat = Path.Combine(bots.DataDir, "tg", "42");
        Assert.Equal(0x89, File.ReadAllBytes(Path.Combine(chat, "1.png"))[0]);

        // With notifications switched off and saved, the backup report sends nothing, so the chat
        // still holds only the one .txt from the upload report.
        var store = new SettingsStore(db);
        var settings = store.Load();
        settings.Notifications.Enabled = false;
        store.SaveStrict(settings);
        await service.SendBackupReportAsync(FailedRun());
        Assert.Single(Directory.GetFiles(chat, "*.txt"));
    }

    /// <summary>
    /// The panel is disposed when Setup returns, so later sends depend only on the refreshed config
    /// already stored.
    /// </summary>
    private static async Task<(AppDatabase, NotificationService)> Setup(string botsUrl, Action<NotificationSettings> configure)
    {
        var db = TestData.NewDatabase();
        var settings = new AppSettings();
        settings.Notifications.Enabled = true;
        configure(settings.Notifications);
        var (config, panel) = WithPanel(db, settings);
        await using var _ = panel;
        File.WriteAllText(Path.Combine(panel.DataDir, "bot-config.json"), JsonSerializer.Serialize(new
        {
            centerCode = "C7", centerName = "Main", enabled = true, botUsername = "bm_bot", botToken = "central:1", apiBaseUrl = botsUrl,
        }));
        Assert.True(await config.RefreshAsync(default));
        return (db, new NotificationService(db, config));
    }

    /// <summary>
    /// Tries to connect every 100 ms. The exception filter stops catching after 300 failed tries,
    /// about 30 seconds, and the SocketException then escapes.
    /// </summary>
    private static async Task WaitForPort(int port)
    {
        for (var i = 0; ; i++)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (i < 300)
            {
                await Task.Delay(100);
            }
        }
    }
}
