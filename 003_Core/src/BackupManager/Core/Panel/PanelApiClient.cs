using BackupManager.Core.Models;

namespace BackupManager.Core.Panel;

/// <summary>JSON over HTTP to the vendor's panel at <see cref="PanelApiSettings.BaseUrl"/>.</summary>
public class PanelApiClient
{
    private readonly AppSettings _settings;

    public PanelApiClient(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>The panel's clock, or null when it cannot be reached.</summary>
    public Task<DateTime?> GetServerTimeAsync(PanelApiSettings panelApi) => throw new NotImplementedException();

    /// <summary>Sends a finished backup archive to the company cloud for this licence.</summary>
    public Task<PanelResult> UploadCompanyCloudAsync(PanelApiSettings panelApi, string licenseKey, string hardwareId,
        string filePath, CancellationToken ct = default) => throw new NotImplementedException();

    /// <summary>The central bot config as the panel sends it (JSON), or null when it cannot be reached.</summary>
    public Task<string?> GetBotConfigJsonAsync(PanelApiSettings panelApi, string licenseKey, string hardwareId,
        CancellationToken ct = default) => throw new NotImplementedException();
}

/// <summary>The outcome of a panel call, with a text the user can read.</summary>
public record PanelResult(bool Success, string Message);
