// Stand-in for the Telegram Bot API and Bale's Bot API (which follows it): sendMessage and sendPhoto.
// Each message is kept as <data>/<token>/<chat_id>/<n>.txt, a photo beside it as <n>.png.
using System.Text.Json;

namespace BackupManager.StandIns;

public static class BotStandIn
{
    public static void Map(WebApplication app, string dataDir)
    {
        app.MapPost("/bot{token}/sendMessage", async (string token, HttpRequest request) =>
        {
            string? chatId, text;
            if (request.HasFormContentType)
            {
                var form = await request.ReadFormAsync();
                (chatId, text) = (form["chat_id"], form["text"]);
            }
            else
            {
                using var doc = await JsonDocument.ParseAsync(request.Body);
                chatId = doc.RootElement.TryGetProperty("chat_id", out var c) ? c.ToString() : null;
                text = doc.RootElement.TryGetProperty("text", out var t) ? t.GetString() : null;
            }
            if (string.IsNullOrWhiteSpace(text)) return Error("message text is empty");
            return Store(dataDir, token, chatId, text, null);
        });

        app.MapPost("/bot{token}/sendPhoto", async (string token, HttpRequest request) =>
        {
            if (!request.HasFormContentType) return Error("photo is required");
            var form = await request.ReadFormAsync();
            var photo = form.Files["photo"];
            if (photo is null || photo.Length == 0) return Error("photo is required");
            using var bytes = new MemoryStream();
            await photo.CopyToAsync(bytes);
            return Store(dataDir, token, form["chat_id"], form["caption"].ToString(), bytes.ToArray());
        });
    }

    private static IResult Store(string dataDir, string token, string? chatId, string text, byte[]? photo)
    {
        if (string.IsNullOrWhiteSpace(chatId)) return Error("chat not found");
        var dir = Path.Combine(dataDir, Safe(token), Safe(chatId));
        lock (typeof(BotStandIn))
        {
            Directory.CreateDirectory(dir);
            var id = Directory.GetFiles(dir, "*.txt").Length + 1;
            File.WriteAllText(Path.Combine(dir, id + ".txt"), text);
            if (photo is not null) File.WriteAllBytes(Path.Combine(dir, id + ".png"), photo);
            return Results.Json(new { ok = true, result = new { message_id = id, chat = new { id = chatId }, text } });
        }
    }

    private static IResult Error(string description) =>
        Results.Json(new { ok = false, error_code = 400, description = "Bad Request: " + description }, statusCode: 400);

    private static string Safe(string name) =>
        string.Concat(name.Select(c => c == ':' || Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}
