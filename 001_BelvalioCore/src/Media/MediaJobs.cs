/*
 * Runs each job through the ffmpeg component in an isolated process, with a fixed argument list
 * and the shared ten-minute timeout. A run counts as failed when the result is not Ok or no file
 * exists at dest, and the thrown message comes from PickError. On success each method returns
 * dest. Concat also writes a temporary list file for the concat demuxer and deletes it afterwards.
 */
using Belvalio.Core.Components;

namespace Belvalio.Core.Media;

/// <summary>Audio and video work through the ffmpeg component.</summary>
public static class MediaJobs
{
    // Ten minutes, so a binary that hangs still comes to an end.
    private const int RunTimeout = 600_000;

    /// <summary>
    /// -vn drops the video stream, and -q:a 2 asks libmp3lame for high-quality variable bitrate.
    /// </summary>
    public static string ExtractMp3(string source, string dest)
    {
        ProcessResult result = IsolatedProcess.Run(ComponentStore.RequireEntry(ComponentIds.Ffmpeg), new[]
        {
            "-y", "-i", source, "-vn", "-acodec", "libmp3lame", "-q:a", "2", dest
        }, timeout: RunTimeout);
        if (!result.Ok || !File.Exists(dest))
        {
            throw new InvalidOperationException(PickError(result, "抽音频失败。"));
        }
        return dest;
    }

    public static string ToMp4(string source, string dest)
    {
        // +faststart moves the MP4 index to the front so playback can begin before the whole file
        // has arrived.
        ProcessResult result = IsolatedProcess.Run(ComponentStore.RequireEntry(ComponentIds.Ffmpeg), new[]
        {
            "-y", "-i", source, "-c:v", "libx264", "-c:a", "aac", "-movflags", "+faststart", dest
        }, timeout: RunTimeout);
        if (!result.Ok || !File.Exists(dest))
        {
            throw new InvalidOperationException(PickError(result, "转 MP4 失败。"));
        }
        return dest;
    }

    /// <param name="start">ffmpeg timestamp, e.g. 00:00:03</param>
    /// <param name="duration">ffmpeg timestamp, e.g. 00:00:12</param>
    public static string Cut(string source, string dest, string start, string duration)
    {
        // Because -ss comes before -i and streams are copied, nothing is re-encoded, so the cut
        // lands on nearby keyframes rather than exactly at start.
        ProcessResult result = IsolatedProcess.Run(ComponentStore.RequireEntry(ComponentIds.Ffmpeg), new[]
        {
            "-y", "-ss", start, "-i", source, "-t", duration, "-c", "copy", dest
        }, timeout: RunTimeout);
        if (!result.Ok || !File.Exists(dest))
        {
            throw new InvalidOperationException(PickError(result, "截取失败。时间请写成 00:00:03。"));
        }
        return dest;
    }

    public static string Frame(string source, string dest, string at)
    {
        // Only one video frame is written, and its image format follows the extension of dest.
        ProcessResult result = IsolatedProcess.Run(ComponentStore.RequireEntry(ComponentIds.Ffmpeg), new[]
        {
            "-y", "-ss", at, "-i", source, "-frames:v", "1", dest
        }, timeout: RunTimeout);
        if (!result.Ok || !File.Exists(dest))
        {
            throw new InvalidOperationException(PickError(result, "抽帧失败。"));
        }
        return dest;
    }

    /// <summary>Joins sources through the concat demuxer. Requires matching codecs.</summary>
    public static string Concat(IReadOnlyList<string> sources, string dest)
    {
        string ffmpeg = ComponentStore.RequireEntry(ComponentIds.Ffmpeg);
        string listFile = Path.Combine(AppPaths.ComponentTemp, "concat-" + Guid.NewGuid().ToString("N")[..8] + ".txt");
        AppPaths.Ensure();
        // Quotes are escaped for the list syntax, so a path such as a'b becomes 'a'\''b'.
        File.WriteAllLines(listFile, sources.Select(s => "file '" + s.Replace("'", "'\\''") + "'"));
        try
        {
            // -safe 0 lets the list hold absolute paths.
            ProcessResult result = IsolatedProcess.Run(ffmpeg, new[]
            {
                "-y", "-f", "concat", "-safe", "0", "-i", listFile, "-c", "copy", dest
            }, timeout: RunTimeout);
            if (!result.Ok || !File.Exists(dest))
            {
                throw new InvalidOperationException(PickError(result, "拼接失败。格式不一致时可能拼不上。"));
            }
            return dest;
        }
        finally
        {
            // Errors from the delete are swallowed so they cannot replace the return value or the
            // exception from the run.
            try { File.Delete(listFile); } catch { }
        }
    }

    // ffmpeg is chatty; the useful line is the last non-empty one, not the banner.
    private static string PickError(ProcessResult result, string fallback)
    {
        // A null stderr is treated as empty, so the fallback text is used.
        string err = (result.StandardError ?? "").Trim();
        if (err.Length == 0)
        {
            return fallback;
        }
        // Carriage returns become line breaks so that progress lines ffmpeg overwrote in place are
        // split apart.
        string last = err.Replace('\r', '\n')
                         .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                         .LastOrDefault() ?? fallback;
        // A 200-character line becomes its first 157 characters plus an ellipsis, 158 characters
        // in all.
        return last.Length > 160 ? last[..157] + "…" : last;
    }
}
