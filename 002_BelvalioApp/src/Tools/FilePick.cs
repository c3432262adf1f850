using System.Windows.Media.Imaging;

namespace Belvalio.App.Tools;

/// <summary>单文件工具支持的批量加文件 UI 模型。名字错开避免和 Belvalio.Core.Files.FileEntry 打架。</summary>
public sealed class FilePick {
    /// <summary>
    /// Name is derived from this, so a path ending in a separator yields an empty Name.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>显示名只取文件名，目录部分在副标题另有展示。</summary>
    public string Name => System.IO.Path.GetFileName(Path);

    /// <summary>异步填上的缩略图。图片/视频有图，音频/文档空着让 XAML 用 ListIcon。</summary>
    public BitmapImage? Thumb { get; set; }

    /// <summary>副标题：大小 + 目录/分辨率/帧率等。</summary>
    public string Meta { get; set; } = "";
}
