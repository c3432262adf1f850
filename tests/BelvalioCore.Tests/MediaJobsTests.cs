/*
 * Runs the Media jobs through the "ffmpeg" component, which InitializeAsync publishes to the local
 * feed and installs before each test. Clips are made and measured by calling the machine's ffmpeg
 * and ffprobe directly through Tool, so the checks do not depend on MediaJobs. Durations are
 * compared within a tolerance of a few tenths of a second, and stream lists are compared as
 * "codec,type" pairs joined with ';'.
 */
using System.Diagnostics;
using System.Globalization;
using Belvalio.Core.Components;
using Belvalio.Core.Media;
using SixLabors.ImageSharp;

namespace Belvalio.Core.Tests;

/// <summary>The Media tool's jobs through the "ffmpeg" component, installed from a local feed.</summary>
public sealed class MediaJobsTests : FeedSandbox, IAsyncLifetime
{
    /// <summary>Debian's ffmpeg, published as the component the way the program downloads it.</summary>
    public Task InitializeAsync() => Install(ComponentIds.Ffmpeg, "ffmpeg", ("ffmpeg/ffmpeg", "/usr/bin/ffmpeg"));

    /// <summary>
    /// Nothing to undo here; FeedSandbox.Dispose stops the feed and removes the folder.
    /// </summary>
    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>Runs the machine's ffmpeg or ffprobe to make or measure clips; returns what it prints.</summary>
    private static string Tool(string name, params string[] args)
    {
        var psi = new ProcessStartInfo("/usr/bin/" + name) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Standard output is read asynchronously while standard error is read to the end, so
        // neither pipe can fill and stall the process.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // A nonzero exit fails the test, with ffmpeg's error output as the message.
        Assert.True(p.ExitCode == 0, error);
        return output.Result.Trim();
    }

    /// <summary>A clip of colour bars and a tone, a keyframe every half second.</summary>
    private string Clip(string name, int seconds = 2)
    {
        var path = PathOf(name);
        // At 10 frames a second, -g 5 puts a keyframe every 5 frames, which is 0.5 s. -shortest
        // ends the file when the shorter of the two inputs ends.
        Tool("ffmpeg", "-loglevel", "error", "-f", "lavfi", "-i", $"testsrc=size=160x120:rate=10:duration={seconds}",
            "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}", "-g", "5", "-c:v", "libx264", "-c:a", "aac", "-shortest", path);
        return path;
    }

    /// <summary>
    /// With csv=p=0 ffprobe prints only the number, parsed with '.' as the decimal point whatever
    /// the culture.
    /// </summary>
    private static double Seconds(string path)
        => double.Parse(Tool("ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", path), CultureInfo.InvariantCulture);

    /// <summary>
    /// One line per stream, joined, for example "h264,video;aac,audio".
    /// </summary>
    private static string Streams(string path)
        => Tool("ffprobe", "-v", "error", "-show_entries", "stream=codec_type,codec_name", "-of", "csv=p=0", path).ReplaceLineEndings(";");

    [Fact]
    public void ExtractMp3KeepsOnlyTheSound()
    {
        var mp3 = MediaJobs.ExtractMp3(Clip("clip.mp4"), PathOf("clip.mp3"));
        Assert.Equal("mp3,audio", Streams(mp3));
        // A 2-second clip; the range allows for encoder padding.
        Assert.InRange(Seconds(mp3), 1.8, 2.3);
    }

    [Fact]
    public void ToMp4ConvertsToH264AndAac()
    {
        var mkv = PathOf("clip.mkv");
        // The mkv holds mpeg4 video and mp2 audio, so ToMp4 must re-encode both streams; the
        // output name also has a non-ASCII character.
        Tool("ffmpeg", "-loglevel", "error", "-i", Clip("clip.mp4"), "-c:v", "mpeg4", "-c:a", "mp2", mkv);
        var mp4 = MediaJobs.ToMp4(mkv, PathOf("clip_转.mp4"));
        Assert.Equal("h264,video;aac,audio", Streams(mp4));
    }

    [Fact]
    public void CutTakesTheAskedSpan()
    {
        // From a 4-second clip starting at 1 s, the result must last about 2 s, so the last
        // argument is taken as a length and not an end time.
        var cut = MediaJobs.Cut(Clip("long.mp4", 4), PathOf("cut.mp4"), "00:00:01", "00:00:02");
        Assert.InRange(Seconds(cut), 1.8, 2.3);
    }

    [Fact]
    public void FrameGrabsOnePicture()
    {
        var jpg = MediaJobs.Frame(Clip("clip.mp4"), PathOf("frame.jpg"), "00:00:01");
        using var picture = Image.Load(jpg);
        // One frame at the clip's 160×120.
        Assert.Equal((160, 120, 1), (picture.Width, picture.Height, picture.Frames.Count));
    }

    [Fact]
    public void ConcatJoinsInListOrder()
    {
        // The second name holds an apostrophe and a space; 2 s plus 3 s must give about 5 s.
        var joined = MediaJobs.Concat([Clip("a.mp4", 2), Clip("it's b.mp4", 3)], PathOf("joined.mp4"));
        Assert.InRange(Seconds(joined), 4.8, 5.3);
    }

    [Fact]
    public void FailingRunGivesFfmpegsLastErrorLine()
    {
        // A text file with an .mp4 name makes ffmpeg fail, and the exception message must end with
        // ffmpeg's last error line.
        var error = Assert.Throws<InvalidOperationException>(() => MediaJobs.ExtractMp3(Write("not-a-clip.mp4", "text"), PathOf("x.mp3")));
        Assert.EndsWith("Invalid data found when processing input", error.Message);
    }
}
