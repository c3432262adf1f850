using Belvalio.Core.Components;

namespace Belvalio.Core.Tests;

public sealed class ComponentsTests : FeedSandbox
{
    [Fact]
    public async Task ComponentIsDownloadedCheckedUnpackedAndRemoved()
    {
        var tool = Write("src/tool.sh", "#!/bin/sh\necho ok\n");
        var readme = Write("src/readme.txt", "about");
        // The archive wraps everything in one folder, which is flattened away.
        Feed.Publish("demo", "bin/tool.sh", [("demo-1.0/bin/tool.sh", tool), ("demo-1.0/readme.txt", readme)]);
        await ComponentStore.LoadManifestAsync();
        Assert.False(ComponentStore.IsReady("demo"));

        var stages = new List<string>();
        await ComponentStore.EnsureAsync("demo", new SyncProgress(p => stages.Add(p.Stage)));

        Assert.True(ComponentStore.IsReady("demo"));
        var entry = ComponentStore.RequireEntry("demo");
        Assert.Equal(Path.Combine(ComponentStore.InstallDir("demo"), "bin", "tool.sh"), entry);
        Assert.Equal("#!/bin/sh\necho ok\n", File.ReadAllText(entry));
        Assert.Equal(["下载", "校验", "解压"], stages.Distinct());
        Assert.Empty(Directory.GetFiles(AppPaths.ComponentTemp));

        ComponentStore.Remove("demo");
        Assert.False(ComponentStore.IsReady("demo"));
        Assert.Throws<FileNotFoundException>(() => ComponentStore.RequireEntry("demo"));
    }

    [Fact]
    public async Task WrongHashIsRefusedAndNothingIsInstalled()
    {
        Feed.Publish("demo", "readme.txt", [("readme.txt", Write("readme.txt"))], sha256: new string('0', 64));
        await ComponentStore.LoadManifestAsync();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => ComponentStore.EnsureAsync("demo"));
        Assert.Contains("校验失败", error.Message);
        Assert.False(Directory.Exists(ComponentStore.InstallDir("demo")));
        Assert.Empty(Directory.GetFiles(AppPaths.ComponentTemp));
    }

    [Fact]
    public async Task ArchiveReachingOutsideIsRefused()
    {
        Feed.Publish("demo", "readme.txt", [("readme.txt", Write("readme.txt")), ("../escaped.txt", Write("evil.txt"))]);
        await ComponentStore.LoadManifestAsync();

        await Assert.ThrowsAsync<InvalidOperationException>(() => ComponentStore.EnsureAsync("demo"));
        Assert.False(Directory.Exists(ComponentStore.InstallDir("demo")));
        // The archive is unpacked in a staging folder under ComponentTemp, so "../" would land there.
        Assert.False(File.Exists(Path.Combine(AppPaths.ComponentTemp, "escaped.txt")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => ComponentStore.EnsureAsync("missing"));
    }

    [Fact]
    public void IsolatedProcessRunsOnlyTheAppsOwnProgramsAndKillsThemOnTimeout()
    {
        Assert.Throws<InvalidOperationException>(() => IsolatedProcess.Run("/bin/sh", ["-c", "true"]));

        var slow = Write("appdata/components/demo/slow.sh", "#!/bin/sh\n/bin/sleep 1\necho late > \"$0.late\"\n");
        File.SetUnixFileMode(slow, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Assert.Throws<TimeoutException>(() => IsolatedProcess.Run(slow, [], timeout: 200));
        Thread.Sleep(1500);
        Assert.False(File.Exists(slow + ".late"));
    }

    /// <summary>Reports at once on the calling thread, unlike Progress, so the list is complete when the job returns.</summary>
    private sealed class SyncProgress(Action<ComponentProgress> report) : IProgress<ComponentProgress>
    {
        public void Report(ComponentProgress value) => report(value);
    }
}
