using System.Net.Http.Json;
using System.Text.Json;
using BackupManager.Core.History;
using BackupManager.Core.Licensing;
using BackupManager.Core.Localization;
using BackupManager.Core.Models;

namespace BackupManager.Core.Panel;

/// <summary>JSON over HTTP to the vendor's panel at <see cref="PanelApiSettings.BaseUrl"/>.</summary>
public class PanelApiClient
{
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(30);
    private readonly AppSettings _settings;
    private readonly LicenseService _licenseService;
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public PanelApiClient(AppSettings settings, LicenseService licenseService)
    {
        _settings = settings;
        _licenseService = licenseService;
    }

    /// <summary>Reports this installation (licence, machine, recent runs) to the panel; the message says how it went.</summary>
    public async Task<PanelResult> CheckInWithResultAsync(PanelApiSettings panelApi, LicenseService licenseService, HistoryStore historyStore)
    {
        var last = historyStore.GetLatest(1).FirstOrDefault();
        var answer = await PostAsync(panelApi.BaseUrl, "api/checkin", new
        {
            licenseKey = licenseService.GetStatus().License?.LicenseKey ?? "",
            hardwareId = licenseService.CurrentHardwareId,
            machineName = Environment.MachineName,
            version = typeof(PanelApiClient).Assembly.GetName().Version?.ToString(),
            runsToday = historyStore.RunsToday(),
            runsThisMonth = historyStore.RunsThisMonth(),
            lastRun = last is null ? null : new { last.JobName, last.Success, last.StartTime },
        });
        return new PanelResult(answer.Ok, answer.Ok ? Loc.T("panel.checkin_ok") : answer.Error);
    }

    /// <summary>The panel's clock, or null when it cannot be reached.</summary>
    public async Task<DateTime?> GetServerTimeAsync(PanelApiSettings panelApi)
    {
        var answer = await SendAsync(panelApi.BaseUrl, HttpMethod.Get, "api/time", null, false, default);
        return answer.Ok && Text(answer.Body, "utc") is { } utc && DateTime.TryParse(utc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var time)
            ? time.ToUniversalTime()
            : null;
    }

    /// <summary>Has the panel e-mail a code for the encryption password kept for this licence; the address it went to, or null.</summary>
    public async Task<string?> RequestBackupPasswordRecoveryAsync(string licenseKey, string hardwareId)
    {
        var answer = await PostAsync(_settings.PanelApi.BaseUrl, "api/backup-password/recovery", new { licenseKey, hardwareId });
        return answer.Ok ? Text(answer.Body, "maskedEmail") : null;
    }

    /// <summary>The encryption password kept on the panel, or null for a wrong or expired code.</summary>
    public async Task<string?> VerifyBackupPasswordRecoveryAsync(string licenseKey, string hardwareId, string code)
    {
        var answer = await PostAsync(_settings.PanelApi.BaseUrl, "api/backup-password/verify", new { licenseKey, hardwareId, code });
        return answer.Ok ? Text(answer.Body, "password") : null;
    }

    /// <summary>Keeps the encryption password on the panel for this licence and machine.</summary>
    public async Task<bool> SaveBackupPasswordAsync(string licenseKey, string hardwareId, string password) =>
        (await PostAsync(_settings.PanelApi.BaseUrl, "api/backup-password", new { licenseKey, hardwareId, password })).Ok;

    /// <summary>Sends the user's feedback (kind, subject, message, contact) to the panel.</summary>
    public async Task<PanelResult> SubmitFeedbackAsync(string licenseKey, string hardwareId, string kind, string subject, string message, string contact)
    {
        var answer = await PostAsync(_settings.PanelApi.BaseUrl, "api/feedback", new { licenseKey, hardwareId, kind, subject, message, contact });
        return new PanelResult(answer.Ok, answer.Ok ? Loc.T("feedback.sent_ok") : answer.Error);
    }

    /// <summary>Asks the panel to e-mail a 5-digit code for the admin password recovery of <paramref name="challenge"/>.</summary>
    public async Task<PanelRecoveryResult> RequestPasswordRecoveryAsync(string challenge)
    {
        var answer = await PostAsync(_settings.PanelApi.BaseUrl, "api/recovery/request", new
        {
            challenge,
            licenseKey = _licenseService.GetStatus().License?.LicenseKey ?? "",
            hardwareId = _licenseService.CurrentHardwareId,
        });
        return answer.Ok ? new PanelRecoveryResult(true, null, Text(answer.Body, "maskedEmail") ?? "") : new PanelRecoveryResult(false, answer.Error);
    }

    /// <summary>Sends the code; on success <see cref="PanelRecoveryResult.Response"/> is the panel's signed answer to the challenge.</summary>
    public async Task<PanelRecoveryResult> ConfirmPasswordRecoveryAsync(string challenge, string code)
    {
        var answer = await PostAsync(_settings.PanelApi.BaseUrl, "api/recovery/confirm", new { challenge, code });
        return answer.Ok ? new PanelRecoveryResult(true, null, Response: Text(answer.Body, "response")) : new PanelRecoveryResult(false, answer.Error);
    }

    /// <summary>Sends a finished backup archive to the company cloud for this licence.</summary>
    public async Task<PanelResult> UploadCompanyCloudAsync(PanelApiSettings panelApi, string licenseKey, string hardwareId,
        string filePath, CancellationToken ct = default)
    {
        FileStream file;
        try { file = File.OpenRead(filePath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new PanelResult(false, e.Message); }
        await using (file)
        {
            var path = "api/company-cloud?licenseKey=" + Uri.EscapeDataString(licenseKey) + "&hardwareId=" + Uri.EscapeDataString(hardwareId)
                       + "&name=" + Uri.EscapeDataString(Path.GetFileName(filePath));
            var answer = await SendAsync(panelApi.BaseUrl, HttpMethod.Post, path, new StreamContent(file), true, ct);
            return new PanelResult(answer.Ok, answer.Ok ? Loc.T("panel.upload_ok") : answer.Error);
        }
    }

    /// <summary>The central bot config as the panel sends it (JSON), or null when it cannot be reached.</summary>
    public async Task<string?> GetBotConfigJsonAsync(PanelApiSettings panelApi, string licenseKey, string hardwareId,
        CancellationToken ct = default)
    {
        var path = "api/bot-config?licenseKey=" + Uri.EscapeDataString(licenseKey) + "&hardwareId=" + Uri.EscapeDataString(hardwareId);
        var answer = await SendAsync(panelApi.BaseUrl, HttpMethod.Get, path, null, false, ct);
        return answer.Ok && answer.Body.ValueKind != JsonValueKind.Undefined ? answer.Body.GetRawText() : null;
    }

    private Task<Answer> PostAsync(string baseUrl, string path, object body) =>
        SendAsync(baseUrl, HttpMethod.Post, path, JsonContent.Create(body), false, default);

    /// <summary>One call; an unreachable, slow or refusing panel gives a readable error, never an exception (bar the caller's cancellation).</summary>
    private async Task<Answer> SendAsync(string baseUrl, HttpMethod method, string path, HttpContent? content, bool noTimeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (!noTimeout) cts.CancelAfter(CallTimeout);
        try
        {
            using var request = new HttpRequestMessage(method, new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), path)) { Content = content };
            using var response = await _http.SendAsync(request, cts.Token);
            var text = await response.Content.ReadAsStringAsync(cts.Token);
            JsonElement body = default;
            try { using var document = JsonDocument.Parse(text); body = document.RootElement.Clone(); }
            catch (JsonException) { }
            return response.IsSuccessStatusCode
                ? new Answer(true, body, "")
                : new Answer(false, body, Text(body, "error") ?? Loc.F("panel.http_error", (int)response.StatusCode));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new Answer(false, default, Loc.T("panel.timeout"));
        }
        catch (Exception e) when (e is HttpRequestException or UriFormatException or InvalidOperationException or IOException)
        {
            return new Answer(false, default, Loc.F("panel.unreachable", e.Message));
        }
    }

    private static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private readonly record struct Answer(bool Ok, JsonElement Body, string Error);
}

/// <summary>The outcome of a panel call, with a text the user can read.</summary>
public record PanelResult(bool Success, string Message);

/// <summary>A step of the admin password recovery: the masked address the code went to, or the panel's signed answer.</summary>
public record PanelRecoveryResult(bool Success, string? Error, string MaskedEmail = "", string? Response = null);
