using Belvalio.Core.Imaging;

namespace Belvalio.Core.Files;

/// <summary>扫描出来的一项：一个文件，或者当作一项来改名的文件夹。</summary>
public sealed class FileEntry
{
    public required string FullPath { get; init; }
    /// <summary>这次扫描从哪个文件夹开始。</summary>
    public string Root { get; init; } = "";
    public long Size { get; init; }
    public DateTime LastWrite { get; init; }
    public bool IsDirectory { get; init; }

    public string Name => Path.GetFileName(FullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    public string NameWithoutExtension => IsDirectory ? Name : Path.GetFileNameWithoutExtension(Name);
    /// <summary>带点，或者为空；文件夹没有扩展名。</summary>
    public string Extension => IsDirectory ? "" : Path.GetExtension(Name);
    public string Directory => Path.GetDirectoryName(FullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? "";

    /// <summary>在 Root 下面更深的子文件夹里，而不是直接在 Root 里。</summary>
    public bool IsNested => RelativeFolder is not ("" or ".");

    /// <summary>相对 Root 的位置：直接在 Root 里是「本层」，否则是子文件夹的相对路径。</summary>
    public string LocationLabel => IsNested ? RelativeFolder : "本层";

    public string SizeLabel => IsDirectory ? "" : ImageJobs.PrettySize(Size);

    /// <summary>Root 到所在目录的相对路径；没有 Root 或不在 Root 下面时为空。</summary>
    private string RelativeFolder
    {
        get
        {
            if (Root.Length == 0) return "";
            var rel = Path.GetRelativePath(Root, Directory);
            return rel.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(rel) ? "" : rel;
        }
    }

    /// <summary>把一个文件夹当作一项，好给文件夹改名。</summary>
    public static FileEntry FromDirectory(string path, string? root) => new()
    {
        FullPath = Path.GetFullPath(path),
        Root = string.IsNullOrEmpty(root) ? "" : Path.GetFullPath(root),
        IsDirectory = true,
        LastWrite = System.IO.Directory.GetLastWriteTime(path),
    };
}
