using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Belvalio.Core;

// AppPaths.Root is one static that most jobs read, so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belvalio.Core.Tests;

/// <summary>A fresh folder for one test, with the app's own data folder inside it.</summary>
public abstract class Sandbox : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("belvalio-").FullName;

    protected Sandbox() => AppPaths.Root = Path.Combine(Dir, "appdata");

    /// <summary>A port of 127.0.0.1 that nothing listens on, for a stand-in server.</summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    protected string PathOf(params string[] parts) => Path.Combine([Dir, .. parts]);

    /// <summary>Writes a text file, making its folder first.</summary>
    protected string Write(string relative, string text = "x")
    {
        var path = PathOf(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>A zip of text entries, the shape of a .docx or .xlsx.</summary>
    protected string Zip(string name, params (string Entry, string Xml)[] parts)
    {
        var path = PathOf(name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, xml) in parts)
        {
            using var w = new StreamWriter(zip.CreateEntry(entry).Open());
            w.Write(xml);
        }
        return path;
    }

    public virtual void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch { }
    }
}
