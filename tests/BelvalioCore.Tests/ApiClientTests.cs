using Belvalio.Stubs;

namespace Belvalio.Core.Tests;

/// <summary>ApiClient against the sign-in stand-in, started here on a free port of 127.0.0.1.</summary>
public sealed class ApiClientTests : IDisposable
{
    private readonly SignInServer _server;
    private readonly ApiClient _api;

    public ApiClientTests()
    {
        var port = Sandbox.FreePort();
        _server = new SignInServer(port);
        // As settings.json gives it: no trailing slash.
        _api = new ApiClient($"http://127.0.0.1:{port}/api");
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task MockLoginThenMeThenLogoutRevokesTheSession()
    {
        var login = await _api.MockLoginAsync("dev-1", "书房电脑", "阿青");
        Assert.False(string.IsNullOrWhiteSpace(login.Token));
        _api.SetToken(login.Token);

        var me = await _api.MeAsync();
        Assert.Equal("阿青", me.User!.Nickname);
        var device = Assert.Single(me.Devices);
        Assert.Equal(("dev-1", "书房电脑", true), (device.DeviceId, device.DeviceName, device.Current));

        await _api.LogoutAsync();
        var revoked = await Assert.ThrowsAsync<SessionRevokedException>(() => _api.MeAsync());
        Assert.Equal("登录已失效，请重新登录。", revoked.Message);
    }

    [Fact]
    public async Task ClearedTokenGoesOutUnauthenticated()
    {
        _api.SetToken((await _api.MockLoginAsync("dev-1", "pc")).Token);
        _api.SetToken("");
        var error = await Assert.ThrowsAsync<SessionRevokedException>(() => _api.MeAsync());
        Assert.Equal("请先登录。", error.Message);
    }

    [Fact]
    public async Task DesktopFlowStaysPendingUntilCompleted()
    {
        var start = await _api.StartLoginAsync("dev-2", "笔记本");
        Assert.Equal("pending", (await _api.PollAsync(start.Ticket)).Status);

        await _api.DevCompleteAsync(start.Ticket, "小林");
        var done = await _api.PollAsync(start.Ticket);
        Assert.False(string.IsNullOrWhiteSpace(done.Token));
        Assert.Equal("小林", done.User!.Nickname);

        _api.SetToken(done.Token!);
        Assert.Equal("笔记本", Assert.Single((await _api.MeAsync()).Devices).DeviceName);
    }

    [Fact]
    public async Task ErrorAnswersMessageReachesTheCaller()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _api.PollAsync("no-such-ticket"));
        Assert.Equal("登录票据不存在或已过期。", error.Message);
    }
}
