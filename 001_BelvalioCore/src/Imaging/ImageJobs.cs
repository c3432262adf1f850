/*
 * Edits image files with ImageSharp: each operation loads the image, removes its EXIF, IPTC and
 * XMP profiles, applies at most one change, and saves as PNG, WebP or JPEG. Preview and Process
 * share Apply and OutputFormat, so the preview shows the same change Process writes. Preview also
 * returns downscaled before and after JPEGs, a size estimate and a short note. Convert, Compress,
 * Resize, Rotate, Brighten and StripOnly are single-step versions that take their settings as
 * direct arguments.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Belvalio.Core.Imaging;

public static class ImageJobs
{
    public static readonly string[] SupportExt = { ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif" };

    /// <summary>
    /// The extension is matched ignoring case, so "PHOTO.JPG" counts as supported.
    /// </summary>
    public static bool CanOpen(string path)
        => SupportExt.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public static ImageFacts Inspect(string path)
    {
        // Identify reads the header for size and metadata without decoding pixels, so it is
        // cheaper than a full load.
        var info = Image.Identify(path, out IImageFormat? format);
        var exif = info.Metadata.ExifProfile;
        var fi = new FileInfo(path);
        return new ImageFacts
        {
            Path = path,
            Width = info.Width,
            Height = info.Height,
            Bytes = fi.Exists ? fi.Length : 0,
            HasExif = exif is not null,
            HasGps = exif is not null
                     && exif.Values.Any(v => v.Tag == ExifTag.GPSLatitude),
            Format = (format?.Name ?? Path.GetExtension(path).Trim('.')).ToUpperInvariant()
        };
    }

    public static ImagePreviewResult Preview(string source, ImageJobOptions options, int previewEdge = 1400)
    {
        using var original = Image.Load<Rgba32>(source);
        var facts = Inspect(source);
        using var before = original.Clone();
        // The before image is only shrunk, never enlarged: 4000×3000 with a 1400 edge becomes
        // 1400×1050, and 800×600 stays as it is.
        Fit(before, previewEdge);

        using var work = original.Clone();
        Apply(work, options);
        // Output size is read before Fit, so it and the estimate describe the full-size result,
        // not the preview.
        var outW = work.Width;
        var outH = work.Height;
        var outFormat = OutputFormat(options.Job, source);
        var estimate = EstimateBytes(outW, outH, outFormat, options.Quality);
        Fit(work, previewEdge);

        return new ImagePreviewResult
        {
            BeforeJpeg = ToJpeg(before, 82),
            AfterJpeg = ToJpeg(work, 82),
            SourceWidth = facts.Width,
            SourceHeight = facts.Height,
            SourceBytes = facts.Bytes,
            OutputWidth = outW,
            OutputHeight = outH,
            EstimateBytes = estimate,
            OutputFormat = outFormat.ToUpperInvariant(),
            Note = Describe(options.Job, facts, outW, outH, estimate)
        };
    }

    public static string Process(string source, string dest, ImageJobOptions options)
    {
        using var img = Image.Load(source);
        Apply(img, options);
        // With an empty dest, the format falls back to the source path's extension.
        Save(img, dest, OutputFormat(options.Job, dest.Length > 0 ? dest : source), options.Quality);
        return dest;
    }

    public static string Convert(string source, string dest, string format, int quality = 85)
    {
        using var img = Image.Load(source);
        Strip(img);
        Save(img, dest, format, quality);
        return dest;
    }

    public static string Compress(string source, string dest, int quality)
    {
        using var img = Image.Load(source);
        Strip(img);
        var ext = Path.GetExtension(dest).ToLowerInvariant();
        // The format comes from dest's extension, so the same quality value drives JPEG or WebP,
        // while PNG ignores it.
        Save(img, dest, ext.Trim('.'), quality);
        return dest;
    }

    public static string Resize(string source, string dest, int maxEdge)
    {
        using var img = Image.Load(source);
        Strip(img);
        img.Mutate(c => c.Resize(new ResizeOptions
        {
            Mode = ResizeMode.Max,
            Size = new Size(maxEdge, maxEdge)
        }));
        Save(img, dest, GuessFormat(dest), 85);
        return dest;
    }

    public static string Rotate(string source, string dest, int degrees)
    {
        using var img = Image.Load(source);
        Strip(img);
        img.Mutate(c => c.Rotate(degrees));
        Save(img, dest, GuessFormat(dest), 85);
        return dest;
    }

    public static string Brighten(string source, string dest, float amount)
    {
        using var img = Image.Load(source);
        Strip(img);
        img.Mutate(c => c.Brightness(amount));
        Save(img, dest, GuessFormat(dest), 85);
        return dest;
    }

    public static string StripOnly(string source, string dest)
    {
        using var img = Image.Load<Rgba32>(source);
        Strip(img);
        Save(img, dest, GuessFormat(dest), 90);
        return dest;
    }

    /// <summary>
    /// Every job strips metadata first; jobs not matched here, such as "jpg", "png", "webp",
    /// "strip" or "compress", change nothing else.
    /// </summary>
    private static void Apply(Image img, ImageJobOptions options)
    {
        Strip(img);
        switch (options.Job)
        {
            case "resize":
                // ResizeMode.Max keeps the aspect ratio and fits both sides within MaxEdge:
                // 4000×3000 with 1280 becomes 1280×960.
                img.Mutate(c => c.Resize(new ResizeOptions
                {
                    Mode = ResizeMode.Max,
                    Size = new Size(options.MaxEdge, options.MaxEdge)
                }));
                break;
            case "rot90":
                // A 90° turn swaps the sides, so 4000×3000 comes out 3000×4000.
                img.Mutate(c => c.Rotate(90));
                break;
            case "bright":
                img.Mutate(c => c.Brightness(options.Brighten));
                break;
        }
    }

    private static void Fit(Image img, int maxEdge)
    {
        if (Math.Max(img.Width, img.Height) <= maxEdge) return;
        img.Mutate(c => c.Resize(new ResizeOptions
        {
            Mode = ResizeMode.Max,
            Size = new Size(maxEdge, maxEdge)
        }));
    }

    private static byte[] ToJpeg(Image img, int quality)
    {
        using var ms = new MemoryStream();
        img.Save(ms, new JpegEncoder { Quality = quality });
        return ms.ToArray();
    }

    /// <summary>
    /// An explicit format job wins; otherwise the path's extension is kept if it is png, webp, jpg
    /// or jpeg, and anything else, such as "bmp", becomes "jpg".
    /// </summary>
    private static string OutputFormat(string job, string path) => job switch
    {
        "png" => "png",
        "webp" => "webp",
        "jpg" => "jpg",
        _ => GuessFormat(path) is "png" or "webp" or "jpg" or "jpeg" ? GuessFormat(path) : "jpg"
    };

    /// <summary>
    /// A rough size guess from the pixel count, not a real encode; both sides count as at least 1
    /// so the product is never zero.
    /// </summary>
    private static long EstimateBytes(int width, int height, string format, int quality)
    {
        var pixels = (long)Math.Max(1, width) * Math.Max(1, height);
        if (format == "png")
            return Math.Max(8_000, pixels * 2 / 3);

        // Quality is clamped to 40–100 before use; at quality 80 JPEG costs 0.10 + 0.8 × 0.32 =
        // 0.356 bytes per pixel, so 1280×960 estimates about 437,000 bytes, and WebP uses 0.256.
        var q = Math.Clamp(quality, 40, 100) / 100f;
        var bpp = format == "webp"
            ? 0.08f + q * 0.22f
            : 0.10f + q * 0.32f;
        return Math.Max(4_000, (long)(pixels * bpp));
    }

    private static string Describe(string job, ImageFacts facts, int outW, int outH, long estimate)
    {
        var sizeLine = $"{PrettySize(facts.Bytes)} → 大约 {PrettySize(estimate)}";
        var dimLine = $"{facts.Width}×{facts.Height} → {outW}×{outH}";
        // The "strip" note depends on what the image held: GPS, then plain EXIF, then nothing; the
        // other jobs show size and dimension changes.
        return job switch
        {
            "strip" => facts.HasGps
                ? $"画面不变，会去掉拍摄时间和地点。"
                : facts.HasExif
                    ? "画面不变，会去掉拍摄信息。"
                    : "这张图没有拍摄信息，另存后画面也不变。",
            "jpg" or "png" or "webp" or "compress" => $"{dimLine}，{sizeLine}",
            "resize" => $"{dimLine}，{sizeLine}",
            "rot90" => $"右转 90°，{dimLine}",
            "bright" => $"稍亮一点，{dimLine}",
            _ => $"{dimLine}，{sizeLine}"
        };
    }

    /// <summary>
    /// Uses 1024 steps and at most one decimal: 1023 gives "1023 B" and 1536 gives "1.5 KB".
    /// </summary>
    public static string PrettySize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
        return $"{bytes / 1024.0 / 1024.0:0.#} MB";
    }

    private static void Strip(Image img)
    {
        // Setting the three profiles to null drops them, so none of them are written on save.
        img.Metadata.ExifProfile = null;
        img.Metadata.IptcProfile = null;
        img.Metadata.XmpProfile = null;
    }

    /// <summary>
    /// Lowercases the extension without its dot: "a.JPG" gives "jpg".
    /// </summary>
    private static string GuessFormat(string path)
        => Path.GetExtension(path).Trim('.').ToLowerInvariant();

    private static void Save(Image img, string dest, string format, int quality)
    {
        // Creates the output folder first, so a dest inside a new folder still saves.
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        switch (format.ToLowerInvariant())
        {
            case "png":
                img.Save(dest, new PngEncoder());
                break;
            case "webp":
                img.Save(dest, new WebpEncoder { Quality = quality });
                break;
            // Every other format name, including jpg, jpeg, bmp and gif, is written as JPEG.
            default:
                img.Save(dest, new JpegEncoder { Quality = quality });
                break;
        }
    }
}

public sealed class ImagePreviewResult
{
    /// <summary>
    /// JPEG bytes at quality 82, scaled so the longer side is at most the preview edge.
    /// </summary>
    public required byte[] BeforeJpeg { get; init; }
    public required byte[] AfterJpeg { get; init; }
    public int SourceWidth { get; init; }
    public int SourceHeight { get; init; }
    public long SourceBytes { get; init; }
    /// <summary>
    /// Size of the full-resolution result, before any preview scaling.
    /// </summary>
    public int OutputWidth { get; init; }
    public int OutputHeight { get; init; }
    public long EstimateBytes { get; init; }
    public string OutputFormat { get; init; } = "";
    public string Note { get; init; } = "";
}

public sealed class ImageJobOptions
{
    /// <summary>
    /// Default job "jpg" only strips metadata and saves as JPEG.
    /// </summary>
    public string Job { get; init; } = "jpg";
    public int Quality { get; init; } = 80;
    public int MaxEdge { get; init; } = 1280;
    /// <summary>
    /// ImageSharp leaves brightness unchanged at 1, so 1.12 makes the image 12% brighter.
    /// </summary>
    public float Brighten { get; init; } = 1.12f;
}
