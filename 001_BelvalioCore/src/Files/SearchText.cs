/*
 * Two independent helpers. TimeStampEditor sets one last-write time on a batch of files, records
 * each old time in an undo job and saves that job through UndoStore when at least one file
 * changed. SearchText matches a query case-insensitively and builds a one-line excerpt around the
 * first match.
 */
namespace Belvalio.Core.Files;

/// <summary>改文件时间——给一批文件配一个时间，原来的时间记下来，能撤回。</summary>
public static class TimeStampEditor
{
    public static UndoJob Apply(IReadOnlyList<FileEntry> files, DateTime stamp)
    {
        var job = new UndoJob
        {
            Id = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")[..8],
            Utc = DateTime.UtcNow,
            Kind = "time",
            Title = "改文件时间",
        };
        foreach (var file in files)
        {
            try
            {
                // Missing files and files already at the stamp are skipped and not recorded, so
                // undo covers only real changes.
                if (!File.Exists(file.FullPath)) continue;
                var before = File.GetLastWriteTime(file.FullPath);
                if (before == stamp) continue;
                File.SetLastWriteTime(file.FullPath, stamp);
                // Here From holds the file path and To holds the old time in round-trip "o"
                // format, not a path.
                job.Items.Add(new UndoItem { From = file.FullPath, To = before.ToString("o"), Kind = "time" });
            }
            catch { /* 只读、占用的跳过 */ }
        }
        if (job.Items.Count > 0) UndoStore.Save(job);
        return job;
    }
}

/// <summary>文本里搜一串字，亮出来用的一些小工具。</summary>
public static class SearchText
{
    public static bool Hits(string? haystack, string query)
    {
        // A blank text or query never matches. Only the query is trimmed.
        if (string.IsNullOrWhiteSpace(haystack) || string.IsNullOrWhiteSpace(query)) return false;
        return haystack.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>查到的字附近一小段。</summary>
    public static string Snippet(string text, string query, int radius = 28)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var compact = text.Replace("\r", " ").Replace("\n", " ");
        // Repeated replacing collapses longer runs: four spaces become two, then one. Tabs are
        // left as they are.
        while (compact.Contains("  ", StringComparison.Ordinal))
            compact = compact.Replace("  ", " ");
        compact = compact.Trim();

        var needle = query.Trim();
        var at = compact.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
        if (at < 0)
        {
            // 没查到就给开头一段。
            return compact.Length <= radius * 2 ? compact : compact[..(radius * 2)] + "…";
        }

        // Example: a match at 100 with a 4-char query gives begin 72 and end 132, which is 60
        // chars with an ellipsis on each side when the text goes past 132.
        var begin = Math.Max(0, at - radius);
        var end = Math.Min(compact.Length, at + needle.Length + radius);
        var snippet = compact[begin..end];
        if (begin > 0) snippet = "…" + snippet;
        if (end < compact.Length) snippet += "…";
        return snippet;
    }
}
