/*
 * A WPF control that collects audio and video files and runs Ffmpeg-backed jobs on them: extract
 * MP3, convert to MP4, cut a segment, grab a frame, or concatenate. Files arrive by drag-drop or
 * an open dialog and go through Add, which fills the list bound to FileList. The job chosen in
 * JobBox decides which time inputs are shown and what RefreshPlan describes. PreviewFrame and Run
 * both make sure the Ffmpeg component is ready before doing file work on a background task, and
 * both report back through the status line.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Belvalio.Core;
using Belvalio.Core.Components;
using Belvalio.Core.Imaging;
using Belvalio.Core.Media;

namespace Belvalio.App.Tools;

public partial class MediaToolView : UserControl
{
    /// <summary>
    /// The list order shown on the left is also the order used when concatenating.
    /// </summary>
    private readonly ObservableCollection<FilePick> _files = [];
    /// <summary>
    /// Holds the output path returned by the most recent job call. It is written inside the
    /// background task and read after the await, so that output can be revealed in the shell.
    /// </summary>
    private string? _lastSaved;

    public MediaToolView()
    {
        InitializeComponent();
        FileList.ItemsSource = _files;
        RefreshPlan();
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        Add((string[])e.Data.GetData(DataFormats.FileDrop));
    }

    private void AddFiles(object sender, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Multiselect = true, Filter = "音视频|*.mp4;*.mkv;*.mov;*.avi;*.mp3;*.wav;*.m4a;*.flac" };
        if (d.ShowDialog() == true) Add(d.FileNames);
    }

    private void Clear(object sender, RoutedEventArgs e)
    {
        _files.Clear();
        FrameImage.Source = null;
        FrameHint.Visibility = Visibility.Visible;
        RefreshPlan();
        Status("已清空。");
    }

    private void Add(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            // File.Exists is false for directories, so dropped folders are skipped. Duplicates are
            // matched ignoring case, so C:\a.mp4 and c:\A.MP4 are added only once.
            if (!File.Exists(path) || _files.Any(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) continue;
            // For example, "clip.mp4" becomes "MP4".
            var ext = Path.GetExtension(path).Trim('.').ToUpperInvariant();
            var size = ImageJobs.PrettySize(new FileInfo(path).Length);
            _files.Add(new FilePick { Path = path, Meta = $"{ext}  {size}" });
        }

        // The first file is auto-selected only when nothing is selected yet, so later additions
        // keep the user's current selection.
        if (FileList.SelectedItem is null && _files.Count > 0) FileList.SelectedItem = _files[0];
        RefreshPlan();
        Status($"已选 {_files.Count} 个。");
    }

    private void OnSelect(object sender, SelectionChangedEventArgs e) => RefreshPlan();

    private void OnJobChanged(object sender, SelectionChangedEventArgs e)
    {
        // Before the control is loaded the guard skips this handler, and TimeRow, LenLabel and
        // LenBox are not toggled.
        if (!IsLoaded) return;
        var job = CurrentJob();
        TimeRow.Visibility = job is "cut" or "frame" ? Visibility.Visible : Visibility.Collapsed;
        LenLabel.Visibility = job == "cut" ? Visibility.Visible : Visibility.Collapsed;
        LenBox.Visibility = job == "cut" ? Visibility.Visible : Visibility.Collapsed;
        RefreshPlan();
    }

    private void RefreshPlan()
    {
        var job = CurrentJob();
        var current = FileList.SelectedItem as FilePick;
        // A tag with no matching case leaves the plan text empty.
        PlanText.Text = job switch
        {
            "mp3" => current is not null ? $"将从「{current.Name}」抽出音频，另存为 MP3。" : "抽音频会另存 MP3，画面不要。",
            "mp4" => current is not null ? $"将把「{current.Name}」转成 MP4，原文件不动。" : "转成更常见的 MP4。",
            "cut" => "按下面的开始时间和时长截一段。先点「看这一帧」确认起点。",
            "frame" => "抽出当前时间点的一张图。先预览，再保存。",
            "concat" => _files.Count >= 2 ? $"将按左边顺序拼接 {_files.Count} 个文件。" : "拼接至少要两个文件，格式最好一致。",
            _ => ""
        };
    }

    private async void PreviewFrame(object sender, RoutedEventArgs e)
    {
        if (FileList.SelectedItem is not FilePick item) { Status("先选一个文件。"); return; }
        var window = Window.GetWindow(this);
        if (window is null || !await ComponentGate.EnsureAsync(window, ComponentIds.Ffmpeg)) return;
        try
        {
            Status("正在抽这一帧…");
            AppPaths.Ensure();
            // Every preview reuses one fixed temp file. It is deleted first, so if extraction
            // fails, the existence check below catches it instead of showing an older frame.
            var dest = Path.Combine(AppPaths.ComponentTemp, "media-frame.jpg");
            var at = StartBox.Text.Trim();
            await Task.Run(() =>
            {
                if (File.Exists(dest)) File.Delete(dest);
                MediaJobs.Frame(item.Path, dest, at);
            });
            if (!File.Exists(dest)) { Status("这一帧抽不出来。"); return; }
            FrameImage.Source = PreviewBitmap.FromFile(dest, 1280);
            FrameHint.Visibility = Visibility.Collapsed;
            Status($"这是 {at} 的画面，还没保存。");
        }
        catch (Exception ex) { Status("预览没做成：" + Short(ex.Message)); }
    }

    private async void Run(object sender, RoutedEventArgs e)
    {
        if (_files.Count == 0) { Status("先添加文件。"); return; }
        var window = Window.GetWindow(this);
        if (window is null || !await ComponentGate.EnsureAsync(window, ComponentIds.Ffmpeg)) return;

        var job = CurrentJob();
        // Text boxes and the list are read here on the UI thread because the background task below
        // cannot touch WPF controls, and Clear or Add may change the list while it runs.
        var files = _files.ToList();
        var start = StartBox.Text;
        var len = LenBox.Text;
        try
        {
            Status("正在处理…");
            await Task.Run(() =>
            {
                // Concatenation makes one output from all files in list order, named beside the
                // first file.
                if (job == "concat")
                {
                    _lastSaved = MediaJobs.Concat(files.Select(f => f.Path).ToList(), OutputLocator.Sibling(files[0].Path, "_拼接", ".mp4"));
                    return;
                }
                foreach (var f in files)
                {
                    // Each file gets its own output, and _lastSaved ends as the last file's
                    // result. An exception stops the remaining files and goes to the catch below.
                    // The default branch covers "frame" and any other tag.
                    _lastSaved = job switch
                    {
                        "mp3" => MediaJobs.ExtractMp3(f.Path, OutputLocator.Sibling(f.Path, "_音频", ".mp3")),
                        "mp4" => MediaJobs.ToMp4(f.Path, OutputLocator.Sibling(f.Path, "_转", ".mp4")),
                        "cut" => MediaJobs.Cut(f.Path, OutputLocator.Sibling(f.Path, "_截取", null), start, len),
                        _ => MediaJobs.Frame(f.Path, OutputLocator.Sibling(f.Path, "_帧", ".jpg"), start)
                    };
                }
            });
            Status("处理完成，原文件还在。");
            // Only the last saved output is revealed, even when several files were processed.
            if (_lastSaved != null) ShellReveal.FileOrFolder(_lastSaved);
        }
        catch (Exception ex) { Status("没做成：" + Short(ex.Message)); }
    }

    /// <summary>
    /// Falls back to "mp3" when nothing is selected or the item has no string tag.
    /// </summary>
    private string CurrentJob() => (JobBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "mp3";

    private void Status(string text) => StatusText.Text = text;

    /// <summary>
    /// A 200-character message keeps its first 137 characters plus an ellipsis, 138 characters in
    /// all.
    /// </summary>
    private static string Short(string text) => text.Length <= 140 ? text : text[..137] + "…";
}
