namespace Belvalio.Core.Files;

/// <summary>把选中的文件和文件夹展开成一份文件名单。</summary>
public static class FileScanner
{
    public static readonly IReadOnlyList<string> ImageExt = [".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".tif", ".tiff", ".heic"];
    public static readonly IReadOnlyList<string> DocExt = [".txt", ".md", ".csv", ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".rtf"];
    public static readonly IReadOnlyList<string> AudioExt = [".mp3", ".wav", ".m4a", ".flac", ".aac", ".ogg", ".wma"];
    public static readonly IReadOnlyList<string> VideoExt = [".mp4", ".mkv", ".mov", ".avi", ".wmv", ".flv", ".webm"];

    /// <summary>筛选标签留下哪些扩展名；"all" 和不认识的标签不筛，返回空。</summary>
    public static IReadOnlyList<string> FilterExtensions(string tag) => tag switch
    {
        "image" => ImageExt,
        "doc" => DocExt,
        "audio" => AudioExt,
        "video" => VideoExt,
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// 文件给它自己，文件夹给里面的文件（勾子文件夹时连下面各层一起），Root 是那个文件夹。
    /// 同一个文件只出现一次；读不了的文件夹跳过。
    /// </summary>
    public static IReadOnlyList<FileEntry> FromPaths(IEnumerable<string> paths, bool includeSubfolders, string filterTag)
    {
        var exts = FilterExtensions(filterTag);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<FileEntry>();
        void Add(FileInfo file, string root)
        {
            if (exts.Count > 0 && !exts.Contains(file.Extension, StringComparer.OrdinalIgnoreCase)) return;
            if (!seen.Add(file.FullName)) return;
            result.Add(new FileEntry { FullPath = file.FullName, Root = root, Size = file.Length, LastWrite = file.LastWriteTime });
        }

        foreach (var path in paths)
        {
            if (File.Exists(path))
            {
                var file = new FileInfo(path);
                Add(file, file.DirectoryName ?? "");
            }
            else if (Directory.Exists(path))
            {
                var root = Path.GetFullPath(path);
                var options = new EnumerationOptions { RecurseSubdirectories = includeSubfolders, IgnoreInaccessible = true };
                foreach (var file in new DirectoryInfo(root).EnumerateFiles("*", options).OrderBy(f => f.FullName, StringComparer.OrdinalIgnoreCase))
                    Add(file, root);
            }
        }
        return result;
    }
}
