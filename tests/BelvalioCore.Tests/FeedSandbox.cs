using Belvalio.Core.Components;
using Belvalio.Stubs;

namespace Belvalio.Core.Tests;

/// <summary>
/// A sandbox with the component feed stand-in on a free port of 127.0.0.1 and ComponentStore.FeedRoot
/// (the setting for a mirror) pointed at it.
/// </summary>
public abstract class FeedSandbox : Sandbox
{
    protected readonly ComponentFeed Feed;

    protected FeedSandbox()
    {
        Feed = new ComponentFeed(FreePort(), PathOf("feed"));
        ComponentStore.FeedRoot = Feed.BaseUrl;
    }

    /// <summary>Publishes the component and installs it the way ComponentGate does.</summary>
    protected async Task Install(string id, string entry, params (string Name, string Source)[] files)
    {
        Feed.Publish(id, entry, files);
        await ComponentStore.LoadManifestAsync();
        await ComponentStore.EnsureAsync(id);
    }

    public override void Dispose()
    {
        Feed.Dispose();
        ComponentStore.FeedRoot = ComponentStore.DefaultFeed;
        base.Dispose();
    }
}
