// Stand-in for a VMware ESXi/vCenter host's REST interface as Core's VmwareClient calls it (over HTTPS):
// POST /api/session (Basic user:password from <data>/account.json) gives a session id for the
// "vmware-api-session-id" header; VMs are folders <data>/vms/<id>/ with vm.json (name, power state, guest OS,
// datastore) and their files; snapshots are frozen copies under <data>/snapshots/<id>/.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BackupManager.StandIns;

/// <summary>
/// Serves the REST calls from a folder tree. Every /api route except session creation needs a
/// session id from an in-memory set. VM records and files are read and written directly on disk. A
/// snapshot is a full copy of the VM's files rather than a delta disk, so it takes as much space as
/// the VM.
/// </summary>
public static class VmwareStandIn
{
    public static void Map(WebApplication app, string dataDir)
    {
        var vms = Directory.CreateDirectory(Path.Combine(dataDir, "vms")).FullName;
        var snapshots = Directory.CreateDirectory(Path.Combine(dataDir, "snapshots")).FullName;
        var sessions = new HashSet<string>();
        // Session ids are never removed. In vSphere an idle session times out, but here a session
        // stays valid until the process ends.
        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            if (http.Request.Path.Value == "/api/session") return await next(context);
            lock (sessions)
                if (!sessions.Contains(http.Request.Headers["vmware-api-session-id"].ToString())) return Results.Unauthorized();
            return await next(context);
        });

        api.MapPost("/session", (HttpRequest request) =>
        {
            var account = Path.Combine(dataDir, "account.json");
            var header = request.Headers.Authorization.ToString();
            if (!File.Exists(account) || !header.StartsWith("Basic ")) return Results.Unauthorized();
            var given = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..]));
            var known = JsonNode.Parse(File.ReadAllText(account))!;
            if (given != known["user"] + ":" + known["password"]) return Results.Unauthorized();
            var id = Guid.NewGuid().ToString("N");
            lock (sessions) sessions.Add(id);
            return Results.Json(id);
        });

        api.MapGet("/vms", () => Directory.GetDirectories(vms).Select(dir =>
        {
            var vm = Info(dir);
            var size = Files(dir).Sum(f => f.Length);
            return new { id = Path.GetFileName(dir), name = (string?)vm["name"], powerState = (string?)vm["powerState"] ?? "poweredOff", guestOs = (string?)vm["guestOs"] ?? "", sizeBytes = size };
        }));

        api.MapPost("/vms/{id}/snapshots", (string id, bool quiesce, bool memory) =>
        {
            var source = Path.Combine(vms, id);
            if (!Directory.Exists(source)) return Results.NotFound("no VM " + id);
            var snap = "snap-" + Guid.NewGuid().ToString("N")[..8];
            var target = Directory.CreateDirectory(Path.Combine(snapshots, snap)).FullName;
            foreach (var file in Files(source).Where(f => memory || f.Extension != ".vmem")) file.CopyTo(Path.Combine(target, file.Name));
            // quiesce is only recorded. No guest file system is flushed, as vSphere would do
            // through VMware Tools.
            File.WriteAllText(Path.Combine(target, "vm.json"), new JsonObject { ["vm"] = id, ["quiesce"] = quiesce, ["memory"] = memory }.ToJsonString());
            return Results.Json(new { id = snap });
        });

        api.MapDelete("/vms/{id}/snapshots/{snap}", (string id, string snap) =>
        {
            Directory.Delete(Path.Combine(snapshots, Path.GetFileName(snap)), true);
            return Results.Ok();
        });

        string? Folder(string id, string? snapshot) => Path.Combine(snapshot is null ? vms : snapshots, Path.GetFileName(snapshot ?? id)) is var dir && Directory.Exists(dir) ? dir : null;

        api.MapGet("/vms/{id}/files", (string id, string? snapshot) => Folder(id, snapshot) is { } dir
            ? Results.Json(Files(dir).Select(f => new { name = f.Name, size = f.Length }))
            : Results.NotFound());

        api.MapGet("/vms/{id}/files/{name}", (string id, string name, string? snapshot) =>
            Folder(id, snapshot) is { } dir && File.Exists(Path.Combine(dir, Path.GetFileName(name)))
                ? Results.File(Path.Combine(dir, Path.GetFileName(name)), "application/octet-stream")
                : Results.NotFound());

        api.MapPost("/vms", (JsonObject body) =>
        {
            var name = (string?)body["name"];
            if (string.IsNullOrWhiteSpace(name)) return Results.BadRequest("name is required");
            var existing = Directory.GetDirectories(vms).FirstOrDefault(d => (string?)Info(d)["name"] == name);
            if (existing is not null && body["overwrite"]?.GetValue<bool>() != true) return Results.Conflict("a VM named " + name + " exists");
            if (existing is not null) Directory.Delete(existing, true);
            var id = "vm-" + Guid.NewGuid().ToString("N")[..8];
            var dir = Directory.CreateDirectory(Path.Combine(vms, id)).FullName;
            File.WriteAllText(Path.Combine(dir, "vm.json"), new JsonObject { ["name"] = name, ["powerState"] = "poweredOff", ["datastore"] = (string?)body["datastore"] ?? "datastore1" }.ToJsonString());
            return Results.Json(new { id });
        });

        api.MapPut("/vms/{id}/files/{name}", async (string id, string name, HttpRequest request) =>
        {
            var dir = Path.Combine(vms, Path.GetFileName(id));
            if (!Directory.Exists(dir) || Path.GetFileName(name) == "vm.json") return Results.NotFound();
            await using var file = File.Create(Path.Combine(dir, Path.GetFileName(name)));
            await request.Body.CopyToAsync(file);
            return Results.Ok();
        });

        api.MapPost("/vms/{id}/power-on", (string id) =>
        {
            var dir = Path.Combine(vms, Path.GetFileName(id));
            if (!Directory.Exists(dir)) return Results.NotFound();
            var vm = Info(dir);
            vm["powerState"] = "poweredOn";
            File.WriteAllText(Path.Combine(dir, "vm.json"), vm.ToJsonString());
            return Results.Ok();
        });
    }

    private static JsonObject Info(string dir) => JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "vm.json")))!.AsObject();

    private static IEnumerable<FileInfo> Files(string dir) => new DirectoryInfo(dir).GetFiles().Where(f => f.Name != "vm.json");
}
