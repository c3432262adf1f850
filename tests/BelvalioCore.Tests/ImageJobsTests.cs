/*
 * Tests the image jobs against one generated JPEG that carries EXIF with a camera model and a GPS
 * latitude. Inspect reports what a file is, Preview renders before-and-after JPEGs with a note,
 * and each job's output is read back through Inspect to check its size, its format and that no
 * EXIF survives. OutputLocator.Sibling is checked only on names, so its source file is plain text.
 * Every path comes from Sandbox.PathOf, and jobs create folders such as "out" themselves.
 */
using Belvalio.Core.Imaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;

namespace Belvalio.Core.Tests;

public sealed class ImageJobsTests : Sandbox
{
    /// <summary>A 200×100 photo carrying EXIF with a GPS position, as a phone writes it.</summary>
    private string Photo()
    {
        var path = PathOf("photo.jpg");
        using var img = new Image<Rgba32>(200, 100, new Rgba32(90, 120, 160));
        img.Metadata.ExifProfile = new ExifProfile();
        img.Metadata.ExifProfile.SetValue(ExifTag.Model, "Phone");
        // EXIF stores a latitude as three rationals (degrees, minutes, seconds); setting this one
        // tag is enough for Inspect to report HasGps.
        img.Metadata.ExifProfile.SetValue(ExifTag.GPSLatitude, new[] { new Rational(31), new Rational(14), new Rational(0) });
        img.SaveAsJpeg(path);
        return path;
    }

    [Fact]
    public void InspectReportsSizeFormatAndLocation()
    {
        var facts = ImageJobs.Inspect(Photo());
        Assert.Equal((200, 100, "JPEG"), (facts.Width, facts.Height, facts.Format));
        Assert.True(facts.HasExif);
        Assert.True(facts.HasGps);
        Assert.Equal(new FileInfo(PathOf("photo.jpg")).Length, facts.Bytes);
    }

    [Fact]
    public void PreviewGivesBothPicturesTheOutputSizeAndANote()
    {
        // MaxEdge 50 on 200×100 keeps the aspect ratio and gives 50×25. The before picture is
        // scaled to the 80-pixel preview edge (80×40), but the after picture stays at the 50×25
        // output size.
        var preview = ImageJobs.Preview(Photo(), new ImageJobOptions { Job = "resize", MaxEdge = 50 }, previewEdge: 80);

        using var before = Image.Load(preview.BeforeJpeg);
        using var after = Image.Load(preview.AfterJpeg);
        Assert.Equal((80, 40), (before.Width, before.Height));
        Assert.Equal((50, 25), (after.Width, after.Height));
        Assert.Equal((200, 100, 50, 25), (preview.SourceWidth, preview.SourceHeight, preview.OutputWidth, preview.OutputHeight));
        // The preview names the output format "JPG", while Inspect says "JPEG" for the same kind
        // of file.
        Assert.Equal("JPG", preview.OutputFormat);
        Assert.True(preview.EstimateBytes >= 4_000);
        Assert.StartsWith("200×100 → 50×25", preview.Note);

        // Reuses the photo written above and leaves previewEdge at its default; the strip job's
        // note is a fixed sentence.
        var strip = ImageJobs.Preview(PathOf("photo.jpg"), new ImageJobOptions { Job = "strip" });
        Assert.Equal("画面不变，会去掉拍摄时间和地点。", strip.Note);
    }

    [Fact]
    public void EveryJobWritesItsResultWithoutMetadata()
    {
        var src = Photo();
        // Each key is the path a job returns and each value is what Inspect must find there. rot90
        // swaps 200×100 to 100×200, Resize 60 gives 60×30, and the format follows the
        // destination's extension.
        var outputs = new Dictionary<string, (int W, int H, string Format)>
        {
            [ImageJobs.Process(src, PathOf("out", "p.png"), new ImageJobOptions { Job = "rot90" })] = (100, 200, "PNG"),
            [ImageJobs.Convert(src, PathOf("out", "c.webp"), "webp")] = (200, 100, "WEBP"),
            [ImageJobs.Compress(src, PathOf("out", "q.jpg"), 40)] = (200, 100, "JPEG"),
            [ImageJobs.Resize(src, PathOf("out", "r.jpg"), 60)] = (60, 30, "JPEG"),
            [ImageJobs.Brighten(src, PathOf("out", "b.png"), 1.5f)] = (200, 100, "PNG"),
            [ImageJobs.StripOnly(src, PathOf("out", "s.jpg"))] = (200, 100, "JPEG"),
        };
        foreach (var (path, want) in outputs)
        {
            var facts = ImageJobs.Inspect(path);
            Assert.Equal(want, (facts.Width, facts.Height, facts.Format));
            // The path is the failure message, so a failure names the job's output.
            Assert.False(facts.HasExif, path);
        }

        // The source's red channel is 90, so a factor of 1.5 must lift it above 90.
        using var bright = Image.Load<Rgba32>(PathOf("out", "b.png"));
        Assert.True(bright[0, 0].R > 90);
    }

    [Fact]
    public void SiblingFindsAFreeNameBesideTheSource()
    {
        // Sibling works only on names, so a text file named a.png is enough.
        var src = Write("pics/a.png");
        var first = OutputLocator.Sibling(src, "_x");
        Assert.Equal(PathOf("pics", "a_x.png"), first);
        File.WriteAllText(first, "");
        File.WriteAllText(PathOf("pics", "a_x (2).png"), "");
        // With a_x.png and a_x (2).png taken, the next free name is a_x (3).png.
        Assert.Equal(PathOf("pics", "a_x (3).png"), OutputLocator.Sibling(src, "_x"));
        // A new extension is given, and no a_x.jpg exists, so the plain suffixed name is free.
        Assert.Equal(PathOf("pics", "a_x.jpg"), OutputLocator.Sibling(src, "_x", "jpg"));
    }
}
