/*
 * Lets the user gather PDFs and JPG/PNG images in an ordered list, by drag and drop or a file
 * dialog, and run one PDF job on them: merge, split, images to one PDF, page numbers, or an open
 * password. The job comes from the combo box through CurrentJob. RefreshPlan uses it to describe
 * the result before anything is written, and Run uses it to call PdfJobs and then reveal the
 * output in the shell. List order matters: merge and image conversion follow it, and the
 * single-file jobs take the first PDF in it.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Belvalio.Core;
using Belvalio.Core.Imaging;
using Belvalio.Core.Pdf;

namespace Belvalio.App.Tools;

public partial class PdfToolView : UserControl
{
    /// <summary>
    /// Path that is revealed after a run; for split it is set to the first page file, or to null
    /// when Split returns no pages, so nothing is revealed.
    /// </summary>
    private string? _lastSaved;
    /// <summary>
    /// Backs the file list. Its order is the processing order, and Add keeps its paths unique
    /// without regard to case.
    /// </summary>
    private readonly ObservableCollection<FilePick> _files = new();

    public PdfToolView()
    {
        InitializeComponent();
        FileList.ItemsSource = _files;
        // The plan is first drawn on Loaded because RefreshPlan returns early until the control is
        // loaded.
        Loaded += (_, _) => RefreshPlan();
    }

    // ==================== 文件 ====================

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops get the copy cursor; any other data is refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // Folders and unsupported files in the drop are filtered out by Add, since File.Exists is
        // false for a directory.
        Add((string[])e.Data.GetData(DataFormats.FileDrop));
    }

    private void AddFiles(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Filter = "PDF 或图片|*.pdf;*.jpg;*.jpeg;*.png"
        };
        if (dialog.ShowDialog() == true) Add(dialog.FileNames);
    }

    private void Clear(object sender, RoutedEventArgs e)
    {
        _files.Clear();
        PlanImage.Source = null;
        RefreshPlan();
        Status("已清空。");
    }

    /// <summary>
    /// Adds each path that exists as a file and is not already listed, compared ignoring case, with
    /// a short label: page count and size for a PDF, or width×height and a 280-pixel-wide thumbnail
    /// for an image. A file whose details fail to read is still added with a plain type label. A
    /// path that is neither .pdf nor openable by ImageJobs is skipped.
    /// </summary>
    private void Add(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            if (!File.Exists(path) || _files.Any(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var pick = new FilePick { Path = path };
            // A PDF is recognised by its extension alone, so a misnamed file reaches PdfJobs and
            // falls into the catch below.
            if (IsPdf(path))
            {
                try
                {
                    pick.Meta = $"{PdfJobs.PageCount(path)} 页  {ImageJobs.PrettySize(new FileInfo(path).Length)}";
                }
                catch
                {
                    pick.Meta = "PDF";
                }
            }
            else if (ImageJobs.CanOpen(path))
            {
                try
                {
                    var facts = ImageJobs.Inspect(path);
                    pick.Meta = $"{facts.Width}×{facts.Height}";
                    pick.Thumb = PreviewBitmap.FromFile(path, 280);
                }
                catch
                {
                    pick.Meta = "图片";
                }
            }
            else continue;
            _files.Add(pick);
        }
        // Selects the first file only when nothing is selected yet, so adding more files never
        // moves an existing selection.
        if (FileList.SelectedItem is null && _files.Count > 0) FileList.SelectedItem = _files[0];
        RefreshPlan();
    }

    private void MoveUp(object sender, RoutedEventArgs e) => Move(-1);

    private void MoveDown(object sender, RoutedEventArgs e) => Move(1);

    /// <summary>
    /// Moves the selected file by delta places and ignores a move past either end or a call with no
    /// selection. Example: with three files and the last one selected, Move(1) gives a target of 3,
    /// which equals Count, so nothing changes.
    /// </summary>
    private void Move(int delta)
    {
        if (FileList.SelectedItem is not FilePick pick) return;
        var index = _files.IndexOf(pick);
        var target = index + delta;
        if (index < 0 || target < 0 || target >= _files.Count) return;
        _files.Move(index, target);
        // Selects the moved file again so that repeated clicks keep moving the same entry.
        FileList.SelectedItem = pick;
        RefreshPlan();
    }

    private void RefreshPlan(object sender, SelectionChangedEventArgs e) => RefreshPlan();

    // ==================== 预览计划 ====================

    private void RefreshPlan()
    {
        // Returns while the control is not loaded or the named elements are not yet set, since
        // selection events can arrive during setup; the Loaded handler draws the plan afterwards.
        if (!IsLoaded || PlanTitle is null) return;
        var job = CurrentJob();
        PasswordBox.Visibility = job == "lock" ? Visibility.Visible : Visibility.Collapsed;
        var pdfs = _files.Where(f => IsPdf(f.Path)).ToList();
        var images = _files.Where(f => ImageJobs.CanOpen(f.Path)).ToList();
        PlanImage.Source = null;

        switch (job)
        {
            case "merge":
            {
                // SafePages counts an unreadable PDF as 0. Example: a.pdf with 3 pages, b.png and
                // c.pdf with 5 pages give 2 PDFs and 8 pages in the order a → c, and b.png is left
                // out of the merge.
                var total = pdfs.Sum(SafePages);
                PlanTitle.Text = pdfs.Count < 2 ? "合并至少要两个 PDF" : $"将合成 1 个 PDF，共 {total} 页";
                PlanBody.Text = pdfs.Count < 2
                    ? "左边按顺序添加 PDF。可用上移下移改顺序。"
                    : "顺序：" + string.Join(" → ", pdfs.Select(f => f.Name)) + "。另存，原文件不动。";
                break;
            }
            case "split":
            {
                // Split, page numbers and lock look only at the first PDF in list order, which is
                // the same file Run picks.
                var one = pdfs.FirstOrDefault();
                PlanTitle.Text = one is null ? "先加一个 PDF" : $"将拆成 {SafePages(one)} 个单页文件";
                PlanBody.Text = one is null
                    ? "拆页只处理左边第一个 PDF。"
                    : "会建一个「原名_拆页」文件夹，原文件不动。";
                break;
            }
            case "images":
            {
                PlanTitle.Text = images.Count == 0 ? "先加图片" : $"将把 {images.Count} 张图按顺序做成 1 个 PDF";
                PlanBody.Text = images.Count == 0
                    ? "支持 JPG / PNG。"
                    : "顺序：" + string.Join(" → ", images.Select(f => f.Name));
                // Shows the first image's thumbnail, which is null if reading it failed in Add.
                if (images.Count > 0) PlanImage.Source = images[0].Thumb;
                break;
            }
            case "pages":
            {
                var one = pdfs.FirstOrDefault();
                PlanTitle.Text = one is null ? "先加一个 PDF" : $"将给 {SafePages(one)} 页加上页码";
                PlanBody.Text = "页码加在右下角，另存一份。";
                break;
            }
            // Any tag other than the four above, including lock, lands here, just as in Run.
            default:
            {
                var one = pdfs.FirstOrDefault();
                PlanTitle.Text = one is null ? "先加一个 PDF" : "将给这份文件设打开密码";
                PlanBody.Text = "密码写在下面。请自己记住，软件不会替你存。另存一份，原文件不动。";
                break;
            }
        }
        Status(_files.Count == 0 ? "把 PDF 或图片拖进来。" : "看清这次会做成什么样，再保存。");
    }

    // ==================== 执行 ====================

    private void Run(object sender, RoutedEventArgs e)
    {
        if (_files.Count == 0)
        {
            Status("先添加文件。");
            return;
        }
        var job = CurrentJob();
        // Run repeats the checks that RefreshPlan makes, because the button can be pressed while
        // the plan shows a warning. Each early return skips the reveal at the end.
        try
        {
            switch (job)
            {
                case "merge":
                {
                    var pdfs = _files.Where(f => IsPdf(f.Path)).Select(f => f.Path).ToList();
                    if (pdfs.Count < 2)
                    {
                        Status("合并至少要两个 PDF。");
                        return;
                    }
                    // The output name is derived from the first PDF in list order.
                    _lastSaved = PdfJobs.Merge(pdfs, OutputLocator.Sibling(pdfs[0], "_合并"));
                    Status("已合并到 " + _lastSaved);
                    break;
                }
                case "split":
                {
                    var source = _files.FirstOrDefault(f => IsPdf(f.Path))?.Path;
                    if (source is null)
                    {
                        Status("先加一个 PDF。");
                        return;
                    }
                    // The page files go into a folder beside the source that carries its name plus
                    // the _拆页 suffix; for example, report.pdf gives a report_拆页 folder next to it.
                    var folder = Path.Combine(
                        Path.GetDirectoryName(source)!,
                        Path.GetFileNameWithoutExtension(source) + "_拆页");
                    var pages = PdfJobs.Split(source, folder);
                    _lastSaved = pages.FirstOrDefault();
                    Status($"已拆成 {pages.Count} 页，在 {folder}");
                    break;
                }
                case "images":
                {
                    var images = _files.Where(f => ImageJobs.CanOpen(f.Path)).Select(f => f.Path).ToList();
                    if (images.Count == 0)
                    {
                        Status("先加图片。");
                        return;
                    }
                    _lastSaved = PdfJobs.ImagesToPdf(images, OutputLocator.Sibling(images[0], "_图转", ".pdf"));
                    Status("已转到 " + _lastSaved);
                    break;
                }
                case "pages":
                {
                    var source = _files.FirstOrDefault(f => IsPdf(f.Path))?.Path;
                    if (source is null)
                    {
                        Status("先加一个 PDF。");
                        return;
                    }
                    _lastSaved = PdfJobs.AddPageNumbers(source, OutputLocator.Sibling(source, "_页码"));
                    Status("已加页码到 " + _lastSaved);
                    break;
                }
                default:
                {
                    var source = _files.FirstOrDefault(f => IsPdf(f.Path))?.Path;
                    if (source is null)
                    {
                        Status("先加一个 PDF。");
                        return;
                    }
                    _lastSaved = PdfJobs.SetPassword(source, OutputLocator.Sibling(source, "_加密"), PasswordBox.Text);
                    Status("已设打开密码。请自己记住。");
                    break;
                }
            }
            // Opens the shell at the new file; for split, that is the first page file.
            if (_lastSaved is not null) ShellReveal.FileOrFolder(_lastSaved);
        }
        catch (Exception ex)
        {
            // Any failure from PdfJobs or the shell ends up here as one status line, shortened by
            // Short.
            Status("没做成：" + Short(ex.Message));
        }
    }

    /// <summary>
    /// Reads the job from the string Tag of the selected combo item; when there is none, merge is
    /// assumed.
    /// </summary>
    private string CurrentJob()
        => JobBox.SelectedItem is ComboBoxItem { Tag: string tag } ? tag : "merge";

    private static bool IsPdf(string path) => path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Page count that never throws: an unreadable PDF counts as 0, so the plan still draws.
    /// </summary>
    private static int SafePages(FilePick item)
    {
        try { return PdfJobs.PageCount(item.Path); } catch { return 0; }
    }

    private void Status(string text) => StatusText.Text = text;

    /// <summary>
    /// Text of up to 140 characters is kept whole; a 200-character message becomes its first 137
    /// characters plus an ellipsis.
    /// </summary>
    private static string Short(string text) => text.Length <= 140 ? text : text[..137] + "…";
}
