/*
 * Batch renaming runs in two steps. Preview builds every new name with BuildName from one
 * RenameRule and each item's position, then gives each plan a status and a write flag: unchanged,
 * clashing with another new name in the same folder, target already on disk, or renamable. Apply
 * moves only the writable plans, files before folders and deeper paths first. It records each
 * finished move as an undo item pointing back to the old path and saves the job through UndoStore.
 * Renames that change only letter case go through a temporary name.
 */
using System.IO;

namespace Belvalio.Core.Files;

/// <summary>批量改名的计划：每个文件改成什么，前头先算清有没有重名。</summary>
public sealed class RenamePlan
{
    public required FileEntry Source { get; init; }
    public required string NewFileName { get; init; }
    public required string Status { get; init; }
    public required bool CanWrite { get; init; }

    /// <summary>
    /// Only the name changes; the new path keeps the source's directory.
    /// </summary>
    public string NewFullPath => Path.Combine(Source.Directory, NewFileName);
}

public static class RenameEngine
{
    /// <summary>根据规则算每个文件改成什么名字，并标记哪些会撞车。</summary>
    public static IReadOnlyList<RenamePlan> Preview(IReadOnlyList<FileEntry> files, RenameRule rule)
    {
        // The index is the position in the input list, so sequence numbers follow the caller's
        // order and also count items that end up unwritable.
        var candidates = new string[files.Count];
        for (var i = 0; i < files.Count; i++)
            candidates[i] = BuildName(files[i], rule, i);

        // 同一目录下算出来的新名字一样，就是撞车。
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < files.Count; i++)
        {
            // The key joins directory and new name with a NUL, which is not a legal path
            // character. The comparer ignores case, so names that differ only in case still count
            // as a clash.
            var key = files[i].Directory + "\0" + candidates[i];
            counts[key] = counts.GetValueOrDefault(key) + 1;
        }

        var plans = new List<RenamePlan>(files.Count);
        for (var i = 0; i < files.Count; i++)
        {
            var source = files[i];
            var newName = candidates[i];
            var dest = Path.Combine(source.Directory, newName);

            string status;
            var write = false;
            // The order of checks decides the status. If A keeps its name and B's new name equals
            // A's, both count 2, but A shows unchanged and B shows a duplicate. The comparison
            // here is case-sensitive, so a case-only change is still a rename.
            if (string.Equals(source.Name, newName, StringComparison.Ordinal))
                status = "无变化";
            else if (counts[source.Directory + "\0" + newName] > 1)
                status = "名单里重名";
            else if (ExistsOther(dest, source.FullPath))
                status = "目标已存在";
            else
            {
                status = "可改名";
                write = true;
            }

            plans.Add(new RenamePlan { Source = source, NewFileName = newName, Status = status, CanWrite = write });
        }
        return plans;
    }

    /// <summary>真去改名——改完给一段记录，要撤就能退回来。</summary>
    public static UndoJob Apply(IReadOnlyList<RenamePlan> plans)
    {
        // The id is the UTC time to the second plus the first 8 hex chars of a new GUID.
        var job = new UndoJob
        {
            Id = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")[..8],
            Utc = DateTime.UtcNow,
            Kind = "rename",
            Title = "批量改名",
        };

        // 先改深一点的（文件夹里的东西），省得挪了一半被别的改名打断。
        // 路径里每多一道分隔符就算深一级 —— 靠它判断谁在谁里头，不跟系统要父子关系。
        static int Depth(string path) => TrimSlash(path).Count(c => c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar);
        try
        {
            // Files sort before folders, and deeper paths go first within each group. For example,
            // folder x\y (2 separators) is renamed before folder x (1), so the stored path of y is
            // still valid when it moves.
            foreach (var plan in plans
                         .Where(p => p.CanWrite)
                         .OrderBy(p => p.Source.IsDirectory ? 1 : 0)
                         .ThenByDescending(p => Depth(p.Source.FullPath)))
            {
                // The destination uses the directory stored in the plan, which is why the parent
                // folders have to move after their contents.
                var dest = plan.NewFullPath;
                if (plan.Source.IsDirectory)
                    MoveDirectory(plan.Source.FullPath, dest);
                else
                    MoveFile(plan.Source.FullPath, dest);

                // Undo items point backwards, from the new path to the old one. If a move throws,
                // the loop stops and the error reaches the caller, while the moves already done are
                // still saved below so they can be undone.
                job.Items.Add(new UndoItem
                {
                    From = dest,
                    To = plan.Source.FullPath,
                    Kind = plan.Source.IsDirectory ? "folder" : "file",
                });
            }
        }
        finally
        {
            // Nothing is saved when no move happened, for example when no plan was writable or the
            // first move threw.
            if (job.Items.Count > 0) UndoStore.Save(job);
        }
        return job;
    }

    // ---- 算新名字 ----

    public static string BuildName(FileEntry file, RenameRule rule, int index)
    {
        // The extension is kept apart, so no rule and no sanitizing ever touches it.
        var name = file.NameWithoutExtension;
        var ext = file.Extension; // 带点，或者为空

        // Steps run as delete, replace, case, prefix and suffix, date, sequence, then sanitize.
        // For example, "Photo 01" with a space deleted, lower case and prefix "a_" becomes
        // "a_photo01". Prefix and suffix are not case-changed.
        if (!string.IsNullOrEmpty(rule.DeleteText))
            name = name.Replace(rule.DeleteText, "", StringComparison.Ordinal);
        if (!string.IsNullOrEmpty(rule.ReplaceFrom))
            name = name.Replace(rule.ReplaceFrom, rule.ReplaceTo ?? "", StringComparison.Ordinal);

        name = rule.CaseMode switch
        {
            NameCaseMode.Lower => name.ToLowerInvariant(),
            NameCaseMode.Upper => name.ToUpperInvariant(),
            _ => name,
        };

        name = rule.Prefix + name + rule.Suffix;

        if (rule.UseDate)
        {
            // A format that throws falls back to yyyyMMdd. A '/' produced by the format is later
            // turned into '_' by Sanitize.
            var fmt = string.IsNullOrWhiteSpace(rule.DateFormat) ? "yyyyMMdd" : rule.DateFormat;
            string datePart;
            try { datePart = file.LastWrite.ToString(fmt); }
            catch { datePart = file.LastWrite.ToString("yyyyMMdd"); }
            name = $"{datePart}_{name}";
        }

        if (rule.UseSequence)
        {
            // Example: start 1, index 4 and 3 digits give "005", which becomes "005_name" when the
            // number goes before the name.
            var digits = Math.Clamp(rule.SequenceDigits, 1, 8);
            var seq = (rule.SequenceStart + index).ToString("D" + digits);
            name = rule.SequenceBeforeName ? $"{seq}_{name}" : $"{name}_{seq}";
        }

        name = Sanitize(name);
        if (name.Length == 0) name = "未命名";

        // The original extension is appended unchanged after sanitizing.
        return name + ext;
    }

    public static string Sanitize(string name)
    {
        // The set of invalid characters depends on the platform and is much larger on Windows than
        // on Unix.
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        // Whitespace is trimmed, then trailing dots, so "report.." becomes "report", which is then
        // left with its extension added.
        cleaned = cleaned.Trim().TrimEnd('.');
        return cleaned.Length == 0 ? "未命名" : cleaned;
    }

    // ---- 真去改 ----

    private static bool ExistsOther(string dest, string source)
    {
        // For a case-only rename the destination is the source itself, so it must not count as an
        // existing target even where File.Exists would find it.
        if (string.Equals(dest, source, StringComparison.OrdinalIgnoreCase)) return false;
        return File.Exists(dest) || Directory.Exists(dest);
    }

    private static void MoveFile(string source, string dest)
    {
        // 同目录下只改大小写：Windows 上直接 Move 可能被当成同一文件，先绕一道。
        if (string.Equals(source, dest, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(Path.GetFileName(source), Path.GetFileName(dest), StringComparison.Ordinal))
        {
            // The temporary name sits beside the destination. If the second move fails, the file
            // remains under the temporary name.
            var tmp = dest + ".yy-tmp-" + Guid.NewGuid().ToString("N")[..6];
            File.Move(source, tmp);
            File.Move(tmp, dest);
        }
        else
        {
            File.Move(source, dest);
        }
    }

    private static void MoveDirectory(string source, string dest)
    {
        // Trailing separators are trimmed before comparing the names, because GetFileName returns
        // an empty string for a path that ends in a separator.
        if (string.Equals(source, dest, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(Path.GetFileName(TrimSlash(source)), Path.GetFileName(TrimSlash(dest)), StringComparison.Ordinal))
        {
            // The trim makes the suffix attach to the folder name itself instead of appearing
            // after a separator.
            var tmp = dest.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + ".yy-tmp-" + Guid.NewGuid().ToString("N")[..6];
            Directory.Move(source, tmp);
            Directory.Move(tmp, dest);
        }
        else
        {
            Directory.Move(source, dest);
        }
    }

    private static string TrimSlash(string path)
        => path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
