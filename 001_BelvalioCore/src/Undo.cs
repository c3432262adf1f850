using System.Text.Json;

namespace Belvalio.Core;

/// <summary>
/// Every run that writes files records what it did — enough to put it back.
/// One job per run, one JSON file each.
/// </summary>
public sealed class UndoItem
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Kind { get; set; } = "file";
}

public sealed class UndoJob
{
    public string Id { get; set; } = "";
    public DateTime Utc { get; set; }
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public List<UndoItem> Items { get; set; } = new();
}

public static class UndoStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static void Save(UndoJob job)
    {
        AppPaths.Ensure();
        // The job id is the file name, so saving a job with an existing id overwrites that record.
        File.WriteAllText(Path.Combine(AppPaths.Undo, job.Id + ".json"), JsonSerializer.Serialize(job, JsonOpts));
    }

    /// <summary>Newest job not yet restored.</summary>
    public static UndoJob? Latest()
    {
        AppPaths.Ensure();
        // Chosen by file write time, not the job's Utc field, so touching a record file changes
        // which job is latest.
        var newest = new DirectoryInfo(AppPaths.Undo).EnumerateFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        if (newest == null) return null;
        try { return JsonSerializer.Deserialize<UndoJob>(File.ReadAllText(newest.FullName), JsonOpts); }
        catch { return null; }
    }

    /// <summary>Put everything back and report how many items were and were not restored.</summary>
    public static string Restore(UndoJob job)
    {
        int restored = 0, skipped = 0;
        // Items are undone in reverse so later steps are taken back first, for example a file
        // moved out of a folder before the folder it went into is removed.
        foreach (var item in Enumerable.Reverse(job.Items))
        {
            try
            {
                if (item.Kind == "rmdir")
                {
                    Directory.CreateDirectory(item.From);
                    restored++;
                    continue;
                }
                if (item.Kind == "time")
                {
                    // "time" items keep the old write time as text in To; an unparsable value is
                    // skipped but still counted as restored.
                    if (File.Exists(item.From) && DateTime.TryParse(item.To, out var when))
                        File.SetLastWriteTime(item.From, when);
                    restored++;
                    continue;
                }
                if (item.Kind == "dir")
                {
                    // A folder created by the run — removed only if it is still empty, so work added since is never lost.
                    if (Directory.Exists(item.From) && !Directory.EnumerateFileSystemEntries(item.From).Any())
                        Directory.Delete(item.From);
                    restored++;
                    continue;
                }
                if (item.Kind == "file" && string.IsNullOrWhiteSpace(item.To))
                {
                    // A new file written by the run: deleted only when it is still empty.
                    if (File.Exists(item.From) && new FileInfo(item.From).Length == 0) File.Delete(item.From);
                    restored++;
                    continue;
                }
                // Folders are recognised by kind or by the From path now being a directory; they
                // move back only when the destination is free.
                if (item.Kind == "folder" || Directory.Exists(item.From))
                {
                    if (Directory.Exists(item.From) && !Directory.Exists(item.To) && !File.Exists(item.To))
                    {
                        var back = Path.GetDirectoryName(item.To.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                        if (!string.IsNullOrWhiteSpace(back)) Directory.CreateDirectory(back!);
                        Directory.Move(item.From, item.To);
                        restored++;
                    }
                    else skipped++;
                    continue;
                }
                // A file is never moved over an existing one; such items count as skipped.
                if (File.Exists(item.From) && !File.Exists(item.To))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(item.To)!);
                    File.Move(item.From, item.To);
                    restored++;
                }
                else skipped++;
            }
            catch { skipped++; }
        }
        // The record is deleted even when some items were skipped, so a partial restore cannot be
        // retried.
        TryDeleteJob(job.Id);
        return skipped == 0 ? $"已还原 {restored} 项。" : $"还原 {restored} 项，{skipped} 项没能还原。";
    }

    private static void TryDeleteJob(string id)
    {
        try { File.Delete(Path.Combine(AppPaths.Undo, id + ".json")); } catch { }
    }

    /// <summary>
    /// Drop restore records older than <paramref name="keepDays"/>. This only removes the
    /// app's own records under the sandbox.
    /// </summary>
    public static void CleanupExpired(int keepDays)
    {
        AppPaths.Ensure();
        // At least one day is always kept, so zero or negative settings cannot wipe every record
        // at once.
        var cutoff = DateTime.UtcNow.AddDays(-Math.Max(1, keepDays));
        foreach (var f in Directory.EnumerateFiles(AppPaths.Undo, "*.json"))
        {
            try { if (File.GetLastWriteTimeUtc(f) < cutoff) File.Delete(f); } catch { }
        }
    }
}
