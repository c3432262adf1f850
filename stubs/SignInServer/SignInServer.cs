// Stand-in for the sign-in service behind ApiClient. The real service is not rebuilt here: this
// plain server keeps accounts, devices and tickets in memory and answers the six calls the desktop
// client makes, under http://127.0.0.1:<port>/api/ (the port is its first argument, 4100 if none).
//   dotnet run --project stubs/SignInServer -- 4100
// and "ApiBaseUrl": "http://127.0.0.1:4100/api" in the program's settings.json.
using System.Net;
using System.Text;
using System.Text.Json;

namespace Belvalio.Stubs;

public sealed class SignInServer : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, User> _accounts = new();
    private readonly Dictionary<string, Session> _sessions = new(); // by token
    private readonly Dictionary<string, Ticket> _tickets = new();

    private sealed record User(string Id, string Nickname);
    private sealed record Session(string Id, User User, string DeviceId, string DeviceName);
    private sealed class Ticket(string deviceId, string deviceName)
    {
        public string DeviceId { get; } = deviceId;
        public string DeviceName { get; } = deviceName;
        public string? Token { get; set; }
    }

    public string BaseUrl { get; }

    public SignInServer(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}/api/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public static void Main(string[] args)
    {
        using var server = new SignInServer(args.Length > 0 ? int.Parse(args[0]) : 4100);
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        Console.WriteLine($"Sign-in stand-in at {server.BaseUrl} (Ctrl+C stops it)");
        stop.Wait();
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            int status;
            object body;
            try { (status, body) = Answer(context.Request); }
            catch (Exception ex) { (status, body) = (400, new { message = ex.Message }); }
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body, Json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int, object) Answer(HttpListenerRequest request)
    {
        var route = request.HttpMethod + " " + request.Url!.AbsolutePath["/api/".Length..];
        var body = request.HasEntityBody
            ? JsonDocument.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd()).RootElement
            : default;
        string Text(string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
        lock (_gate)
        {
            return route switch
            {
                "POST auth/mock/login" => MockLogin(Text("account"), Text("deviceId"), Text("deviceName")),
                "POST auth/desktop/start" => Start(Text("deviceId"), Text("deviceName")),
                "GET auth/desktop/poll" => Poll(request.QueryString["ticket"] ?? ""),
                "POST auth/desktop/dev-complete" => DevComplete(Text("ticket"), Text("nickname")),
                "GET auth/me" => Me(request),
                "POST auth/logout" => Logout(request),
                _ => (404, new { message = "没有这个接口。" }),
            };
        }
    }

    private (int, object) MockLogin(string account, string deviceId, string deviceName)
    {
        var token = SignIn(account.Length > 0 ? account : "local", deviceId, deviceName);
        return (200, new { token, user = _sessions[token].User });
    }

    private (int, object) Start(string deviceId, string deviceName)
    {
        var ticket = Guid.NewGuid().ToString("N");
        _tickets[ticket] = new Ticket(deviceId, deviceName);
        return (200, new { ticket });
    }

    /// <summary>Pending until the ticket is completed; then the token, once signed in.</summary>
    private (int, object) Poll(string ticket)
    {
        if (!_tickets.TryGetValue(ticket, out var t)) return (404, new { message = "登录票据不存在或已过期。" });
        if (t.Token is null) return (200, new { status = "pending" });
        return (200, new { status = "approved", token = t.Token, user = _sessions[t.Token].User });
    }

    /// <summary>What the browser page does in the real service: the person signs in as this nickname.</summary>
    private (int, object) DevComplete(string ticket, string nickname)
    {
        if (!_tickets.TryGetValue(ticket, out var t)) return (404, new { message = "登录票据不存在或已过期。" });
        t.Token ??= SignIn(nickname.Length > 0 ? nickname : "local", t.DeviceId, t.DeviceName);
        return (200, new { });
    }

    private (int, object) Me(HttpListenerRequest request)
    {
        if (Current(request) is not { } session) return Unauthorized(request);
        var devices = _sessions.Values.Where(s => s.User == session.User).Select(s => new
        {
            id = s.Id, deviceId = s.DeviceId, deviceName = s.DeviceName, current = s == session,
        });
        return (200, new { user = session.User, devices });
    }

    private (int, object) Logout(HttpListenerRequest request)
    {
        if (Current(request) is null) return Unauthorized(request);
        _sessions.Remove(BearerToken(request));
        return (200, new { });
    }

    /// <summary>A new token for this device; the account is made on its first sign-in, named by it.</summary>
    private string SignIn(string account, string deviceId, string deviceName)
    {
        if (!_accounts.TryGetValue(account, out var user))
            _accounts[account] = user = new User(Guid.NewGuid().ToString("N"), account);
        var token = Guid.NewGuid().ToString("N");
        _sessions[token] = new Session(Guid.NewGuid().ToString("N"), user, deviceId, deviceName);
        return token;
    }

    private static string BearerToken(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"] ?? "";
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..].Trim() : "";
    }

    private Session? Current(HttpListenerRequest request) => _sessions.GetValueOrDefault(BearerToken(request));

    private static (int, object) Unauthorized(HttpListenerRequest request)
        => (401, new { message = BearerToken(request).Length == 0 ? "请先登录。" : "登录已失效，请重新登录。" });

    public void Dispose() => _listener.Close();
}
