namespace Belvalio.Core.Files;

/// <summary>搜索用：一个文件夹下的文件路径，走的是 FileScanner 同一套遍历。</summary>
public static class FolderWalk
{
    public static IReadOnlyList<string> Files(string folder, bool includeSubfolders)
        => FileScanner.FromPaths([folder], includeSubfolders, "all").Select(f => f.FullPath).ToList();
}
