/*
 * Wraps the cloud API's desktop login, mock login, current-user and logout calls behind one
 * HttpClient. SetToken sets or clears its bearer header. Every call goes through Get or Post and
 * then Read. Read turns a 401 into SessionRevokedException and any other failure into
 * InvalidOperationException, using the server's "message" when there is one. A successful JSON
 * body becomes one of the classes declared below. MeAsync and LogoutAsync send whatever header
 * SetToken last set.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Belvalio.Core;

public sealed class ApiClient
{
    private readonly HttpClient _http;
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    public ApiClient(string baseUrl)
    {
        // The base address is forced to end in exactly one slash so relative paths append to it. A
        // base ending in /api becomes .../api/, and auth/me resolves under it; without the slash
        // the api segment would be replaced.
        _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
        _http.Timeout = TimeSpan.FromSeconds(20);
    }

    public void SetToken(string token)
    {
        // A null, empty or whitespace token removes the Authorization header, so later calls go
        // out without one.
        _http.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(token) ? null : new AuthenticationHeaderValue("Bearer", token);
    }

    public Task<LoginStart> StartLoginAsync(string deviceId, string deviceName, CancellationToken ct = default)
        => Post<LoginStart>("auth/desktop/start", new { deviceId, deviceName }, ct);

    public Task<LoginPoll> PollAsync(string ticket, CancellationToken ct = default)
        => Get<LoginPoll>("auth/desktop/poll?ticket=" + Uri.EscapeDataString(ticket), ct);

    public Task DevCompleteAsync(string ticket, string nickname, CancellationToken ct = default)
        => Post<object>("auth/desktop/dev-complete", new { ticket, nickname }, ct);

    public Task<MockLoginResult> MockLoginAsync(string deviceId, string deviceName, string account = "local", CancellationToken ct = default)
        => Post<MockLoginResult>("auth/mock/login", new { deviceId, deviceName, account }, ct);

    public Task<MeResponse> MeAsync(CancellationToken ct = default) => Get<MeResponse>("auth/me", ct);
    public Task LogoutAsync(CancellationToken ct = default) => Post<object>("auth/logout", new { }, ct);

    private async Task<T> Get<T>(string path, CancellationToken ct)
    {
        using var res = await _http.GetAsync(path, ct);
        return await Read<T>(res, ct);
    }

    private async Task<T> Post<T>(string path, object body, CancellationToken ct)
    {
        using var res = await _http.PostAsJsonAsync(path, body, ct);
        return await Read<T>(res, ct);
    }

    private async Task<T> Read<T>(HttpResponseMessage res, CancellationToken ct)
    {
        // The body is read before the status checks so that error responses can still supply their
        // "message" text.
        var text = await res.Content.ReadAsStringAsync(ct);
        // A 401 gets its own exception type so callers can tell a lost session apart from other
        // request failures.
        if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // Session ended elsewhere (kicked by another device, or already logged out).
            throw new SessionRevokedException(ReadMessage(text) ?? "登录已失效");
        }
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(ReadMessage(text) ?? $"请求失败 {(int)res.StatusCode}");
        // Calls typed as object (DevCompleteAsync, LogoutAsync) and empty bodies return null
        // without parsing.
        if (typeof(T) == typeof(object) || string.IsNullOrWhiteSpace(text)) return default!;
        // A body that is the JSON literal null deserializes to null and is raised as an error
        // rather than returned.
        return JsonSerializer.Deserialize<T>(text, _json) ?? throw new InvalidOperationException("服务器返回空数据");
    }

    private static string? ReadMessage(string? text)
    {
        try
        {
            // Empty or non-JSON text, a root that is not an object, or a non-string "message" all
            // throw inside the try and give null.
            using var doc = JsonDocument.Parse(text ?? "");
            return doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : null;
        }
        catch { return null; }
    }
}

public sealed class SessionRevokedException : Exception
{
    public SessionRevokedException(string message) : base(message) { }
}

public sealed class LoginStart { public string Ticket { get; set; } = ""; public string? AuthorizeUrl { get; set; } }

public sealed class MockLoginResult
{
    public string Token { get; set; } = "";
    public PublicUser? User { get; set; }
    public string? KickedFrom { get; set; }
}

public sealed class LoginPoll
{
    public string Status { get; set; } = "";
    public string? Token { get; set; }
    public string? KickedFrom { get; set; }
    public PublicUser? User { get; set; }
    public string? Message { get; set; }
}

public sealed class MeResponse { public PublicUser? User { get; set; } public List<DeviceRow> Devices { get; set; } = new(); }
public sealed class PublicUser { public string Id { get; set; } = ""; public string Nickname { get; set; } = ""; public string? AvatarUrl { get; set; } }
public sealed class DeviceRow { public string Id { get; set; } = ""; public string DeviceId { get; set; } = ""; public string DeviceName { get; set; } = ""; public bool Current { get; set; } }
