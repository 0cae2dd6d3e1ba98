/*
 * Tests PanelApiClient against a StandInServer acting as the panel. The checks read what that
 * server records under DataDir: mail.txt for the codes it sends, JSONL files for feedback and
 * check-ins, and uploaded files. The recovery tests take the newest five-digit code from the mail
 * log and send it back, tying the client to PasswordRecoveryService on both ends. The last test
 * points the client at a loopback port that was just released, so every call meets a refused
 * connection and must report failure instead of throwing.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using BackupManager.Core.History;
using BackupManager.Core.Licensing;
using BackupManager.Core.Models;
using BackupManager.Core.Panel;
using BackupManager.Licensing;
using BackupManager.StandIns;

namespace BackupManager.Tests;

public class PanelTests
{
    /// <summary>
    /// Returns the settings and licence service along with the client, because some calls need
    /// settings.PanelApi or the licence passed in again.
    /// </summary>
    private static (PanelApiClient Client, AppSettings Settings, LicenseService License) Client(string baseUrl)
    {
        var settings = new AppSettings { PanelApi = { BaseUrl = baseUrl } };
        var license = new LicenseService(TestData.NewDatabase());
        return (new PanelApiClient(settings, license), settings, license);
    }

    /// <summary>
    /// [^1] takes the last match, so the newest code is used when several mails have been logged.
    /// </summary>
    private static string LastCode(StandInServer panel) =>
        Regex.Matches(File.ReadAllText(Path.Combine(panel.DataDir, "mail.txt")), @"Code: (\d{5})")[^1].Groups[1].Value;

    [Fact]
    public async Task Admin_recovery_code_from_the_mail_gives_an_answer_that_verifies()
    {
        await using var panel = StandInServer.Start("panel");
        var (client, _, _) = Client(panel.BaseUrl);
        var session = PasswordRecoveryService.NewSession();

        var sent = await client.RequestPasswordRecoveryAsync(session.ChallengeText);
        Assert.True(sent.Success, sent.Error);
        Assert.Equal("o***@example.com", sent.MaskedEmail);

        // The confirmed Response is the signed answer that PasswordRecoveryService.Verify accepts
        // for this session.
        var confirmed = await client.ConfirmPasswordRecoveryAsync(session.ChallengeText, LastCode(panel));
        Assert.True(confirmed.Success, confirmed.Error);
        Assert.Equal(PasswordRecoveryStatus.Valid, PasswordRecoveryService.Verify(session, confirmed.Response));
        // The answer is for this challenge only, and a used code is gone.
        Assert.NotEqual(PasswordRecoveryStatus.Valid, PasswordRecoveryService.Verify(PasswordRecoveryService.NewSession(), confirmed.Response));
        Assert.False((await client.ConfirmPasswordRecoveryAsync(session.ChallengeText, LastCode(panel))).Success);
    }

    [Fact]
    public async Task A_wrong_recovery_code_is_refused()
    {
        await using var panel = StandInServer.Start("panel");
        var (client, _, _) = Client(panel.BaseUrl);
        var session = PasswordRecoveryService.NewSession();
        Assert.True((await client.RequestPasswordRecoveryAsync(session.ChallengeText)).Success);
        // Adds one and wraps to five digits, so 99999 becomes 00000. The result still looks like a
        // valid code but differs from the real one.
        var wrong = ((int.Parse(LastCode(panel)) + 1) % 100000).ToString("D5");

        var result = await client.ConfirmPasswordRecoveryAsync(session.ChallengeText, wrong);

        Assert.False(result.Success);
        Assert.False(string.IsNullOrWhiteSpace(result.Error));
        Assert.Null(result.Response);
    }

    [Fact]
    public async Task Feedback_and_check_in_reach_the_panel()
    {
        await using var panel = StandInServer.Start("panel");
        var (client, settings, license) = Client(panel.BaseUrl);

        var sent = await client.SubmitFeedbackAsync("K-1", license.CurrentHardwareId, "problem", "Subject A", "The message text", "me@example.com");
        // The check-in is given a HistoryStore on an empty database, so it reports no runs.
        var checkIn = await client.CheckInWithResultAsync(settings.PanelApi, license, new HistoryStore(TestData.NewDatabase()));

        Assert.True(sent.Success, sent.Message);
        var feedback = File.ReadAllText(Path.Combine(panel.DataDir, "feedback.jsonl"));
        Assert.Contains("Subject A", feedback);
        Assert.Contains("The message text", feedback);
        Assert.True(checkIn.Success, checkIn.Message);
        Assert.Contains(license.CurrentHardwareId, File.ReadAllText(Path.Combine(panel.DataDir, "checkins.jsonl")));
    }

    [Fact]
    public async Task Encryption_password_is_recovered_only_for_its_licence_and_machine()
    {
        await using var panel = StandInServer.Start("panel");
        var (client, _, _) = Client(panel.BaseUrl);
        // The password is stored for licence K-1 on machine HW-1 only.
        Assert.True(await client.SaveBackupPasswordAsync("K-1", "HW-1", "s3cret"));

        // Another machine gets null both when asking for a code and when verifying one. The HW-2
        // attempt does not use up the code, since HW-1 then gets the password with it.
        Assert.Null(await client.RequestBackupPasswordRecoveryAsync("K-1", "HW-2"));
        Assert.Equal("o***@example.com", await client.RequestBackupPasswordRecoveryAsync("K-1", "HW-1"));
        Assert.Null(await client.VerifyBackupPasswordRecoveryAsync("K-1", "HW-2", LastCode(panel)));
        Assert.Equal("s3cret", await client.VerifyBackupPasswordRecoveryAsync("K-1", "HW-1", LastCode(panel)));
    }

    [Fact]
    public async Task Company_cloud_upload_is_kept_and_time_and_bot_config_are_served()
    {
        await using var panel = StandInServer.Start("panel");
        var (client, settings, _) = Client(panel.BaseUrl);
        var file = Path.Combine(panel.DataDir, "db_full.zip");
        // 70,000 zero bytes; the panel must keep the file under company-cloud/K-1 with the same
        // name and length.
        File.WriteAllBytes(file, new byte[70_000]);
        // The bot config is null until the panel has a bot-config.json to serve.
        Assert.Null(await client.GetBotConfigJsonAsync(settings.PanelApi, "K-1", "HW-1"));
        File.WriteAllText(Path.Combine(panel.DataDir, "bot-config.json"), """{"botUsername":"bm_bot"}""");

        var upload = await client.UploadCompanyCloudAsync(settings.PanelApi, "K-1", "HW-1", file);

        Assert.True(upload.Success, upload.Message);
        Assert.Equal(70_000, new FileInfo(Path.Combine(panel.DataDir, "company-cloud", "K-1", "db_full.zip")).Length);
        Assert.Contains("bm_bot", await client.GetBotConfigJsonAsync(settings.PanelApi, "K-1", "HW-1"));
        // Allows five minutes either side of the local UTC clock.
        Assert.InRange((await client.GetServerTimeAsync(settings.PanelApi))!.Value, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));
    }

    [Fact]
    public async Task An_unreachable_panel_gives_readable_failures_without_throwing()
    {
        // Port 0 makes the system pick a free port. The listener is stopped at once, so nothing
        // answers there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var (client, settings, license) = Client("http://127.0.0.1:" + port);

        var checkIn = await client.CheckInWithResultAsync(settings.PanelApi, license, new HistoryStore(TestData.NewDatabase()));
        var recovery = await client.RequestPasswordRecoveryAsync(PasswordRecoveryService.NewSession().ChallengeText);
        // The upload also names a path that does not exist, and it must still fail with a message
        // rather than throw.
        var upload = await client.UploadCompanyCloudAsync(settings.PanelApi, "K-1", "HW-1", Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid()));

        Assert.False(checkIn.Success);
        // The failure messages include the port, so a user can tell which address could not be
        // reached.
        Assert.Contains(port.ToString(), checkIn.Message);
        Assert.False(recovery.Success);
        Assert.Contains(port.ToString(), recovery.Error);
        Assert.False(upload.Success);
        Assert.False(string.IsNullOrWhiteSpace(upload.Message));
        Assert.Null(await client.GetServerTimeAsync(settings.PanelApi));
        Assert.Null(await client.GetBotConfigJsonAsync(settings.PanelApi, "K-1", "HW-1"));
        Assert.False(await client.SaveBackupPasswordAsync("K-1", "HW-1", "x"));
    }
}
