// Stand-in for the vendor's panel web API (PanelApiClient): check-ins, feedback, admin password recovery
// (a 5-digit code "mailed" into mail.txt, the answer signed with stubs/recovery-key.pem), encryption passwords
// kept per licence key and hardware id, its clock, company-cloud uploads and the central bot config
// (bot-config.json in its data folder). Everything lives as files in the data folder. It answers no licence question.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

namespace BackupManager.StandIns;

public static class PanelStandIn
{
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);

    public static void Map(WebApplication app, string dataDir)
    {
        var gate = new object();
        var emailFile = Path.Combine(dataDir, "account-email.txt");
        if (!File.Exists(emailFile)) File.WriteAllText(emailFile, "owner@example.com");

        string PathOf(string name) => Path.Combine(dataDir, name);
        JsonObject Load(string name) => File.Exists(PathOf(name)) ? JsonNode.Parse(File.ReadAllText(PathOf(name)))!.AsObject() : new JsonObject();
        void Save(string name, JsonObject data) => File.WriteAllText(PathOf(name), data.ToJsonString());
        void Append(string name, JsonObject entry)
        {
            entry["receivedUtc"] = DateTime.UtcNow;
            lock (gate) File.AppendAllText(PathOf(name), entry.ToJsonString() + "\n");
        }
        string Mail(string purpose)
        {
            var code = RandomNumberGenerator.GetInt32(0, 100000).ToString("D5");
            var to = File.ReadAllText(emailFile).Trim();
            File.AppendAllText(PathOf("mail.txt"), $"{DateTime.UtcNow:o}\tTo: {to}\tSubject: {purpose}\tCode: {code}\n");
            return code;
        }
        string Masked()
        {
            var to = File.ReadAllText(emailFile).Trim();
            var at = Math.Max(to.IndexOf('@'), 1);
            return to[..1] + "***" + to[at..];
        }
        static string S(JsonObject body, string name) => body[name]?.GetValue<string>() ?? "";
        static IResult Refuse(string error, int status = 400) => Results.Json(new { error }, statusCode: status);
        static bool Live(JsonNode? entry, string code) =>
            entry?["code"]?.GetValue<string>() == code && entry["expiresUtc"]!.GetValue<DateTime>() > DateTime.UtcNow;

        app.MapGet("/api/time", () => Results.Json(new { utc = DateTime.UtcNow }));

        app.MapPost("/api/checkin", (JsonObject body) =>
        {
            Append("checkins.jsonl", body);
            return Results.Json(new { ok = true, utc = DateTime.UtcNow });
        });

        app.MapPost("/api/feedback", (JsonObject body) =>
        {
            if (S(body, "message").Trim().Length == 0) return Refuse("The message is empty.");
            Append("feedback.jsonl", body);
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/recovery/request", (JsonObject body) =>
        {
            var challenge = S(body, "challenge");
            if (challenge.Length == 0 || challenge.Contains('.')) return Refuse("No valid challenge was sent.");
            lock (gate)
            {
                var pending = Load("recovery.json");
                pending[challenge] = new JsonObject { ["code"] = Mail("Admin password recovery"), ["expiresUtc"] = DateTime.UtcNow + CodeLifetime };
                Save("recovery.json", pending);
            }
            return Results.Json(new { maskedEmail = Masked() });
        });

        app.MapPost("/api/recovery/confirm", (JsonObject body) =>
        {
            var challenge = S(body, "challenge");
            lock (gate)
            {
                var pending = Load("recovery.json");
                if (!Live(pending[challenge], S(body, "code"))) return Refuse("The code is wrong or has expired.");
                pending.Remove(challenge);
                Save("recovery.json", pending);
            }
            using var key = ECDsa.Create();
            using (var pem = typeof(PanelStandIn).Assembly.GetManifestResourceStream("recovery-key.pem")!)
                key.ImportFromPem(new StreamReader(pem).ReadToEnd());
            var signature = key.SignData(Encoding.UTF8.GetBytes("BackupManager.PasswordRecovery:" + challenge), HashAlgorithmName.SHA256);
            return Results.Json(new { response = challenge + "." + Base64Url.EncodeToString(signature) });
        });

        app.MapPost("/api/backup-password", (JsonObject body) =>
        {
            var id = S(body, "licenseKey") + "|" + S(body, "hardwareId");
            if (S(body, "licenseKey").Length == 0 || S(body, "password").Length == 0) return Refuse("A licence key and a password are needed.");
            lock (gate)
            {
                var store = Load("backup-passwords.json");
                store[id] = new JsonObject { ["password"] = S(body, "password") };
                Save("backup-passwords.json", store);
            }
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/backup-password/recovery", (JsonObject body) =>
        {
            var id = S(body, "licenseKey") + "|" + S(body, "hardwareId");
            lock (gate)
            {
                var store = Load("backup-passwords.json");
                if (store[id] is not JsonObject entry) return Refuse("No password is kept for this licence and machine.", 404);
                entry["code"] = Mail("Encryption password recovery");
                entry["expiresUtc"] = DateTime.UtcNow + CodeLifetime;
                Save("backup-passwords.json", store);
            }
            return Results.Json(new { maskedEmail = Masked() });
        });

        app.MapPost("/api/backup-password/verify", (JsonObject body) =>
        {
            var id = S(body, "licenseKey") + "|" + S(body, "hardwareId");
            lock (gate)
            {
                var store = Load("backup-passwords.json");
                if (store[id] is not JsonObject entry || !Live(entry, S(body, "code"))) return Refuse("The code is wrong or has expired.");
                entry.Remove("code");
                entry.Remove("expiresUtc");
                Save("backup-passwords.json", store);
                return Results.Json(new { password = entry["password"]!.GetValue<string>() });
            }
        });

        app.MapPost("/api/company-cloud", async (HttpRequest request, string licenseKey, string hardwareId, string name) =>
        {
            request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = null;
            var fileName = Path.GetFileName(name);
            if (licenseKey.Length == 0 || fileName.Length == 0) return Refuse("A licence key and a file name are needed.");
            var folder = Path.Combine(dataDir, "company-cloud", string.Concat(licenseKey.Split(Path.GetInvalidFileNameChars())));
            Directory.CreateDirectory(folder);
            await using (var file = File.Create(Path.Combine(folder, fileName)))
                await request.Body.CopyToAsync(file);
            return Results.Json(new { ok = true, size = new FileInfo(Path.Combine(folder, fileName)).Length });
        });

        app.MapGet("/api/bot-config", (string licenseKey, string hardwareId) =>
            File.Exists(PathOf("bot-config.json"))
                ? Results.Text(File.ReadAllText(PathOf("bot-config.json")), "application/json")
                : Refuse("No bot config is held.", 404));

        app.MapGet("/api/docs", () =>
            Results.Text(File.Exists(PathOf("docs.json")) ? File.ReadAllText(PathOf("docs.json")) : "[]", "application/json"));

        app.Map("/api/license/{**rest}", () => Refuse("This stand-in answers no licence question.", 403));
    }
}
