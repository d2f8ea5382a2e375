/*
 * STAND-IN for the account service (not the real sign-in service). Serves the JSON endpoints under
 * /game/browser/ that AccountAdmin posts to, and at "/" a plain browser page that reads the request
 * from the URL fragment and approves it for an e-mail; no password is asked. Accounts whose e-mail
 * is in the admin list are launcher admins.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxsaTra.Stubs;

public static class Accounts
{
    private sealed record Pending(string Challenge, string BrowserSecret, string PollSecret, DateTimeOffset Deadline) { public string? Email { get; set; } }

    public static WebApplication Create(string[] admins, int port, TimeSpan lifetime)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var requests = new Dictionary<string, Pending>();
        var sessions = new Dictionary<string, string>();
        app.MapGet("/", () => Results.Content(Page, "text/html; charset=utf-8"));
        app.MapPost("/game/browser/{action}", async (string action, HttpRequest http) =>
        {
            JsonElement body;
            try { body = (await JsonDocument.ParseAsync(http.Body)).RootElement.Clone(); }
            catch (JsonException) { return Error(400, "bad_request"); }
            string Field(string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            var token = http.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..] : "";
            lock (requests)
            {
                requests.Where(r => r.Value.Deadline <= DateTimeOffset.UtcNow).Select(r => r.Key).ToList().ForEach(k => requests.Remove(k));
                requests.TryGetValue(Field("request_id"), out var pending);
                switch (action)
                {
                    case "start":
                        var challenge = Field("code_challenge");
                        if (challenge.Length != 64) return Error(400, "bad_request");
                        var id = "req-" + Random(8);
                        requests[id] = new Pending(challenge, Random(16), Random(16), DateTimeOffset.UtcNow + lifetime);
                        return Results.Json(new { request_id = id, browser_secret = requests[id].BrowserSecret, poll_secret = requests[id].PollSecret, display_code = Random(4).ToUpperInvariant(), expires_in = (int)lifetime.TotalSeconds });
                    case "approve":
                        if (pending == null) return Error(410, "browser_request_expired");
                        if (!Same(Field("browser_secret"), pending.BrowserSecret) || !Field("email").Contains('@')) return Error(403, "forbidden");
                        pending.Email = Field("email");
                        return Results.Json(new { ok = true });
                    case "poll":
                        if (pending == null) return Error(410, "browser_request_expired");
                        if (!Same(Field("poll_secret"), pending.PollSecret) || !Same(Hex(Field("verifier")), pending.Challenge)) return Error(403, "forbidden");
                        if (pending.Email == null) return Results.Json(new { state = "pending" });
                        requests.Remove(Field("request_id"));
                        var access = "ds_browser_" + Random(24);
                        sessions[access] = pending.Email;
                        return Results.Json(new { state = "approved", access_token = access, user = new { email = pending.Email } });
                    case "cancel":
                        if (pending != null && Same(Field("poll_secret"), pending.PollSecret)) requests.Remove(Field("request_id"));
                        return Results.Json(new { ok = true });
                    case "launcher-admin":
                        if (!sessions.TryGetValue(token, out var email)) return Error(401, "browser_session_expired");
                        return Results.Json(new { launcher_admin = admins.Contains(email, StringComparer.OrdinalIgnoreCase) });
                    case "logout":
                        sessions.Remove(token);
                        return Results.Json(new { ok = true });
                    default:
                        return Error(404, "unknown_endpoint");
                }
            }
        });
        return app;
    }

    private static IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);
    private static string Random(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
    private static string Hex(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    private static bool Same(string a, string b) => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    private const string Page = """
        <!doctype html><meta charset="utf-8"><title>IxsaTra — вход (stand-in)</title>
        <p>Вход в лаунчер IxsaTra (тестовый сервис аккаунтов).</p>
        <input id="email" type="email" placeholder="e-mail"> <button id="approve">Подтвердить вход</button>
        <p id="result"></p>
        <script>
        const query = new URLSearchParams(location.hash.slice(1));
        document.getElementById('approve').onclick = async () => {
          const response = await fetch('game/browser/approve', { method: 'POST', headers: { 'Content-Type': 'application/json' },
            body: JSON.stringify({ request_id: query.get('request_id'), browser_secret: query.get('browser_secret'), email: document.getElementById('email').value }) });
          document.getElementById('result').textContent = response.ok ? 'Вход подтверждён. Вернитесь в лаунчер.' : 'Ошибка: ' + (await response.json()).error;
        };
        </script>
        """;
}
