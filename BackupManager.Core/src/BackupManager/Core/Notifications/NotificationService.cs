/*
 * Turns a finished backup run, or the uploads that followed it, into a report and sends it over
 * each channel switched on in the stored settings: Telegram, Bale, e-mail and a webhook. Both
 * public methods hand SendAsync a text builder and an image builder from ReportBuilder. SendAsync
 * reloads the settings on each call, builds the text once and the PNG at most once, then tries the
 * channels one after another, each inside TryAsync so a failing channel is logged and the next one
 * still runs.
 */
using System.Net.Http.Json;
using BackupManager.Core.Config;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Transfer;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace BackupManager.Core.Notifications;

/// <summary>Sends the backup and upload reports to every enabled channel.</summary>
public class NotificationService
{
    private const string BaleApi = "https://tapi.bale.ai";
    /// <summary>
    /// Shared by the bot calls and the webhook. The 60-second timeout applies to each request, so a
    /// slow chat or webhook can hold the report up for up to a minute per request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly AppDatabase _database;
    private readonly NotificationConfigService _botConfig;

    public NotificationService(AppDatabase database, NotificationConfigService botConfig)
    {
        _database = database;
        _botConfig = botConfig;
    }

    /// <summary>After a backup run; does nothing when notifications are off.</summary>
    public Task SendBackupReportAsync(BackupHistory run, CancellationToken ct = default) =>
        SendAsync("backup", run.Success, run,
            (t, cc, cn) => ReportBuilder.BackupReport(run.Success ? t.BackupSuccess : t.BackupFailed, run, cc, cn),
            (cc, cn) => ReportBuilder.BackupImage(run, cc, cn), ct);

    /// <summary>After the uploads of a run; does nothing when notifications are off.</summary>
    public Task SendUploadReportAsync(BackupHistory run, IReadOnlyList<UploadResult> uploads, CancellationToken ct = default)
    {
        var ok = ReportBuilder.UploadsSucceeded(uploads);
        return SendAsync("upload", ok, run,
            (t, cc, cn) => ReportBuilder.UploadReport(ok ? t.UploadSuccess : t.UploadFailed, run, uploads, cc, cn),
            (cc, cn) => ReportBuilder.UploadImage(run, uploads, cc, cn), ct);
    }

    /// <summary>
    /// text gets the templates and the resolved centre code and name. image may return null;
    /// without a PNG the bots send plain messages, e-mail has no attachment and the webhook's image
    /// is null.
    /// </summary>
    private async Task SendAsync(string kind, bool success, BackupHistory run, Func<NotificationTemplates, string, string, string> text,
        Func<string, string, byte[]?> image, CancellationToken ct)
    {
        var settings = new SettingsStore(_database).Load();
        var n = settings.Notifications;
        if (!n.Enabled) return;
        var bot = _botConfig.Load();
        // A non-blank code or name in the central bot config wins over the settings. When bot is
        // null the settings' values are used.
        var centerCode = string.IsNullOrWhiteSpace(bot?.CenterCode) ? settings.CenterCode : bot!.CenterCode!;
        var centerName = string.IsNullOrWhiteSpace(bot?.CenterName) ? settings.CenterName : bot!.CenterName!;
        var body = text(n.Templates, centerCode, centerName);
        var png = n.SendAsImage ? image(centerCode, centerName) : null;

        if (n.Telegram.Enabled)
            await TryAsync("Telegram", () => SendBotAsync(n.Telegram.ApiBaseUrl, n.Telegram.BotToken, n.Telegram.ChatIds, body, png, ct), ct);
        if (n.Bale.Enabled)
        {
            // Bale needs the central bot for its token and, when set, its API base (else BaleApi).
            // The chat IDs still come from the settings.
            if (bot?.IsUsable == true)
                await TryAsync("Bale", () => SendBotAsync(string.IsNullOrWhiteSpace(bot.ApiBaseUrl) ? BaleApi : bot.ApiBaseUrl, bot.BotToken!, n.Bale.ChatIds, body, png, ct), ct);
            else
                AppLogger.Info("Bale report skipped: the central bot is not usable");
        }
        if (n.Email.Enabled)
            await TryAsync("E-mail", () => SendEmailAsync(n.Email, body, png, ct), ct);
        // A webhook with a blank URL is skipped without a log entry.
        if (n.Webhook.Enabled && !string.IsNullOrWhiteSpace(n.Webhook.Url))
        {
            // The JSON carries the kind ("backup" or "upload"), the outcome, the run's names and
            // times, the report text, and the PNG as Base64 or null.
            var payload = new
            {
                @event = kind, success, centerCode, centerName, jobName = run.JobName, database = run.DatabaseName,
                startTime = run.StartTime, endTime = run.EndTime, text = body, image = png is null ? null : Convert.ToBase64String(png),
            };
            await TryAsync("Webhook", async () => (await Http.PostAsJsonAsync(n.Webhook.Url, payload, ct)).EnsureSuccessStatusCode(), ct);
        }
    }

    /// <summary>
    /// While the caller's token is not cancelled, any exception is logged and swallowed. Once it is
    /// cancelled, every exception propagates and ends SendAsync before the later channels run.
    /// </summary>
    private static async Task TryAsync(string channel, Func<Task> send, CancellationToken ct)
    {
        try
        {
            await send();
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            AppLogger.Error("Report via " + channel + " failed", ex);
        }
    }

    /// <summary>Telegram's Bot API, which Bale's follows: sendMessage, or sendPhoto with the text as caption.</summary>
    private static async Task SendBotAsync(string baseUrl, string token, List<string> chatIds, string text, byte[]? png, CancellationToken ct)
    {
        var api = baseUrl.TrimEnd('/') + "/bot" + token + "/";
        // Blank chat IDs are skipped. An HTTP error for one chat throws at EnsureSuccessStatusCode
        // and ends the loop, so the remaining chats of that channel get nothing.
        foreach (var chatId in chatIds.Where(c => !string.IsNullOrWhiteSpace(c)))
        {
            HttpResponseMessage response;
            if (png is null)
            {
                response = await Http.PostAsJsonAsync(api + "sendMessage", new { chat_id = chatId, text }, ct);
            }
            else
            {
                // With an image, the report becomes the photo's caption, cut to its first 1024
                // characters, and the PNG is uploaded as a multipart file.
                using var form = new MultipartFormDataContent
                {
                    { new StringContent(chatId), "chat_id" },
                    { new StringContent(text.Length > 1024 ? text[..1024] : text), "caption" },
                    { new ByteArrayContent(png), "photo", "report.png" },
                };
                response = await Http.PostAsync(api + "sendPhoto", form, ct);
            }
            using (response) response.EnsureSuccessStatusCode();
        }
    }

    private static async Task SendEmailAsync(EmailSettings email, string text, byte[]? png, CancellationToken ct)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(email.FromAddress));
        foreach (var to in email.ToAddresses) message.To.Add(MailboxAddress.Parse(to));
        // The report's first line, trimmed, becomes the e-mail subject.
        message.Subject = text.Split('\n')[0].Trim();
        var builder = new BodyBuilder { TextBody = text };
        if (png is not null) builder.Attachments.Add("report.png", png, new ContentType("image", "png"));
        message.Body = builder.ToMessageBody();

        using var smtp = new SmtpClient();
        // With UseSsl off, STARTTLS is used only if the server offers it. With UseSsl on, port 465
        // gets TLS from the start (SslOnConnect), and any other port, e.g. 587, requires STARTTLS.
        var security = !email.UseSsl ? SecureSocketOptions.StartTlsWhenAvailable
            : email.SmtpPort == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;
        await smtp.ConnectAsync(email.SmtpHost, email.SmtpPort, security, ct);
        if (!string.IsNullOrEmpty(email.Username)) await smtp.AuthenticateAsync(email.Username, email.Password, ct);
        await smtp.SendAsync(message, ct);
        await smtp.DisconnectAsync(true, ct);
    }
}
