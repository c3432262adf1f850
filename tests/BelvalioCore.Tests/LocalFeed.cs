using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Belvalio.Core.Components;

namespace Belvalio.Core.Tests;

/// <summary>
/// The component feed as plain files over HTTP from a listener on 127.0.0.1, with
/// ComponentStore.FeedRoot (the setting for a mirror) pointed at it.
/// </summary>
internal sealed class LocalFeed : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;
    private readonly List<ComponentItem> _items = new();

    public LocalFeed(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        ComponentStore.FeedRoot = $"http://127.0.0.1:{port}/components/";
        _ = Task.Run(Serve);
    }

    /// <summary>
    /// Zips the files (name in the archive, file on disk; executables keep their mode) as the
    /// component's download and lists it in manifest.json with its hash, or with the hash given.
    /// </summary>
    public void Publish(string id, string entry, IEnumerable<(string Name, string Source)> files, string? sha256 = null)
    {
        var zipName = id + ".zip";
        var zipPath = Path.Combine(_folder, zipName);
        File.Delete(zipPath);
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            foreach (var (name, source) in files)
                zip.CreateEntryFromFile(source, name).ExternalAttributes = (int)File.GetUnixFileMode(source) << 16;
        }
        _items.RemoveAll(i => i.Id == id);
        _items.Add(new ComponentItem
        {
            Id = id, Title = id, File = zipName, Entry = entry,
            Sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zipPath))),
            Bytes = new FileInfo(zipPath).Length,
        });
        File.WriteAllText(Path.Combine(_folder, "manifest.json"), JsonSerializer.Serialize(new ComponentManifest { Items = _items }));
    }

    /// <summary>Publishes the component and installs it the way ComponentGate does.</summary>
    public async Task Install(string id, string entry, params (string Name, string Source)[] files)
    {
        Publish(id, entry, files);
        await ComponentStore.LoadManifestAsync();
        await ComponentStore.EnsureAsync(id);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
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

    public void Dispose()
    {
        _listener.Close();
        ComponentStore.FeedRoot = ComponentStore.DefaultFeed;
    }
}
