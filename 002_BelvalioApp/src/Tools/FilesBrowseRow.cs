/*
 * Bindable row model for a file and folder list. Factories build folder rows, or file rows that
 * are classified by extension into an icon key, a glyph and a kind label. Thumb and IsChecked
 * raise PropertyChanged, so the list updates when a thumbnail arrives asynchronously or a box is
 * toggled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using Belvalio.Core.Files;

namespace Belvalio.App.Tools;

/// <summary>
/// 批量加文件页面里一行。绑定到 Belvalio.Core.Files 的 FileEntry/FileScanner。
///
/// 既有文件也有文件夹（绑定侧通过 IsFolder 切两种图标和点击行为）。
///
/// 可选勾选：用户可以勾几个、取消几个再继续。这里用单一字段
/// IsChecked，方便绑定实时更新计数。
/// </summary>
public sealed class FilesBrowseRow : INotifyPropertyChanged {
    bool _isChecked;
    BitmapImage? _thumb;

    public required string Path { get; init; }
    public bool IsFolder { get; init; }

    /// <summary>卡片标题——只显示文件名/文件夹名。</summary>
    public string Name => IsFolder
        ? System.IO.Path.GetFileName(Path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar))
        : System.IO.Path.GetFileName(Path);

    /// <summary>缩略图。先放空再异步填上，让扫描立刻返回、不被解码阻塞。</summary>
    public BitmapImage? Thumb {
        get => _thumb;
        set {
            _thumb = value;
            OnPropertyChanged(nameof(Thumb));
            // HasThumb is derived from _thumb and has no setter, so its change must be raised here
            // every time Thumb is assigned.
            OnPropertyChanged(nameof(HasThumb));
        }
    }
    public bool HasThumb => _thumb is not null;

    /// <summary>当前是否被勾选。</summary>
    public bool IsChecked {
        get => _isChecked;
        set {
            // Equal values raise nothing; for example, setting true on an already checked row
            // fires no notification.
            if (_isChecked == value) return;
            _isChecked = value;
            OnPropertyChanged(nameof(IsChecked));
        }
    }

    /// <summary>副标题：文件大小。</summary>
    public string Meta { get; init; } = "";

    /// <summary>类型短标——文件夹/图片/文档/音频/视频，内嵌文件附带位置。</summary>
    public string Kind { get; init; } = "";

    /// <summary>图标资源表的键，XAML 用它挑图标；不在这里存整个 ImageSource，避免依赖时机。</summary>
    public string IconKey { get; init; } = "file";

    /// <summary>没有缩略图时兜底——一个 Segoe Fluent Icons 单字符。</summary>
    public string IconGlyph { get; init; } = "\uE7C3";

    /// <summary>
    /// Folder rows leave Meta empty and set no check state, so they start unchecked.
    /// </summary>
    public static FilesBrowseRow Folder(string path) => new() {
        Path = path, IsFolder = true,
        Kind = "文件夹", IconKey = "folder", IconGlyph = "\uE8B7",
    };

    public static FilesBrowseRow File(FileEntry file, bool check) {
        var ext = file.Extension;
        var icon = "file";
        var glyph = "\uE7C3";
        // This is the fallback label for unmatched extensions. A nested file shows only its
        // location label instead of the generic word.
        var label = file.IsNested ? file.LocationLabel : "文件";
        // Lists are tried in the order image, doc, audio, video, and the first one containing the
        // extension wins. An extension in none of them keeps the generic icon, glyph and label. A
        // nested image, for example, gets "图片 · " plus its location.
        if (Match(ext, FileScanner.ImageExt)) {
            icon = "image"; glyph = "\uE91B"; label = file.IsNested ? $"图片 · {file.LocationLabel}" : "图片";
        } else if (Match(ext, FileScanner.DocExt)) {
            icon = "doc"; glyph = "\uE8A5"; label = file.IsNested ? $"文档 · {file.LocationLabel}" : "文档";
        } else if (Match(ext, FileScanner.AudioExt)) {
            icon = "audio"; glyph = "\uE8D6"; label = file.IsNested ? $"音频 · {file.LocationLabel}" : "音频";
        } else if (Match(ext, FileScanner.VideoExt)) {
            icon = "video"; glyph = "\uE714"; label = file.IsNested ? $"视频 · {file.LocationLabel}" : "视频";
        }
        // IsChecked goes through its setter here, but nothing is subscribed yet, so the
        // notification is a no-op.
        return new FilesBrowseRow {
            Path = file.FullPath,
            IsFolder = false,
            Kind = label,
            Meta = file.SizeLabel,
            IconKey = icon,
            IconGlyph = glyph,
            IsChecked = check,
        };
    }

    /// <summary>
    /// Matching ignores case but is otherwise exact, so the extension's form, such as a leading
    /// dot, must match the entries in FileScanner's lists.
    /// </summary>
    static bool Match(string ext, IReadOnlyList<string> list) =>
        System.Linq.Enumerable.Contains(list, ext, StringComparer.OrdinalIgnoreCase);

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Setters pass names explicitly because Thumb's setter also has to raise HasThumb.
    /// </summary>
    void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
