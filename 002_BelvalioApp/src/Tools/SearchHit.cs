/*
 * Holds one search result for a bound list. The path is fixed at construction, and Name, Folder
 * and ThumbVisibility are derived from it. The reasons and the copied flag change later and raise
 * PropertyChanged so the bound text refreshes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using ImgMedia = System.Windows.Media.Imaging;

namespace Belvalio.App.Tools;
/// <summary>一条命中：绑定负责把动态原因和缩略图交给界面。</summary>
public sealed class SearchHit : INotifyPropertyChanged
{
    private bool _copied;
    /// <summary>
    /// Reasons keep their insertion order without duplicates; Reason joins them with newlines, so a
    /// file matched by name and by content shows two lines.
    /// </summary>
    private readonly List<string> _reasons = new();

    public SearchHit(string path, ImgMedia.BitmapImage? thumb)
    {
        Path = path;
        Thumb = thumb;
    }

    public string Path { get; }
    public string Name => System.IO.Path.GetFileName(Path);
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
    public ImgMedia.BitmapImage? Thumb { get; }
    public Visibility ThumbVisibility => Thumb != null ? Visibility.Visible : Visibility.Collapsed;
    public string Reason => string.Join("\n", _reasons);
    public string CopyLabel => _copied ? "已复制" : "复制路径";

    public void MarkCopied()
    {
        // Returning early when the state is unchanged avoids a redundant change notification.
        if (_copied) return;
        _copied = true;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CopyLabel)));
    }

    public void ClearCopied()
    {
        if (!_copied) return;
        _copied = false;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CopyLabel)));
    }

    public void AddReason(string reason)
    {
        // A repeated reason is ignored, so posting the same match twice adds no line and raises no
        // event.
        if (_reasons.Contains(reason)) return;
        _reasons.Add(reason);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Reason)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
