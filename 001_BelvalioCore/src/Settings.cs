using System.Text.Json;

namespace Belvalio.Core;

/// <summary>Sandbox: the app's own data on this machine lives under %AppData%\Belvalio.</summary>
public static class AppPaths
{
    public static string Root { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Belvalio");
    public static string Undo => Path.Combine(Root, "undo");
    public static string Logs => Path.Combine(Root, "logs");
    public static string Components => Path.Combine(Root, "components");
    public static string ComponentTemp => Path.Combine(Root, "components", ".tmp");
    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string DeviceFile => Path.Combine(Root, "device.json");
    public static string TokenFile => Path.Combine(Root, "token.bin");

    public static void Ensure()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Undo);
        Directory.CreateDirectory(Logs);
        Directory.CreateDirectory(Components);
        Directory.CreateDirectory(ComponentTemp);
    }

    /// <summary>True when the path is the sandbox root or inside it.</summary>
    public static bool IsInsideSandbox(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // Trailing separators are trimmed so the root compares the same whether or not it was
            // given with one.
            var root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The separator is added before the prefix test so a sibling such as "BelvalioOld"
            // never counts as inside the root.
            return full.Equals(root, StringComparison.OrdinalIgnoreCase) || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}

public sealed class AppSettings
{
    public OutputMode OutputMode { get; set; }
    public int UndoKeepDays { get; set; } = 30;
    /// <summary>Base URL of the cloud API.</summary>
    public string ApiBaseUrl { get; set; } = "https://service.example/api";
    /// <summary>Address of the component feed (manifest.json and the archives): the official one, a mirror or a self-hosted feed.</summary>
    public string FeedRoot { get; set; } = "https://updates.toolkit.example/releases/components";
    /// <summary>User muted the post-export "open folder?" prompt.</summary>
    public bool ExportOpenPromptMuted { get; set; }
    /// <summary>What that prompt does when muted: open the result folder automatically (true) or keep it closed (false).</summary>
    public bool ExportOpenAfterSave { get; set; }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };

    public static AppSettings Load()
    {
        // Folders are created even on read so a later Save or other store writes into an existing
        // tree.
        AppPaths.Ensure();
        if (!File.Exists(AppPaths.SettingsFile)) return new AppSettings();
        // A corrupt or unreadable settings file silently resets to defaults rather than stopping
        // startup.
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), JsonOpts) ?? new AppSettings(); }
        catch { return new AppSettings(); }
    }

    public void Save()
    {
        AppPaths.Ensure();
        File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(this, JsonOpts));
    }
}

public static class DeviceIdentity
{
    public static string GetOrCreate()
    {
        AppPaths.Ensure();
        if (File.Exists(AppPaths.DeviceFile))
        {
            try
            {
                var doc = JsonDocument.Parse(File.ReadAllText(AppPaths.DeviceFile));
                var id = doc.RootElement.GetProperty("deviceId").GetString();
                // A missing or blank id falls through and is replaced, as is a file that fails to
                // parse.
                if (!string.IsNullOrWhiteSpace(id)) return id!;
            }
            catch { }
        }
        // The "N" format gives 32 hex digits with no dashes; this id is then kept across runs by
        // the file written below.
        var fresh = Guid.NewGuid().ToString("N");
        var json = JsonSerializer.Serialize(new { deviceId = fresh, createdAt = DateTimeOffset.Now, machine = Environment.MachineName });
        File.WriteAllText(AppPaths.DeviceFile, json);
        return fresh;
    }

    public static string DisplayName => string.IsNullOrWhiteSpace(Environment.MachineName) ? "这台电脑" : Environment.MachineName;
}

public static class OutputLocator
{
    /// <summary>Free path beside <paramref name="source"/>: name + suffix + extension, numbered " (2)", " (3)"... when taken.</summary>
    public static string Sibling(string source, string suffix, string? newExt = null)
    {
        var dir = Path.GetDirectoryName(source) ?? "";
        var name = Path.GetFileNameWithoutExtension(source);
        var ext = string.IsNullOrWhiteSpace(newExt) ? Path.GetExtension(source) : newExt;
        // Accepts an extension given with or without the dot, so "png" and ".png" both work.
        if (!ext.StartsWith('.')) ext = "." + ext;
        var path = Path.Combine(dir, name + suffix + ext);
        // Numbering starts at 2, e.g. "a_x.png" is taken so the next tries are "a_x (2).png", "a_x
        // (3).png"; only files are checked, not folders.
        for (int n = 2; File.Exists(path); n++)
            path = Path.Combine(dir, $"{name}{suffix} ({n}){ext}");
        return path;
    }
}
