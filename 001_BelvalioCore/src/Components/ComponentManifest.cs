/*
 * Plain data classes with no logic: a versioned manifest holding a list of component items, each
 * with an id, title, text, file name, SHA-256 string, entry and byte size, plus a progress
 * snapshot for the interface.
 */
namespace Belvalio.Core.Components;

/// <summary>组件清单。</summary>
public sealed class ComponentManifest
{
    public int Version { get; set; } = 1;
    public List<ComponentItem> Items { get; set; } = [];
}

/// <summary>单子里的一项。</summary>
public sealed class ComponentItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string About { get; set; } = "";
    public string File { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Entry { get; set; } = "";
    public long Bytes { get; set; }
}

/// <summary>下载时告诉界面：收了多少，一共多大，在干什么。</summary>
public sealed class ComponentProgress
{
    /// <summary>
    /// Every property here is init-only, so each progress update is a new object rather than a
    /// change to a shared one.
    /// </summary>
    public long Received { get; init; }
    public long Total { get; init; }
    public string Stage { get; init; } = "";
}
