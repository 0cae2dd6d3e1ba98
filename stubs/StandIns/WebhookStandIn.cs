// Stand-in for a webhook receiver: every JSON POST to any path is checked and kept as <data>/<n>.json.
using System.Text.Json;

namespace BackupManager.StandIns;

public static class WebhookStandIn
{
    public static void Map(WebApplication app, string dataDir)
    {
        app.MapPost("/{**path}", async (HttpRequest request) =>
        {
            using var reader = new StreamReader(request.Body);
            var body = await reader.ReadToEndAsync();
            try { JsonDocument.Parse(body).Dispose(); }
            catch (JsonException) { return Results.BadRequest(new { error = "body is not JSON" }); }
            lock (typeof(WebhookStandIn))
            {
                var id = Directory.GetFiles(dataDir, "*.json").Length + 1;
                File.WriteAllText(Path.Combine(dataDir, id + ".json"), body);
                return Results.Ok(new { received = id });
            }
        });
    }
}
