/*
 * Lists folders under a root that hold no files or subfolders and deletes them, keeping an undo
 * record. Find walks every subfolder, hidden and system ones included because AttributesToSkip is
 * zero, and returns the empty ones longest path first. Delete checks each path again before
 * removing it, so a folder that gained content in between is kept.
 */
namespace Belvalio.Core.Files;

public static class EmptyFolderCleaner
{
    public static IReadOnlyList<string> Find(string root)
    {
        // A root that does not exist gives an empty list, not an exception.
        if (!Directory.Exists(root)) return Array.Empty<string>();
        root = Path.GetFullPath(root);
        var found = new List<string>();

        IEnumerable<string> dirs;
        // Subfolders that can't be read are skipped as the walk reaches them, so one such folder
        // doesn't end the whole scan.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
        try { dirs = Directory.EnumerateDirectories(root, "*", options); }
        catch { return Array.Empty<string>(); }

        foreach (var d in dirs)
        {
            try
            {
                // Only folders empty at scan time are listed; a parent that holds nothing but
                // empty subfolders still has entries, so it is not listed.
                if (!Directory.EnumerateFileSystemEntries(d).Any())
                    found.Add(Path.GetFullPath(d));
            }
            catch
            {
                // 跳过
            }
        }

        // 深的先删，避免父目录先非空
        found.Sort((a, b) => b.Length.CompareTo(a.Length));
        return found;
    }

    public static UndoJob Delete(IReadOnlyList<string> dirs)
    {
        var undo = new UndoJob
        {
            Id = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")[..8],
            Utc = DateTime.UtcNow,
            Kind = "rmdir",
            Title = "删空文件夹"
        };

        // Sorted again here, so even a list in some other order removes children before their
        // parents.
        foreach (var d in dirs.OrderByDescending(d => d.Length))
        {
            try
            {
                if (!Directory.Exists(d)) continue;
                // A folder that is no longer empty is left in place and gets no undo entry.
                if (Directory.EnumerateFileSystemEntries(d).Any()) continue;
                Directory.Delete(d);
                // Only the deleted path is recorded; the folder held nothing, so there is no
                // content to restore.
                undo.Items.Add(new UndoItem { From = d, To = "", Kind = "rmdir" });
            }
            catch
            {
                // 跳过
            }
        }

        // Saved only when something was actually deleted; the job is returned in every case.
        if (undo.Items.Count > 0) UndoStore.Save(undo);
        return undo;
    }
}
