// Stand-in host runner: starts one of the stand-ins in this folder on 127.0.0.1. It is not the real service;
// tests start it in-process, `dotnet run --project stubs/StandIns -- <host> <port> [dataDir]` starts it for a try.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BackupManager.StandIns;

public sealed class StandInServer : IAsyncDisposable
{
    /// <summary>Each stand-in by name: maps its endpoints onto the app, keeping its files in the data folder.</summary>
    public static readonly Dictionary<string, Action<WebApplication, string>> Hosts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["panel"] = PanelStandIn.Map,
        ["bots"] = BotStandIn.Map,
        ["webhook"] = WebhookStandIn.Map,
        ["vmware"] = VmwareStandIn.Map,
        ["google"] = GoogleStandIn.Map,
    };

    private readonly WebApplication _app;

    private StandInServer(WebApplication app, string dataDir)
    {
        _app = app;
        DataDir = dataDir;
    }

    /// <summary>Where the stand-in keeps what it is sent.</summary>
    public string DataDir { get; }

    /// <summary>The address it listens on, e.g. http://127.0.0.1:5123.</summary>
    public string BaseUrl => _app.Urls.First();

    /// <summary>Starts the named stand-in on 127.0.0.1; port 0 takes a free port; https uses a self-signed certificate made here.</summary>
    public static StandInServer Start(string host, int port = 0, string? dataDir = null, bool https = false)
    {
        if (!Hosts.TryGetValue(host, out var map))
            throw new ArgumentException("Unknown stand-in: " + host + ". Known: " + string.Join(", ", Hosts.Keys));
        dataDir ??= Path.Combine(Path.GetTempPath(), "bm-standin-" + host + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataDir);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        if (https)
            builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, port, l => l.UseHttps(SelfSigned())));
        else
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
        var app = builder.Build();
        map(app, dataDir);
        app.StartAsync().GetAwaiter().GetResult();
        return new StandInServer(app, dataDir);
    }

    private static X509Certificate2 SelfSigned()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
