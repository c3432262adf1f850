/*
 * Lets the user list images, view the selected one, try a repair on it with RepairJobs (background
 * cut-out or upscaling, chosen by the combo tag), and then save one image or all of them as new
 * files beside the originals. Selecting a file shows its decoded original on Stage, and
 * MakePreview writes a trial result to a fixed temporary file and shows it next to that original.
 * _previewPath is cleared whenever the selection or the job changes, and _before whenever the
 * selection changes. Each preview and save first waits for ComponentGate to approve the repair
 * component and stops if it does not.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Belvalio.Core;
using Belvalio.Core.Components;
using Belvalio.Core.Imaging;
using Belvalio.Core.Vision;

namespace Belvalio.App.Tools;

public partial class RepairToolView : UserControl
{
    private string? _previewPath;
    private string? _lastSaved;
    /// <summary>
    /// Decoded original of the selected image, up to 1400 pixels wide, reused when the job changes
    /// or a preview finishes.
    /// </summary>
    private System.Windows.Media.Imaging.BitmapImage? _before;
    private readonly ObservableCollection<FilePick> _files = new();

    public RepairToolView()
    {
        InitializeComponent();
        FileList.ItemsSource = _files;
        Stage.SetEmpty("把要修的图拖进来", "先生成预览，看清变清晰或抠背景的效果，再另存。");
    }

    // ==================== 文件 ====================

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // Drops are filtered to openable images here, and Add checks again so that dialog picks
        // follow the same rule.
        Add(((string[])e.Data.GetData(DataFormats.FileDrop)).Where(ImageJobs.CanOpen));
    }

    private void AddFiles(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Filter = "图片|*.jpg;*.jpeg;*.png;*.webp;*.bmp"
        };
        if (dialog.ShowDialog() == true) Add(dialog.FileNames);
    }

    private void Clear(object sender, RoutedEventArgs e)
    {
        _files.Clear();
        _previewPath = null;
        _before = null;
        Stage.SetEmpty("把要修的图拖进来", "先生成预览，看清变清晰或抠背景的效果，再另存。");
        Status("已清空。");
    }

    /// <summary>
    /// Adds images that ImageJobs can open and that are not already listed, compared ignoring case.
    /// An image whose details cannot be read is still listed, with an empty label.
    /// </summary>
    private void Add(IEnumerable<string> paths)
    {
        FilePick? select = null;
        foreach (var path in paths)
        {
            if (!ImageJobs.CanOpen(path) || _files.Any(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            var pick = new FilePick { Path = path };
            try
            {
                var facts = ImageJobs.Inspect(path);
                pick.Meta = $"{facts.Width}×{facts.Height}";
                pick.Thumb = PreviewBitmap.FromFile(path, 280);
            }
            catch
            {
                pick.Meta = "";
            }
            _files.Add(pick);
            // Remembers the first newly added file; it is selected only if nothing was selected
            // before.
            select ??= pick;
        }
        if (select is not null && FileList.SelectedItem is null) FileList.SelectedItem = select;
        Status($"已选 {_files.Count} 张。");
    }

    private void OnSelect(object sender, SelectionChangedEventArgs e)
    {
        // Every selection change drops the old original and preview first, so a failed load below
        // leaves neither of them behind.
        _previewPath = null;
        _before = null;
        if (FileList.SelectedItem is not FilePick pick)
        {
            Stage.SetEmpty("把要修的图拖进来", "先生成预览，看清效果再保存。");
            return;
        }
        try
        {
            _before = PreviewBitmap.FromFile(pick.Path, decodeWidth: 1400);
            var facts = ImageJobs.Inspect(pick.Path);
            Stage.ShowBeforeOnly(
                _before,
                $"{facts.Width}×{facts.Height}  {ImageJobs.PrettySize(facts.Bytes)}",
                "点下面「生成预览」，右边会出现处理后的样子。");
            Status("这是原图。生成预览后才能对比。");
        }
        catch (Exception ex)
        {
            Status("读不出这张图：" + Short(ex.Message));
        }
    }

    private void OnJobChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped before load, because the combo box's initial selection can raise this event
        // during setup.
        if (!IsLoaded) return;
        _previewPath = null;
        if (_before is not null) Stage.ShowBeforeOnly(_before, "做法已切换。", "做法变了，请重新生成预览。");
    }

    // ==================== 预览 ====================

    private async void MakePreview(object sender, RoutedEventArgs e)
    {
        if (FileList.SelectedItem is not FilePick pick)
        {
            Status("先点左边选一张。");
            return;
        }
        var owner = Window.GetWindow(this);
        // Nothing runs until ComponentGate confirms the repair component for the owning window; a
        // control that is not in a window stops here as well.
        if (owner is null || !await ComponentGate.EnsureAsync(owner, ComponentIds.Repair)) return;

        var job = CurrentJob();
        try
        {
            Status("正在生成预览，电脑会忙一会儿…");
            AppPaths.Ensure();
            // A cut-out preview is a PNG and an upscale preview is a JPG. Both reuse one fixed
            // name, so each run replaces the previous one.
            var dest = Path.Combine(AppPaths.ComponentTemp, job == "cutbg" ? "repair-preview.png" : "repair-preview.jpg");
            await Task.Run(() =>
            {
                // The old preview is deleted first, so that if the job writes nothing, the
                // File.Exists check below reports it instead of showing a stale picture.
                if (File.Exists(dest)) File.Delete(dest);
                if (job == "cutbg") RepairJobs.CutBackground(pick.Path, dest);
                else RepairJobs.Upscale(pick.Path, dest);
            });
            // A picture chosen while the job ran has its own stage now; this result belongs to
            // the old one.
            if (FileList.SelectedItem != pick) return;
            if (!File.Exists(dest))
            {
                Status("预览没有生成出来。");
                return;
            }
            _previewPath = dest;
            // Reloads the original if the selection handler could not load it.
            _before ??= PreviewBitmap.FromFile(pick.Path, decodeWidth: 1400);
            Stage.ShowPair(_before, PreviewBitmap.FromFile(dest, decodeWidth: 1400),
                job == "cutbg" ? "右边是抠掉背景后的样子，还没保存。" : "右边是变清晰后的样子，还没保存。");
            Status("看准右边再保存。原图不会被改。");
        }
        catch (Exception ex)
        {
            Status("预览没做成：" + Short(ex.Message));
        }
    }

    // ==================== 保存 ====================

    private async void SaveOne(object sender, RoutedEventArgs e)
    {
        if (FileList.SelectedItem is not FilePick pick)
        {
            Status("先选一张。");
            return;
        }
        var owner = Window.GetWindow(this);
        if (owner is null || !await ComponentGate.EnsureAsync(owner, ComponentIds.Repair)) return;
        try
        {
            var saved = await WriteOne(pick.Path, CurrentJob());
            _lastSaved = saved;
            Status("已另存 " + Path.GetFileName(saved));
            ShellReveal.FileOrFolder(saved);
        }
        catch (Exception ex)
        {
            Status("保存中断：" + Short(ex.Message));
        }
    }

    private async void SaveAll(object sender, RoutedEventArgs e)
    {
        if (_files.Count == 0)
        {
            Status("先添加图片。");
            return;
        }
        var owner = Window.GetWindow(this);
        if (owner is null || !await ComponentGate.EnsureAsync(owner, ComponentIds.Repair)) return;

        var job = CurrentJob();
        var ok = 0;
        try
        {
            // Works on a copy of the list, so files added or cleared during the awaits do not
            // break the loop; images are saved one at a time in list order.
            foreach (var pick in _files.ToList())
            {
                Status($"正在保存 {ok + 1} / {_files.Count}");
                var saved = await WriteOne(pick.Path, job);
                _lastSaved = saved;
                ok++;
            }
            Status($"已另存 {ok} 张，原图还在。");
        }
        catch (Exception ex)
        {
            // The first failure stops the batch, and files saved earlier stay saved. Example: with
            // five files, if the third one throws, ok is 2 and the message names file 3.
            Status($"保存到第 {ok + 1} 张中断：" + Short(ex.Message));
        }
    }

    /// <summary>
    /// Runs the job off the UI thread and returns the path that RepairJobs reports. Cut-out output
    /// is forced to .png with the _抠底 suffix, and upscale output gets the _清晰 suffix.
    /// </summary>
    private static Task<string> WriteOne(string source, string job) => Task.Run(() =>
    {
        return job == "cutbg"
            ? RepairJobs.CutBackground(source, OutputLocator.Sibling(source, "_抠底", ".png"))
            : RepairJobs.Upscale(source, OutputLocator.Sibling(source, "_清晰"));
    });

    /// <summary>
    /// Without a selected item that carries a string Tag, upscaling is assumed.
    /// </summary>
    private string CurrentJob()
        => JobBox.SelectedItem is ComboBoxItem { Tag: string tag } ? tag : "upscale";

    private void Status(string text) => StatusText.Text = text;

    private static string Short(string text) => text.Length <= 140 ? text : text[..137] + "…";
}
