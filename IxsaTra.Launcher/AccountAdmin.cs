/*
 * Signs a player in through a browser handshake with the account service and reports whether the
 * account is a launcher administrator. Start makes a random verifier, sends only its SHA-256 hash,
 * and returns a Request with the ids, secrets, display code, browser URL and deadline. Wait polls
 * with that Request until approval, expiry or cancellation. On approval, Check asks for the admin
 * flag with the issued bearer token and then tries to log that token out. Every call goes through
 * Post, which shares one HttpClient that does not follow redirects and times out after 15 seconds.
 */
using System.Buffers;
using System.Buffers.Text;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxsaTra.Launcher;

public sealed class AccountAdmin(Trust trust, string apiUrl, string websiteUrl) : IDisposable
{
    private readonly Trust trust = trust;
    private readonly string apiUrl = apiUrl;
    private readonly string websiteUrl = websiteUrl;
    /// <summary>
    /// Redirects are not followed, so a 3xx reply reaches Post as a non-success status and becomes
    /// an error.
    /// </summary>
    private readonly HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };

    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);

    public async Task<Request> Start(CancellationToken ct)
    {
        trust.Url(apiUrl);
        trust.Url(websiteUrl);
        // 32 random bytes become a 64-character lowercase hex verifier. Only its hex SHA-256
        // challenge goes out now; the verifier itself is sent later with each poll in Wait.
        string verifier = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        string challenge = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));
        JsonElement data = await Post("start", new { code_challenge = challenge }, null, ct);
        string requestId = Text(data, "request_id"), secret = Text(data, "browser_secret"), code = Text(data, "display_code");
        // The request id must pass Trust.Id, and the display code must be exactly 8 uppercase hex
        // digits.
        if (!Trust.Id(requestId) || !Regex.IsMatch(code, "^[A-F0-9]{8}$")) throw new InvalidDataException("Некорректный ответ сервиса аккаунтов");
        // A missing or non-int32 expires_in becomes 300, and the result is clamped to 1..300
        // seconds, so 900 gives 300 and 0 gives 1.
        int expires = Math.Clamp(data.TryGetProperty("expires_in", out JsonElement value) && value.TryGetInt32(out int number) ? number : 300, 1, 300);
        // Both values are percent-escaped and placed after '#', in the URL fragment, which
        // browsers keep out of the HTTP request itself.
        string fragment = "mode=game-login&request_id=" + Uri.EscapeDataString(requestId) + "&browser_secret=" + Uri.EscapeDataString(secret);
        return new(requestId, Text(data, "poll_secret"), verifier, code, websiteUrl + "#" + fragment, DateTimeOffset.UtcNow.AddSeconds(expires));
    }

    public async Task<Result> Wait(Request request, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                // Expiry is checked before every poll, so no poll is sent once the Deadline has
                // passed.
                if (DateTimeOffset.UtcNow >= request.Deadline) throw new IOException("Время подтверждения входа истекло. Начните вход заново.");
                JsonElement data = await Post("poll", new { request_id = request.RequestId, poll_secret = request.PollSecret, verifier = request.Verifier }, null, ct);
                // Any other non-empty state means keep waiting; a missing or empty state makes
                // Text throw.
                if (Text(data, "state") == "approved") return await Check(data, ct);
                await Task.Delay(PollInterval, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // The HttpClient timeout also surfaces as an OperationCanceledException and lands
            // here. The caller's token may already be cancelled, so cancel gets its own 5-second
            // token, its failures are swallowed, and the original exception is rethrown.
            try
            {
                using CancellationTokenSource cleanup = new(TimeSpan.FromSeconds(5));
                await Post("cancel", new { request_id = request.RequestId, poll_secret = request.PollSecret }, null, cleanup.Token);
            }
            catch (Exception) { }
            throw;
        }
    }

    private async Task<Result> Check(JsonElement approved, CancellationToken ct)
    {
        string token = Text(approved, "access_token");
        // A token without the "ds_browser_" prefix is rejected before it is ever sent.
        if (!token.StartsWith("ds_browser_", StringComparison.Ordinal)) throw new InvalidDataException("Некорректная сессия аккаунта");
        // Email is optional: a missing user object or email gives an empty string.
        string email = approved.TryGetProperty("user", out JsonElement user) && user.ValueKind == JsonValueKind.Object && user.TryGetProperty("email", out JsonElement value) ? value.GetString() ?? "" : "";
        try
        {
            JsonElement admin = await Post("launcher-admin", new { }, token, ct);
            // Only a JSON true counts as admin; a string "true" or the number 1 gives false.
            return new(email, admin.TryGetProperty("launcher_admin", out JsonElement flag) && flag.ValueKind == JsonValueKind.True);
        }
        finally
        {
            // Logout runs whether the admin check succeeds or throws. It has its own 5-second
            // token so a cancelled ct cannot skip it, and its errors are dropped so they never
            // replace the check's result or exception.
            try
            {
                using CancellationTokenSource cleanup = new(TimeSpan.FromSeconds(5));
                await Post("logout", new { }, token, cleanup.Token);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Posts body as JSON to the API origin with a trailing slash trimmed plus "/game/browser/" and
    /// the action, adding a bearer header only when a token is given.
    /// </summary>
    private async Task<JsonElement> Post(string action, object body, string? token, CancellationToken ct)
    {
        using HttpRequestMessage message = new(HttpMethod.Post, apiUrl.TrimEnd('/') + "/game/browser/" + action) { Content = JsonContent.Create(body) };
        if (token != null) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage response = await client.SendAsync(message, ct);
        byte[] bytes = await response.Content.ReadAsByteArrayAsync(ct);
        // The whole body is read before this 64 KiB limit is applied.
        if (bytes.Length > 65_536) throw new InvalidDataException("Ответ сервиса аккаунтов слишком большой");
        JsonElement data;
        // Clone detaches the root so it stays usable after this method returns. An empty or
        // non-JSON body becomes an IOException.
        try { data = JsonDocument.Parse(bytes).RootElement.Clone(); }
        catch (JsonException) { throw new IOException("Сервис аккаунтов недоступен"); }
        // Parsing comes before the status check, so an error reply without a JSON body reports the
        // service as unavailable instead of a specific error.
        if (response.IsSuccessStatusCode) return data;
        // Known error codes map to fixed messages; any other code is appended in parentheses to
        // the generic one.
        string? error = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("error", out JsonElement value) ? value.GetString() : null;
        string text = error switch
        {
            "browser_request_expired" => "Запрос входа истёк или отменён. Начните вход заново.",
            "browser_session_expired" => "Сессия аккаунта истекла. Войдите заново.",
            "browser_busy" => "Сервис аккаунтов перегружен. Повторите позже.",
            "unknown_endpoint" => "Сервис аккаунтов ещё не поддерживает вход в лаунчер. Обновите сервер.",
            _ => "Сервис аккаунтов недоступен" + (error == null ? "" : " (" + error + ")")
        };
        throw new IOException(text);
    }

    private static string Text(JsonElement data, string name)
    {
        // Only a string property of 1 to 512 characters passes; missing, non-string, empty or
        // longer values all throw.
        if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 and <= 512 } text) return text;
        throw new InvalidDataException("Некорректный ответ сервиса аккаунтов");
    }

    public void Dispose() => client.Dispose();

    public record Request(string RequestId, string PollSecret, string Verifier, string DisplayCode, string BrowserUrl, DateTimeOffset Deadline);
    public record Result(string Email, bool LauncherAdmin);
}
