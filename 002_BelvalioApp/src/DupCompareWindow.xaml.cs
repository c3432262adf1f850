/*
 * Shows two files from a list side by side in one window, with file details above each side and
 * the content below. Each side is drawn as a bitmap (images and the first PDF page), as text
 * (plain-text types, plus .docx/.xlsx through text extraction), or as a hint panel. Changing
 * either picker reloads both sides and then queues a fit pass that sizes images from the viewport
 * width and one shared zoom factor, and sets the text font size. Scrolling or drag-panning one
 * viewer copies its offset onto the matching viewer on the other side. The shared flags _loading,
 * _fitting, _syncing and _panning make event handlers skip work while the code itself is
 * reloading, laying out or moving offsets.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Belvalio.App.Tools;
using Belvalio.Core.Files;

namespace Belvalio.App;

/// <summary>左右并排对比两个文件的独立窗口。Esc 关闭。</summary>
public partial class DupCompareWindow : Window
{
    /// <summary>
    /// Picker entry. Number is the 1-based position in the constructor's file list, and ToString
    /// gives the "number. name" text the pickers display.
    /// </summary>
    private sealed class PickItem
    {
        public PickItem(int number, string name, string path)
        {
            Number = number;
            Name = name;
            Path = path;
        }

        public int Number { get; }
        public string Name { get; }
        public string Path { get; }

        public override string ToString() => $"{Number}. {Name}";
    }

    /// <summary>
    /// None means neither viewer is shown for that side and the empty hint panel is shown in its
    /// place.
    /// </summary>
    private enum PreviewKind { None, Image, Text }

    private readonly List<PickItem> _picks = new();
    /// <summary>
    /// True while code moves the opposite viewer, so OnScrollChanged does not mirror that move back
    /// to the side it came from.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Makes OnPickChanged return while ReloadBoth is running.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set during FitAndApply so the size-changed and scroll-changed handlers ignore the layout
    /// passes and scrolls it triggers.
    /// </summary>
    private bool _fitting;
    /// <summary>
    /// One zoom factor shared by both sides. SetUserZoom keeps it within 0.4–6.0, and 1.0 means fit
    /// to width.
    /// </summary>
    private double _userZoom = 1.0;
    private PreviewKind _leftKind;
    private PreviewKind _rightKind;
    /// <summary>
    /// Kept so ApplyZoom can resize images from their pixel size. Null whenever that side is not
    /// showing an image.
    /// </summary>
    private BitmapSource? _leftBmp;
    private BitmapSource? _rightBmp;
    private bool _panning;
    /// <summary>
    /// Mouse position and scroll offsets captured at mouse-down. Each move computes its offset from
    /// these, not from the previous move.
    /// </summary>
    private Point _dragOrigin;
    private double _dragScrollX;
    private double _dragScrollY;
    private ScrollViewer? _dragScroll;

    /// <summary>
    /// PDF is not in this set. Classify handles it separately, and it is rendered through
    /// PdfPagePreview.
    /// </summary>
    private static readonly HashSet<string> ImageExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".tif", ".tiff",
    };

    private static readonly HashSet<string> TextExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".csv", ".log", ".md", ".json", ".xml", ".html", ".htm", ".css", ".js",
        ".ts", ".cs", ".py", ".java", ".go", ".rs", ".ini", ".cfg", ".yaml", ".yml", ".toml",
    };

    /// <summary>
    /// Both pickers share one list. With a single file, Math.Min(1, 0) gives index 0, so the same
    /// file is selected on both sides.
    /// </summary>
    public DupCompareWindow(IReadOnlyList<FileEntry> files, string? title = null)
    {
        InitializeComponent();

        TitleText.Text = string.IsNullOrWhiteSpace(title) ? "对比预览" : title;

        for (var i = 0; i < files.Count; i++)
        {
            var item = files[i];
            _picks.Add(new PickItem(i + 1, item.Name, item.FullPath));
        }

        LeftPick.ItemsSource = _picks;
        RightPick.ItemsSource = _picks;
        // These selection changes happen before Loaded, so the IsLoaded check in OnPickChanged
        // ignores them. The first real load comes from the Loaded handler below.
        LeftPick.SelectedIndex = 0;
        RightPick.SelectedIndex = Math.Min(1, files.Count - 1);

        Loaded += (_, _) =>
        {
            ReloadBoth();
            // Queued at Loaded priority so it runs after layout, when the hosts and viewers report
            // real widths.
            Dispatcher.BeginInvoke(new Action(FitAndApply), DispatcherPriority.Loaded);
        };
    }

    private void OnPickChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || !IsLoaded)
            return;
        ReloadBoth();
        Dispatcher.BeginInvoke(new Action(FitAndApply), DispatcherPriority.Loaded);
    }

    private void OnCanvasHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // 只有显示画布宽度变了才重铺，高度变化不重算（避免滚动条上下抽动）。
        if (!IsLoaded || _fitting)
            return;
        // _fitting above keeps this handler from re-entering FitAndApply when that method's own
        // layout passes change the width.
        if (e.WidthChanged)
            FitAndApply();
    }

    private void ReloadBoth()
    {
        // Does nothing unless both pickers hold a PickItem.
        if (LeftPick.SelectedItem is not PickItem left || RightPick.SelectedItem is not PickItem right)
            return;

        _loading = true;
        try
        {
            LeftMeta.Text = BuildMeta(left.Path);
            RightMeta.Text = BuildMeta(right.Path);
            LoadSide(left.Path, true);
            LoadSide(right.Path, false);
            UpdatePanCursor();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Records the side's kind, hides all three panels and drops the old bitmap, then shows exactly
    /// one panel. On any exception the kind becomes None, so ApplyZoom no longer treats this side
    /// as text, and the bitmap stays null.
    /// </summary>
    private void LoadSide(string path, bool isLeft)
    {
        var kind = Classify(path);
        if (isLeft)
            _leftKind = kind;
        else
            _rightKind = kind;

        var imageScroll = isLeft ? LeftScroll : RightScroll;
        var textScroll = isLeft ? LeftTextScroll : RightTextScroll;
        var empty = isLeft ? LeftEmpty : RightEmpty;
        var hint = isLeft ? LeftEmptyHint : RightEmptyHint;
        var image = isLeft ? LeftImage : RightImage;
        var text = isLeft ? LeftText : RightText;

        imageScroll.Visibility = Visibility.Collapsed;
        textScroll.Visibility = Visibility.Collapsed;
        empty.Visibility = Visibility.Collapsed;
        image.Source = null;
        if (isLeft)
            _leftBmp = null;
        else
            _rightBmp = null;

        try
        {
            if (kind == PreviewKind.Image)
            {
                // A PDF renders page 0 with the long edge argument set to 1400, while other images
                // go through PreviewBitmap. A null result becomes an exception so the catch block
                // shows the failure hint.
                var bmp = path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                    ? PdfPagePreview.Render(path, pageIndex: 0, maxLongEdge: 1400)
                    : PreviewBitmap.FromFile(path);
                if (bmp is null)
                    throw new InvalidOperationException("无法渲染");
                if (isLeft)
                    _leftBmp = bmp;
                else
                    _rightBmp = bmp;
                image.Source = bmp;
                imageScroll.Visibility = Visibility.Visible;
            }
            else if (kind == PreviewKind.Text)
            {
                // .docx and .xlsx are read by OfficeTextPreview, and a false return shows a fixed
                // message. Every other text type goes through ReadTextPreview.
                text.Text = path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) ||
                            path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                    ? OfficeTextPreview.TryRead(path, out var officeText) ? officeText : "读不出 Office 文本。"
                    : ReadTextPreview(path);
                textScroll.Visibility = Visibility.Visible;
            }
            else
            {
                empty.Visibility = Visibility.Visible;
                hint.Text = HintFor(path);
            }
        }
        catch (Exception ex)
        {
            empty.Visibility = Visibility.Visible;
            // Short caps the exception message at 120 characters.
            hint.Text = "预览失败：" + Short(ex.Message) + "\n上方仍显示文件详情。";
            if (isLeft)
                _leftKind = PreviewKind.None;
            else
                _rightKind = PreviewKind.None;
        }
    }

    /// <summary>图片预览不了时给人看的话。绝大多数不是故障，是工具不支持这类文件。</summary>
    private static string HintFor(string path)
    {
        // Reached only for files that Classify put in None. The extension is lowercased before it
        // is matched.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".zip" or ".rar" or ".7z" => "压缩包不支持内容预览，上方已列出文件详情。",
            ".ppt" or ".pptx" => "演示文稿暂不支持排版预览，上方已列出文件详情。",
            ".doc" => "旧版 Word（.doc）暂不支持，请另存为 .docx 或 PDF。",
            ".xls" => "旧版 Excel（.xls）暂不支持，请另存为 .xlsx 或 PDF。",
            _ => "此类型不支持内容预览，上方已列出文件详情。",
        };
    }

    /// <summary>
    /// Checks run in this order: PDF, image set, text set, then .docx/.xlsx. A path with no
    /// extension gets an empty string here and returns None.
    /// </summary>
    private static PreviewKind Classify(string path)
    {
        var ext = Path.GetExtension(path);
        if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return PreviewKind.Image;
        if (ImageExt.Contains(ext))
            return PreviewKind.Image;
        if (TextExt.Contains(ext))
            return PreviewKind.Text;
        if (ext.Equals(".docx", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            return PreviewKind.Text;
        return PreviewKind.None;
    }

    private static string ReadTextPreview(string path)
    {
        var info = new FileInfo(path);
        // The limit is in bytes, not lines. A file over 2,000,000 bytes shows a notice followed by
        // its first 2000 lines, and smaller files are read whole.
        if (info.Length > 2_000_000)
            return "文件较大，仅显示前 2000 行。\n\n" + ReadHead(path, 2000);
        return File.ReadAllText(path, DetectEncoding(path));
    }

    private static string ReadHead(string path, int lines)
    {
        using var reader = new StreamReader(path, DetectEncoding(path));
        var sb = new StringBuilder();
        // Stops at the line limit or end of file. AppendLine re-terminates every line, so the
        // original line endings are not kept.
        for (var i = 0; i < lines && !reader.EndOfStream; i++)
            sb.AppendLine(reader.ReadLine());
        return sb.ToString();
    }

    /// <summary>
    /// Recognises only the UTF-8 BOM (EF BB BF) and the UTF-16 little-endian BOM (FF FE). Anything
    /// else is decoded as UTF-8. The file is opened here separately from the later read.
    /// </summary>
    private static Encoding DetectEncoding(string path)
    {
        using var fs = File.OpenRead(path);
        var bom = new byte[3];
        var read = fs.Read(bom, 0, 3);
        if (read >= 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF)
            return new UTF8Encoding(true);
        if (read >= 2 && bom[0] == 0xFF && bom[1] == 0xFE)
            return Encoding.Unicode;
        return new UTF8Encoding(false);
    }

    private static string BuildMeta(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
                return "文件不存在：" + path;

            // The FileEntry is built only to reuse its SizeLabel formatting.
            var entry = new FileEntry
            {
                FullPath = info.FullName,
                Root = info.DirectoryName ?? "",
                Size = info.Length,
                LastWrite = info.LastWriteTime,
            };

            var lines = new List<string>
            {
                "名称：" + info.Name,
                "路径：" + info.FullName,
                "大小：" + entry.SizeLabel + "（" + info.Length.ToString("N0") + " 字节）",
                "类型：" + (string.IsNullOrEmpty(info.Extension) ? "无扩展名" : info.Extension),
                "修改：" + info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"),
                "创建：" + info.CreationTime.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            return string.Join("\n", lines);
        }
        catch (Exception ex)
        {
            // Errors come back as header text instead of being thrown, so a missing or unreadable
            // file still fills the details area.
            return "读详情失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Applies zoom twice with a layout pass in between. The first sizing can show or hide a
    /// vertical scrollbar and change ViewportWidth, and the second pass resizes images to the
    /// settled width. Both image viewers then return to the top-left.
    /// </summary>
    private void FitAndApply()
    {
        _fitting = true;
        try
        {
            ApplyZoom();
            LeftScroll.UpdateLayout();
            RightScroll.UpdateLayout();
            ApplyZoom();
            LeftScroll.ScrollToHome();
            RightScroll.ScrollToHome();
        }
        finally
        {
            _fitting = false;
        }
    }

    private void ApplyZoom()
    {
        // Shows the fit label when the zoom is within 0.02 of 1.0, and a rounded percentage
        // otherwise, so 1.2 × 1.2 = 1.44 shows "144%".
        ZoomLabel.Text = Math.Abs(_userZoom - 1.0) < 0.02 ? "适应宽" : ((int)Math.Round(_userZoom * 100)).ToString() + "%";

        ApplyImageSide(LeftScroll, LeftImage, _leftBmp, LeftCanvasHost.ActualWidth);
        ApplyImageSide(RightScroll, RightImage, _rightBmp, RightCanvasHost.ActualWidth);

        if (_leftKind == PreviewKind.Text || _rightKind == PreviewKind.Text)
        {
            // Zoom 0.4 gives 5.2, clamped up to 10. Zoom 6 gives 78, clamped down to 42.
            var fontSize = Math.Clamp(13.0 * _userZoom, 10.0, 42.0);
            LeftText.FontSize = fontSize;
            RightText.FontSize = fontSize;
        }

        UpdatePanCursor();
    }

    private void ApplyImageSide(ScrollViewer scroll, Image image, BitmapSource? bmp, double hostWidth)
    {
        if (bmp is null || scroll.Visibility != Visibility.Visible)
            return;

        scroll.UpdateLayout();
        // Uses the measured ViewportWidth once it exceeds 8. Otherwise it takes the host width
        // minus 2, with a minimum of 80.
        var viewport = scroll.ViewportWidth > 8 ? scroll.ViewportWidth : Math.Max(80, hostWidth - 2);

        // Any zoom at or below 1.001, including 0.4–1.0, draws images at fit width, so zooming out
        // below 1 shrinks only text. Example: viewport 600.7 and a 1200×1600 bitmap give w = 598,
        // scale ≈ 0.498 and height ≈ 797.3.
        if (_userZoom <= 1.001)
        {
            scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            var w = Math.Max(1, Math.Floor(viewport) - 2);
            var scale = w / Math.Max(1, bmp.PixelWidth);
            image.Width = w;
            image.Height = Math.Max(1, bmp.PixelHeight * scale);
        }
        else
        {
            // Above fit, the width is the viewport times the zoom, so 600 × 1.44 = 864, and a
            // horizontal scrollbar appears when needed. Height keeps the bitmap's pixel aspect
            // ratio.
            scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            var w = Math.Max(1, viewport * _userZoom);
            var scale = w / Math.Max(1, bmp.PixelWidth);
            image.Width = w;
            image.Height = Math.Max(1, bmp.PixelHeight * scale);
        }

        image.Source = bmp;
        scroll.UpdateLayout();
    }

    /// <summary>能往哪边拖就显示抓手，边都到底就普通箭头。</summary>
    private void UpdatePanCursor()
    {
        // Only one of a side's two viewers is visible, so whichever one is visible decides the
        // cursor on the image viewer.
        var leftCan = CanPan(LeftScroll) || CanPan(LeftTextScroll);
        var rightCan = CanPan(RightScroll) || CanPan(RightTextScroll);
        LeftScroll.Cursor = leftCan ? Cursors.Hand : Cursors.Arrow;
        RightScroll.Cursor = rightCan ? Cursors.Hand : Cursors.Arrow;
        LeftTextScroll.Cursor = CanPan(LeftTextScroll) ? Cursors.Hand : Cursors.Arrow;
        RightTextScroll.Cursor = CanPan(RightTextScroll) ? Cursors.Hand : Cursors.Arrow;
    }

    private static bool CanPan(ScrollViewer scroll)
    {
        if (scroll is null || scroll.Visibility != Visibility.Visible)
            return false;
        // Forces layout so the scrollable extents are current before the check. Extents of 1 pixel
        // or less count as not scrollable.
        scroll.UpdateLayout();
        return scroll.ScrollableWidth > 1 || scroll.ScrollableHeight > 1;
    }

    /// <summary>哪边先滚，另一边就跟。</summary>
    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_syncing || _fitting || _panning)
            return;
        // Ignores ScrollChanged events whose offsets did not move, such as those raised when only
        // the extent or viewport size changes.
        if (Math.Abs(e.VerticalChange) < 0.01 && Math.Abs(e.HorizontalChange) < 0.01)
            return;
        _syncing = true;
        try
        {
            // Image viewers pair only with image viewers and text viewers only with text viewers.
            if (sender == LeftScroll)
                SyncScroll(LeftScroll, RightScroll);
            else if (sender == RightScroll)
                SyncScroll(RightScroll, LeftScroll);
            else if (sender == LeftTextScroll)
                SyncScroll(LeftTextScroll, RightTextScroll);
            else if (sender == RightTextScroll)
                SyncScroll(RightTextScroll, LeftTextScroll);
        }
        finally
        {
            _syncing = false;
            UpdatePanCursor();
        }
    }

    private static void SyncScroll(ScrollViewer from, ScrollViewer to)
    {
        if (to.Visibility != Visibility.Visible)
            return;

        // Example: a source at 300 of 1200 is at 0.25, so a target with 800 scrollable moves to
        // 200. If either side cannot scroll vertically, the raw offset is copied instead.
        if (from.ScrollableHeight > 1 && to.ScrollableHeight > 1)
        {
            // 两边都能上下滚时按比例跟。
            to.ScrollToVerticalOffset(from.VerticalOffset / from.ScrollableHeight * to.ScrollableHeight);
        }
        else
        {
            to.ScrollToVerticalOffset(from.VerticalOffset);
        }

        // If only the source lacks horizontal scroll, the target's horizontal offset is left
        // unchanged.
        if (from.ScrollableWidth > 1 && to.ScrollableWidth > 1)
            to.ScrollToHorizontalOffset(from.HorizontalOffset / from.ScrollableWidth * to.ScrollableWidth);
        else if (to.ScrollableWidth <= 1)
            to.ScrollToHorizontalOffset(0);
    }

    private void OnPanDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ScrollViewer scroll)
            return;
        // 横竖滚动条的滑块、上下箭头，自己处理别跟抓手抢
        if (e.OriginalSource is System.Windows.Controls.Primitives.Thumb or System.Windows.Controls.Primitives.RepeatButton)
            return;
        // Starts a drag only when the viewer can actually scroll. Capturing the mouse keeps move
        // events arriving even outside the viewer.
        if (!CanPan(scroll))
            return;

        _dragScroll = scroll;
        _dragOrigin = e.GetPosition(scroll);
        _dragScrollX = scroll.HorizontalOffset;
        _dragScrollY = scroll.VerticalOffset;
        _panning = true;
        scroll.CaptureMouse();
        scroll.Cursor = Cursors.SizeAll;
        e.Handled = true;
    }

    private void OnPanMove(object sender, MouseEventArgs e)
    {
        if (!_panning || _dragScroll is null || e.LeftButton != MouseButtonState.Pressed)
            return;

        var p = e.GetPosition(_dragScroll);
        // The offset moves opposite to the mouse. Dragging 50 px to the right gives dx = −50, so
        // the start offset decreases and the content follows the pointer.
        var dx = _dragOrigin.X - p.X;
        var dy = _dragOrigin.Y - p.Y;

        // Stops OnScrollChanged from syncing again. The paired viewer is synced directly below.
        _syncing = true;
        try
        {
            if (_dragScroll.ScrollableWidth > 1)
                _dragScroll.ScrollToHorizontalOffset(_dragScrollX + dx);
            if (_dragScroll.ScrollableHeight > 1)
                _dragScroll.ScrollToVerticalOffset(_dragScrollY + dy);
            var pair = PairOf(_dragScroll);
            if (pair is not null)
                SyncScroll(_dragScroll, pair);
        }
        finally
        {
            _syncing = false;
        }
    }

    private void OnPanUp(object sender, MouseButtonEventArgs e)
    {
        // Ends the drag on button release.
        EndPan();
    }

    private void OnPanLost(object sender, MouseEventArgs e)
    {
        // Also ends the drag when mouse capture is lost.
        EndPan();
    }

    private void EndPan()
    {
        if (!_panning)
            return;
        // Cleared before the capture is released, so the LostMouseCapture that follows finds
        // _panning false and returns.
        _panning = false;
        _dragScroll?.ReleaseMouseCapture();
        _dragScroll = null;
        UpdatePanCursor();
    }

    /// <summary>
    /// Returns the same-kind viewer on the other side, or null for any other viewer.
    /// </summary>
    private ScrollViewer? PairOf(ScrollViewer scroll)
    {
        if (scroll == LeftScroll)
            return RightScroll;
        if (scroll == RightScroll)
            return LeftScroll;
        if (scroll == LeftTextScroll)
            return RightTextScroll;
        if (scroll == RightTextScroll)
            return LeftTextScroll;
        return null;
    }

    /// <summary>
    /// Each click multiplies or divides the zoom by 1.2, and the fit button resets it to 1.0.
    /// </summary>
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => SetUserZoom(_userZoom * 1.2);

    private void ZoomOut_Click(object sender, RoutedEventArgs e) => SetUserZoom(_userZoom / 1.2);

    private void ZoomFit_Click(object sender, RoutedEventArgs e) => SetUserZoom(1.0);

    private void SetUserZoom(double value)
    {
        // Example: 5.5 × 1.2 = 6.6 is clamped to 6.0. Unlike FitAndApply, this keeps the current
        // scroll positions.
        _userZoom = Math.Clamp(value, 0.4, 6.0);
        ApplyZoom();
    }

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Responds only to Ctrl alone, so Ctrl+Shift+wheel falls through. Marking the event
        // handled stops the wheel from also scrolling.
        if (Keyboard.Modifiers != ModifierKeys.Control)
            return;
        SetUserZoom(e.Delta > 0 ? _userZoom * 1.12 : _userZoom / 1.12);
        e.Handled = true;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            return;
        }

        if (e.Key == Key.F11)
        {
            ToggleFull_Click(sender, e);
            e.Handled = true;
            return;
        }

        if (Keyboard.Modifiers != ModifierKeys.Control)
            return;

        // Keyboard zoom steps by 1.15, which differs from the button step of 1.2 and the wheel
        // step of 1.12.
        if (e.Key is Key.OemPlus or Key.Add)
        {
            SetUserZoom(_userZoom * 1.15);
            e.Handled = true;
        }
        else if (e.Key is Key.OemMinus or Key.Subtract)
        {
            SetUserZoom(_userZoom / 1.15);
            e.Handled = true;
        }
        else if (e.Key is Key.D0 or Key.NumPad0)
        {
            SetUserZoom(1.0);
            e.Handled = true;
        }
    }

    private void ToggleFull_Click(object sender, RoutedEventArgs e)
    {
        // WindowStyle None is treated as full screen. Both branches maximize, so leaving full
        // screen keeps the window maximized with a border.
        if (WindowStyle == WindowStyle.None)
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            WindowState = WindowState.Maximized;
            ResizeMode = ResizeMode.CanResize;
            FullBtn.Content = "全屏";
        }
        else
        {
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            ResizeMode = ResizeMode.NoResize;
            FullBtn.Content = "退出全屏";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Text over 120 characters keeps its first 117 characters plus an ellipsis.
    /// </summary>
    private static string Short(string text) => text.Length <= 120 ? text : text[..117] + "…";
}
