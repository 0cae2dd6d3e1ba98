/*
 * Talks to a VMware host's REST API under /api/ over HTTPS. The constructor logs in with Basic
 * authentication right away, so an unreachable host or rejected login throws from construction.
 * Every later request carries the returned session id as a header. Any reply that is not a success
 * throws InvalidOperationException carrying the status code and the body text. JSON replies are
 * read and then disposed. Download instead hands back the live response stream, which the caller
 * reads and owns.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace BackupManager.Core.VmBackup;

/// <summary>
/// The VMware host's REST calls over HTTPS: a session from user and password, the VM list, snapshots,
/// the VM's files (download, and upload into a newly created VM for a restore) and power-on.
/// </summary>
internal sealed class VmwareClient : IDisposable
{
    /// <summary>
    /// Web defaults read and write camelCase names without regard to case, so the PascalCase
    /// records below match the host's JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly string _session;

    public VmwareClient(VmHost host)
    {
        var handler = new HttpClientHandler();
        if (host.IgnoreSslErrors) handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        // The trailing slash on the base makes relative paths such as "vms" land under /api/. Port
        // 0 means 443. The infinite timeout keeps long file transfers from being cut off by
        // HttpClient's default of 100 seconds.
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri($"https://{host.Host}:{(host.Port == 0 ? 443 : host.Port)}/api/"),
            Timeout = Timeout.InfiniteTimeSpan,
        };
        var login = new HttpRequestMessage(HttpMethod.Post, "session");
        login.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(host.Username + ":" + host.PasswordEncrypted)));
        // The session reply is a bare JSON string, and it is kept for the life of the client.
        _session = Read<string>(Send(login));
    }

    /// <summary>
    /// IsPoweredOn is true only for the exact state "poweredOn".
    /// </summary>
    public List<VmInfo> ListVms() => Read<List<VmwareVm>>(Send(HttpMethod.Get, "vms")).Select(v => new VmInfo
    {
        Id = v.Id, Name = v.Name, PowerState = v.PowerState, IsPoweredOn = v.PowerState == "poweredOn", GuestOs = v.GuestOs, DisksBytes = v.SizeBytes,
    }).ToList();

    /// <summary>
    /// A bool written into the string becomes "True" or "False" in the query.
    /// </summary>
    public string CreateSnapshot(string vmId, bool quiesce, bool memory) =>
        Read<VmwareId>(Send(HttpMethod.Post, $"vms/{Esc(vmId)}/snapshots?quiesce={quiesce}&memory={memory}")).Id;

    public void DeleteSnapshot(string vmId, string snapshot) => Send(HttpMethod.Delete, $"vms/{Esc(vmId)}/snapshots/{Esc(snapshot)}").Dispose();

    /// <summary>
    /// A null snapshot lists the VM's current files; otherwise the snapshot goes in as a query
    /// parameter.
    /// </summary>
    public List<VmwareFile> Files(string vmId, string? snapshot) =>
        Read<List<VmwareFile>>(Send(HttpMethod.Get, $"vms/{Esc(vmId)}/files{Snap(snapshot)}"));

    /// <summary>
    /// The response is not disposed here; the returned stream is read straight off the connection.
    /// </summary>
    public Stream Download(string vmId, string? snapshot, string file) =>
        Send(HttpMethod.Get, $"vms/{Esc(vmId)}/files/{Esc(file)}{Snap(snapshot)}").Content.ReadAsStream();

    public string CreateVm(string name, string? datastore, bool overwrite) =>
        Read<VmwareId>(Send(HttpMethod.Post, "vms", JsonContent.Create(new { name, datastore, overwrite }, options: Json))).Id;

    /// <summary>
    /// The content stream is read while the request is sent, and only the response is disposed.
    /// </summary>
    public void Upload(string vmId, string file, Stream content) =>
        Send(HttpMethod.Put, $"vms/{Esc(vmId)}/files/{Esc(file)}", new StreamContent(content)).Dispose();

    public void PowerOn(string vmId) => Send(HttpMethod.Post, $"vms/{Esc(vmId)}/power-on").Dispose();

    public void Dispose() => _http.Dispose();

    private HttpResponseMessage Send(HttpMethod method, string path, HttpContent? content = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = content };
        request.Headers.Add("vmware-api-session-id", _session);
        return Send(request);
    }

    private HttpResponseMessage Send(HttpRequestMessage request)
    {
        // ResponseHeadersRead returns once the headers arrive, so a large download is streamed
        // instead of buffered in memory.
        var response = _http.Send(request, HttpCompletionOption.ResponseHeadersRead);
        if (response.IsSuccessStatusCode) return response;
        using var reader = new StreamReader(response.Content.ReadAsStream());
        throw new InvalidOperationException($"VMware {(int)response.StatusCode}: {reader.ReadToEnd()}");
    }

    private static T Read<T>(HttpResponseMessage response)
    {
        // The using disposes the response once the body has been deserialized.
        using (response) return JsonSerializer.Deserialize<T>(response.Content.ReadAsStream(), Json)!;
    }

    /// <summary>
    /// Escaping keeps an id or file name holding '/' or '?' inside a single path segment.
    /// </summary>
    private static string Esc(string value) => Uri.EscapeDataString(value);

    private static string Snap(string? snapshot) => snapshot is null ? "" : "?snapshot=" + Esc(snapshot);

    private record VmwareVm(string Id, string Name, string PowerState, string GuestOs, long SizeBytes);

    private record VmwareId(string Id);
}

internal record VmwareFile(string Name, long Size);
