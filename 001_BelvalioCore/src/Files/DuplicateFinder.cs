/*
 * Finds files with identical content and moves the surplus copies aside so the move can be undone.
 * Find first groups files by size, so only files that share a size are SHA-256 hashed, and then
 * keeps hash groups of two or more. MoveExtras takes whichever copies the caller picked, moves
 * them into one folder, and saves an UndoJob that maps each new location back to its old path.
 */
using System.Security.Cryptography;

namespace Belvalio.Core.Files;

/// <summary>
/// One set of files that share Size and the uppercase hex SHA-256 Hash, with Files ordered by path.
/// </summary>
public sealed class DuplicateGroup
{
    public required string Hash { get; init; }
    public required long Size { get; init; }
    public required IReadOnlyList<FileEntry> Files { get; init; }
}

public static class DuplicateFinder
{
    public static IReadOnlyList<DuplicateGroup> Find(IReadOnlyList<FileEntry> files)
    {
        var bySize = new Dictionary<long, List<FileEntry>>();
        foreach (var f in files)
        {
            if (!bySize.TryGetValue(f.Size, out var list)) bySize[f.Size] = list = new List<FileEntry>();
            list.Add(f);
        }

        var groups = new List<DuplicateGroup>();
        foreach (var (size, bucket) in bySize)
        {
            // A size seen only once can't have a duplicate, so that file is never hashed; for
            // files of 10, 10 and 20 bytes, only the two 10-byte files are read.
            if (bucket.Count < 2) continue;

            var byHash = new Dictionary<string, List<FileEntry>>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in bucket)
            {
                string hash;
                // A file that can't be opened or read is left out of every group instead of
                // stopping the scan.
                try { hash = HashFile(f.FullPath); }
                catch { continue; }

                if (!byHash.TryGetValue(hash, out var same)) byHash[hash] = same = new List<FileEntry>();
                same.Add(f);
            }

            foreach (var (hash, same) in byHash)
            {
                if (same.Count < 2) continue;
                // Paths are compared case-insensitively so each group lists its files in a stable
                // order.
                same.Sort((a, b) => string.Compare(a.FullPath, b.FullPath, StringComparison.OrdinalIgnoreCase));
                groups.Add(new DuplicateGroup { Hash = hash, Size = size, Files = same });
            }
        }

        // Groups come back largest file size first; List.Sort is unstable, so groups of equal size
        // have no set order.
        groups.Sort((a, b) => b.Size.CompareTo(a.Size));
        return groups;
    }

    /// <summary>把多余的文件移走（可撤销）。</summary>
    public static UndoJob MoveExtras(IReadOnlyList<FileEntry> extras, string destFolder)
    {
        destFolder = Path.GetFullPath(destFolder);
        Directory.CreateDirectory(destFolder);
        // The Id is the UTC time to the second plus the first 8 hex digits of a new GUID, so two
        // jobs in the same second still differ.
        var undo = new UndoJob
        {
            Id = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")[..8],
            Utc = DateTime.UtcNow,
            Kind = "organize",
            Title = "移走重复文件"
        };

        // Names claimed in this run, reserved even when the move onto them then fails.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in extras)
        {
            try
            {
                // A file already gone since the scan is skipped and gets no undo entry.
                if (!File.Exists(f.FullPath)) continue;
                var target = Path.Combine(destFolder, f.Name);
                var n = 2;
                // Clashing names get a counter: if "a.txt" is taken, the file becomes "a (2).txt",
                // then "a (3).txt", and so on.
                while (File.Exists(target) || taken.Contains(target))
                {
                    target = Path.Combine(destFolder, $"{f.NameWithoutExtension} ({n}){f.Extension}");
                    n++;
                }

                taken.Add(target);
                File.Move(f.FullPath, target);
                // From is the new location and To is the original, so undoing moves the file back.
                undo.Items.Add(new UndoItem { From = target, To = f.FullPath, Kind = "file" });
            }
            catch
            {
                // 跳过
            }
        }

        // The job is saved only when at least one file moved, but it is returned either way.
        if (undo.Items.Count > 0) UndoStore.Save(undo);
        return undo;
    }

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
