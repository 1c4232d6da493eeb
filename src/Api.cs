/*
 * Wraps a JSON-over-HTTP service, sending every request through one shared HttpClient with a
 * four-minute timeout to a base address whose trailing slash is removed. Most calls go through
 * Call, which uses GET when there is no body and POST otherwise, adds a bearer token when one is
 * given, and turns any non-success status into an ApiError. That error carries the server's
 * "error" text, or else the status code. Speech audio and the chat stream build their own requests
 * because they read raw bytes or a line-by-line stream instead of one JSON document.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarleTec;

public class SignInNeeded : Exception { }
/// <summary>
/// Status holds the HTTP status, or 0 when the failure is not an HTTP one, such as a non-service
/// address or a cut-off stream.
/// </summary>
public class ApiError : Exception { public int Status; public ApiError(string message, int status) : base(message) { Status = status; } }

public class Api
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(4) };
    public readonly string Base;
    public Api(string baseUrl) { Base = baseUrl.TrimEnd('/'); }

    async Task<JsonNode> Call(string path, string? token, object? body = null)
    {
        var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, Base + path);
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var res = await Http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode) throw new ApiError(TryError(text) ?? $"HTTP {(int)res.StatusCode}", (int)res.StatusCode);
        // A success body that is empty or not JSON makes Parse throw, so callers get a JSON
        // exception rather than ApiError.
        return JsonNode.Parse(text)!;
    }
    /// <summary>
    /// Returns null for bodies that are not JSON or lack an "error" string, so the caller falls
    /// back to the status text.
    /// </summary>
    static string? TryError(string t) { try { return JsonNode.Parse(t)?["error"]?.GetValue<string>(); } catch { return null; } }

    public async Task<(string tenantId, string clientId)> Config()
    {
        var j = await Call("/api/config", null);
        var clientId = j?["clientId"]?.GetValue<string>();
        if (string.IsNullOrEmpty(clientId)) throw new ApiError("That address is not an GarleTec service.", 0);
        // A missing tenantId falls back to "organizations"; only clientId is required.
        return (j?["tenantId"]?.GetValue<string>() ?? "organizations", clientId);
    }

    public async Task<Me> Me(string token) =>
        JsonSerializer.Deserialize<Me>(await Call("/api/me", token))!;

    public async Task Feedback(string token, int rating, string? question, string? answer, string? note, string? @ref, List<string>? tuts) =>
        await Call("/api/feedback", token, new { rating, question, answer, note, @ref, tuts });

    public async Task<JsonNode> Decide(string token, string pendingId, bool approved) =>
        await Call("/api/decide", token, new { pendingId, approved });

    /// <summary>
    /// Passing an empty object makes this a POST, since Call uses GET only when the body is null.
    /// </summary>
    public async Task<string> Warm(string token) => (await Call("/api/warm", token, new { }))?.ToJsonString() ?? "";

    public async Task<LiveToken> SpeechToken(string token) =>
        JsonSerializer.Deserialize<LiveToken>(await Call("/api/speech/token", token, new { }))!;

    public async Task<string> SpeechText(string token, byte[] wav) =>
        (await Call("/api/speech/stt", token, new { audio = Convert.ToBase64String(wav) }))?["text"]?.GetValue<string>() ?? "";

    public async Task<byte[]> SpeechAudio(string token, string text, string gender, string? locale = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Base + "/api/speech/tts");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(JsonSerializer.Serialize(new { text, gender, locale }), Encoding.UTF8, "application/json");
        var res = await Http.SendAsync(req);
        if (!res.IsSuccessStatusCode) throw new ApiError($"Voice failed (HTTP {(int)res.StatusCode})", (int)res.StatusCode);
        return await res.Content.ReadAsByteArrayAsync();
    }

    /// Streaming chat. Sends one POST and delivers each event line to the callback as it arrives,
    /// so the UI can show progress as it comes in. Returns the final server payload.
    public async Task<JsonNode> ChatStream(string token, List<Msg> messages, List<string>? focus, Action<JsonNode> on, CancellationToken ct, bool voice = false, string? lang = null, List<Attachment>? attachments = null, List<string>? systems = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Base + "/api/chat/stream");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(JsonSerializer.Serialize(new { messages, client = "desktop", focus, voice, lang, attachments, systems }), Encoding.UTF8, "application/json");
        // ResponseHeadersRead returns once the headers arrive, so events can be read while the
        // body is still streaming.
        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!res.IsSuccessStatusCode)
        {
            var t = await res.Content.ReadAsStringAsync(ct);
            throw new ApiError(TryError(t) ?? $"HTTP {(int)res.StatusCode}", (int)res.StatusCode);
        }
        var stream = await res.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);
        JsonNode? result = null;
        string? line;
        while ((line = await reader.ReadLineAsync(ct)) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            JsonNode? ev;
            // A line that is not valid JSON is skipped instead of ending the stream.
            try { ev = JsonNode.Parse(line); } catch { continue; }
            var type = ev?["type"]?.GetValue<string>();
            if (type == "ping") continue;
            // The "done" event is kept but reading continues, so a later "done" replaces it.
            if (type == "done") { result = ev; continue; }
            if (type == "error") throw new ApiError(ev?["error"]?.GetValue<string>() ?? "Something went wrong", ev?["status"]?.GetValue<int>() ?? 500);
            if (ev != null) on(ev);
        }
        // If the stream ends without any "done" event, the answer is treated as cut off.
        return result ?? throw new ApiError("The answer was cut off. Please ask again.", 0);
    }
}
