namespace Belvalio.Core.Imaging;

/// <summary>不解码像素就能读到的图片信息：尺寸、大小、有没有拍摄信息和位置。</summary>
public sealed class ImageFacts
{
    public string Path { get; init; } = "";
    public int Width { get; init; }
    public int Height { get; init; }
    public long Bytes { get; init; }
    public bool HasExif { get; init; }
    public bool HasGps { get; init; }
    public string Format { get; init; } = "";
}
