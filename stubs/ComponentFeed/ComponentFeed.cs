// Stand-in for the maker's component feed behind ComponentStore.FeedRoot, which cannot be had here.
// This plain server serves one folder over HTTP on 127.0.0.1 at the port its first argument gives;
// at start it publishes each subfolder of that folder (the second argument), named after a component
// id (ffmpeg, ocr, detect, repair), as <id>.zip, listed in manifest.json with its hash and size.
//   dotnet run --project stubs/ComponentFeed -- 4200 D:\feed
// and "FeedRoot": "http://127.0.0.1:4200" in the program's settings.json.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Belvalio.Stubs;

public sealed class ComponentFeed : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly string _folder;
    private readonly List<Item> _items = new();

    private sealed record Item(string Id, string Title, string File, string Entry, string Sha256, long Bytes);

    public string BaseUrl { get; }

    public ComponentFeed(int port, string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
        foreach (var dir in Directory.GetDirectories(folder))
            Publish(Path.GetFileName(dir), "", Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(file => (Path.GetRelativePath(dir, file).Replace('\\', '/'), file)));
        WriteManifest();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public static void Main(string[] args)
    {
        using var feed = new ComponentFeed(int.Parse(args[0]), Path.GetFullPath(args[1]));
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        Console.WriteLine($"Component feed stand-in at {feed.BaseUrl}: {string.Join(", ", feed._items.Select(i => i.Id))} (Ctrl+C stops it)");
        stop.Wait();
    }

    /// <summary>
    /// Zips the files (name in the archive, file on disk; executables keep their mode) as the
    /// component's download and lists it in manifest.json with its hash, or with the hash given.
    /// An empty entry leaves the program to its own default for the component.
    /// </summary>
    public void Publish(string id, string entry, IEnumerable<(string Name, string Source)> files, string? sha256 = null)
    {
        var zipName = id + ".zip";
        var zipPath = Path.Combine(_folder, zipName);
        File.Delete(zipPath);
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            foreach (var (name, source) in files)
            {
                var zipEntry = zip.CreateEntryFromFile(source, name);
                if (!OperatingSystem.IsWindows()) zipEntry.ExternalAttributes = (int)File.GetUnixFileMode(source) << 16;
            }
        }
        _items.RemoveAll(i => i.Id == id);
        _items.Add(new Item(id, id, zipName, entry,
            sha256 ?? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zipPath))), new FileInfo(zipPath).Length));
        WriteManifest();
    }

    private void WriteManifest() =>
        File.WriteAllText(Path.Combine(_folder, "manifest.json"), JsonSerializer.Serialize(new { version = 1, items = _items }, Json));

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            // Only the files at the top of the folder are served: the archives and manifest.json.
            var path = Path.Combine(_folder, Path.GetFileName(Uri.UnescapeDataString(context.Request.Url!.AbsolutePath)));
            if (File.Exists(path))
            {
                var bytes = await File.ReadAllBytesAsync(path);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
