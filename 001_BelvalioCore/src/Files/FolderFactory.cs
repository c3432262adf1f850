namespace Belvalio.Core.Files;

/// <summary>按名单建文件夹的结果：新建了几个，原来就有几个，几个没法建。</summary>
public sealed record FolderCreateResult(int Created, int Existed, int Skipped);

/// <summary>按名单一次建一批文件夹，可撤销。</summary>
public static class FolderFactory
{
    /// <summary>一行一个名字；空行不算，不能当文件夹名的行跳过并计数。</summary>
    public static IReadOnlyList<string> ParseNames(string text, out int skipped)
    {
        skipped = 0;
        var names = new List<string>();
        foreach (var line in text.Replace("\r\n", "\n").Split('\n', '\r'))
        {
            var name = line.Trim().Trim('\uFEFF').Trim();
            if (name.Length == 0) continue;
            if (IsFolderName(name)) names.Add(name);
            else skipped++;
        }
        return names;
    }

    /// <summary>像不像一份文本名单：有字，没有控制字符或乱码，每行都不太长。</summary>
    public static bool LooksLikeTextList(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        if (text.Any(c => c == '\uFFFD' || (char.IsControl(c) && c is not ('\r' or '\n' or '\t')))) return false;
        return text.Split('\n').All(line => line.Trim().Length <= MaxName);
    }

    /// <summary>前缀加序号：("第", 1, 3, 2) → 第01、第02、第03。</summary>
    public static IReadOnlyList<string> SequenceNames(string prefix, int start, int count, int digits)
    {
        var format = "D" + Math.Clamp(digits, 1, 8);
        return Enumerable.Range(0, Math.Max(0, count)).Select(i => prefix + (start + i).ToString(format)).ToList();
    }

    /// <summary>
    /// 在 folder 里按名单建文件夹，勾了就在每个新建的文件夹里放一个同名空 txt。
    /// 撤销记录只记这次新建的文件夹和空文件，还原时它们还空着才删。
    /// </summary>
    public static FolderCreateResult Create(string folder, IReadOnlyList<string> names, bool alsoEmptyTxt)
    {
        var job = new UndoJob
        {
            Id = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")[..8],
            Utc = DateTime.UtcNow,
            Kind = "mkdir",
            Title = "按名单建文件夹",
        };
        int created = 0, existed = 0, skipped = 0;
        foreach (var name in names)
        {
            var dir = Path.Combine(folder, name);
            if (!IsFolderName(name) || File.Exists(dir)) { skipped++; continue; }
            if (Directory.Exists(dir)) { existed++; continue; }
            try { Directory.CreateDirectory(dir); }
            catch { skipped++; continue; }
            job.Items.Add(new UndoItem { From = dir, Kind = "dir" });
            created++;
            if (!alsoEmptyTxt) continue;
            var txt = Path.Combine(dir, name + ".txt");
            try
            {
                File.WriteAllBytes(txt, []);
                job.Items.Add(new UndoItem { From = txt, Kind = "file" });
            }
            catch { /* 文件夹已建好，空 txt 放不进就算了 */ }
        }
        if (job.Items.Count > 0) UndoStore.Save(job);
        return new FolderCreateResult(created, existed, skipped);
    }

    private const int MaxName = 255;

    private static bool IsFolderName(string name)
        => name.Length <= MaxName && name is not ("." or "..") && !name.EndsWith('.')
           && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name.IndexOfAny(WindowsInvalid) < 0;

    // Windows 不许出现在名字里的字符；这里另外列出，在别的系统上判断也一样。
    private static readonly char[] WindowsInvalid = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];
}
