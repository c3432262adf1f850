/*
 * Searches a chosen folder on a background task and streams matches into a bound list. RunSearch
 * validates the input and makes sure the optional components are ready. It then bumps a generation
 * counter, clears the list and awaits Search on Task.Run. Search checks file names, then document
 * text in parallel, then image text and detected objects as two concurrent parallel loops. Every
 * hit and progress line goes through a per-run HitBuffer, which batches them and marshals them to
 * the dispatcher only while its generation still matches the view's. AddHit merges hits by path,
 * so each file appears once.
 */
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Docnet.Core;
using Docnet.Core.Models;
using Microsoft.Win32;
using Belvalio.Core.Components;
using Belvalio.Core.Files;
using Belvalio.Core.Vision;
using ImgMedia = System.Windows.Media.Imaging;

namespace Belvalio.App.Tools;
public partial class SearchToolView : UserControl
{
    /// <summary>
    /// Static, so PDF reading is serialized across parallel document workers and across overlapping
    /// runs and views.
    /// </summary>
    private static readonly object PdfGate = new();
    private readonly ObservableCollection<SearchHit> _hits = new();
    /// <summary>
    /// Case-insensitive index from path to hit, so a file matched by several criteria gets one row
    /// with all its reasons; it is cleared together with _hits.
    /// </summary>
    private readonly Dictionary<string, SearchHit> _byPath = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _cts;
    private string _folder = "";
    /// <summary>
    /// Counts thumbnails decoded in the current run; AddHit stops making them after 80.
    /// </summary>
    private int _thumbs;
    // 每轮搜索换一个号；后台的小批量不能再排队碰刚清空的列表。
    private int _generation;
    // 避免每条命中各排一个「已复制」回调。
    private SearchHit? _copiedHit;

    public SearchToolView()
    {
        InitializeComponent();
        HitList.ItemsSource = _hits;
    }

    private void PickFolder(object sender, RoutedEventArgs e)
    {
        var d = new OpenFolderDialog { Title = "在哪个文件夹里找" };
        if (d.ShowDialog() != true) return;
        _folder = d.FolderName;
        FolderLabel.Text = _folder;
        FolderLabel.Foreground = FindResource("Ink") as System.Windows.Media.Brush
            ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEE, 0xF3, 0xFB));
    }

    private void OnQueryKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) RunSearch(sender, e);
    }

    /// <summary>
    /// Only cancels the token; the catch and finally blocks in RunSearch then report the stop and
    /// restore the buttons.
    /// </summary>
    private void StopSearch(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private async void RunSearch(object sender, RoutedEventArgs e)
    {
        var query = QueryBox.Text.Trim();
        if (query.Length == 0)
        {
            Status("先写下要找的词。");
            return;
        }
        if (!Directory.Exists(_folder))
        {
            Status("先选择文件夹。");
            return;
        }

        var byName = ByName.IsChecked == true;
        var byContent = ByContent.IsChecked == true;
        var byText = ByText.IsChecked == true;
        var byObject = ByObject.IsChecked == true;
        if (!byName && !byContent && !byText && !byObject)
        {
            Status("至少勾一种：文件内容、图片内容、图片中的物体，或文件名。");
            return;
        }

        // The component checks need an owner window; without one, image text and object search are
        // simply turned off.
        var owner = Window.GetWindow(this);
        // 组件齐了之后才真正开始，检查时用户不会以为已经在搜了。
        if (byText && (owner == null || !await ComponentGate.EnsureAsync(owner, ComponentIds.Ocr)))
            byText = false;
        if (byObject && (owner == null || !await ComponentGate.EnsureAsync(owner, ComponentIds.Detect)))
            byObject = false;
        // Rechecked because the component checks may have removed the only chosen modes, for
        // example when only image text was ticked and OCR is unavailable.
        if (!byName && !byContent && !byText && !byObject)
        {
            Status("识字或搜物体的组件没有准备好，这次没法继续。");
            return;
        }

        // The previous run is cancelled before the generation is bumped, so its workers stop and
        // any batches it still queues are dropped once they see the new number.
        _cts?.Cancel();
        var generation = Interlocked.Increment(ref _generation);
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _hits.Clear();
        _byPath.Clear();
        _copiedHit = null;
        _thumbs = 0;
        EmptyHint.Visibility = Visibility.Visible;
        EmptyHint.Text = "正在查找…";
        HitList.Visibility = Visibility.Collapsed;
        SetBusy(true);

        // These values are captured on the UI thread because the background search must not read
        // controls or the mutable _folder.
        var folder = _folder;
        var subdirs = IncludeSubdirs.IsChecked == true;
        var note = "";
        try
        {
            // The note returned by Search, such as an unknown object name, is put in front of the
            // final count message.
            note = await Task.Run(() => Search(folder, subdirs, query, byName, byContent, byText, byObject, token, generation), token);
            // A newer run already owns the status and the list, so this one leaves them alone.
            if (generation != Volatile.Read(ref _generation)) return;
            if (!token.IsCancellationRequested)
            {
                var tail = _hits.Count == 0 ? "没有找到。可以换个词，或再勾上图片内容。" : $"找到 {_hits.Count} 个。";
                Status(string.IsNullOrEmpty(note) ? tail : note + tail);
            }
        }
        catch (OperationCanceledException)
        {
            if (generation == Volatile.Read(ref _generation)) Status($"已停止。目前 {_hits.Count} 个。");
        }
        catch (Exception ex)
        {
            if (generation == Volatile.Read(ref _generation)) Status("搜索失败：" + Short(ex.Message));
        }
        finally
        {
            // Only the current run may clear the busy state; a superseded run finishing late would
            // otherwise re-enable the buttons in the middle of the new search.
            if (generation == Volatile.Read(ref _generation))
            {
                SetBusy(false);
                if (_hits.Count == 0)
                {
                    HitList.Visibility = Visibility.Collapsed;
                    EmptyHint.Visibility = Visibility.Visible;
                    EmptyHint.Text = token.IsCancellationRequested ? "已经停了，还没有命中。" : "这个范围里没有符合的结果。";
                }
            }
        }
    }

    private string Search(string folder, bool subdirs, string query, bool byName, bool byContent, bool byText, bool byObject, CancellationToken token, int generation)
    {
        // The buffer is stamped with this run's generation so its output is discarded once a newer
        // run starts.
        var buffer = new HitBuffer(this, generation);
        var note = "";
        var files = FolderWalk.Files(folder, subdirs);
        var images = files.Where(IsImage).ToList();
        var docs = files.Where(IsDocument).ToList();
        // PostStatusNow waits on the dispatcher, so the file counts are shown before any phase
        // begins.
        buffer.PostStatusNow($"共 {files.Count} 个文件，其中可搜正文 {docs.Count} 个，图片 {images.Count} 张。");

        // The name check goes over every listed file, not only the documents and images.
        if (byName)
        {
            foreach (var path in files)
            {
                token.ThrowIfCancellationRequested();
                if (SearchText.Hits(Path.GetFileName(path), query)) buffer.Post(path, "文件名 · 包含「" + query + "」");
            }
            // Each phase flushes so its hits reach the list before the slower phase after it
            // starts.
            buffer.Flush();
        }

        if (byContent && docs.Count > 0)
        {
            var done = 0;
            // The parallelism is capped by the document count, the core count and 8: for example,
            // 3 documents on 16 cores gives 3 workers.
            var dop = Math.Min(docs.Count, Math.Min(Environment.ProcessorCount, 8));
            Parallel.ForEach(docs, new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = dop }, file =>
            {
                token.ThrowIfCancellationRequested();
                var n = Interlocked.Increment(ref done);
                // Throttled inside HitBuffer to about one status update every 200 ms.
                buffer.PostStatus($"正在看文件内容 {n} / {docs.Count}");
                var content = ReadDocument(file, query, token);
                if (!SearchText.Hits(content, query)) return;
                buffer.Post(file, "文件内容 · " + SearchText.Snippet(content, query, 28));
            });
            buffer.Flush();
        }

        IReadOnlyList<string>? labels = null;
        HashSet<int>? classes = null;
        if (byObject)
        {
            labels = DetectJobs.Labels();
            var matched = DetectJobs.MatchClasses(labels, query);
            // When no detection class matches the query, object search is dropped and the note
            // explains why; the image phase may then be skipped entirely.
            if (matched.Count == 0)
            {
                byObject = false;
                note = "常见物体里没有「" + query + "」。";
            }
            else
            {
                classes = matched.ToHashSet();
            }
        }

        if (images.Count > 0 && (byText || byObject))
        {
            var cores = Math.Max(1, Environment.ProcessorCount);
            // OCR 每个线程各开私有会话，识字和物体识别同时进行时分摊处理器。
            var ocrDop = Math.Min(images.Count, byObject ? Math.Min(4, Math.Max(1, cores / 2)) : Math.Min(4, cores));
            // Object search gets the cores OCR leaves, with a floor of one. With 8 cores and both
            // modes, OCR takes min(4, 8/2)=4 and detection min(8, 8-4)=4. With object search
            // alone, detection may take up to 8.
            var detDop = Math.Min(images.Count, byText ? Math.Max(1, Math.Min(8, cores - ocrDop)) : Math.Min(8, cores));
            var tasks = new List<Task>();
            // Separate tasks let the text loop and the object loop run at the same time over the
            // same images.
            if (byText) tasks.Add(Task.Run(() => SearchImageText(images, query, token, buffer, ocrDop), token));
            if (byObject && labels != null && classes != null)
                tasks.Add(Task.Run(() => SearchImageObjects(images, labels, classes, token, buffer, detDop), token));
            WaitSearch(tasks, token);
            buffer.Flush();
        }
        return note;
    }

    // 图片挨张识读成本最高：并行开各开一个识字会话，界面不再按张卡一下。
    private static void SearchImageText(List<string> images, string query, CancellationToken token, HitBuffer buffer, int dop)
    {
        buffer.PostStatusNow("正在准备识字…");
        // trackAllValues lets the finally block dispose every worker thread's session, not just
        // the calling thread's.
        using var local = new ThreadLocal<OcrSession>(() => new OcrSession(), trackAllValues: true);
        try
        {
            var done = 0;
            Parallel.ForEach(images, new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = Math.Max(1, dop) }, image =>
            {
                token.ThrowIfCancellationRequested();
                var n = Interlocked.Increment(ref done);
                buffer.PostStatus($"正在看图片内容 {n} / {images.Count}");
                try
                {
                    var text = local.Value!.ReadForSearch(image);
                    if (!SearchText.Hits(text, query)) return;
                    buffer.Post(image, "图片内容 · " + SearchText.Snippet(text, query, 28));
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so it stops the loop instead of being swallowed as
                    // a bad image.
                    throw;
                }
                catch
                {
                    // 损坏或不支持的图照常跳过。
                }
            });
        }
        finally
        {
            foreach (var session in local.Values) session?.Dispose();
        }
    }

    private static void SearchImageObjects(List<string> images, IReadOnlyList<string> labels, HashSet<int> classes, CancellationToken token, HitBuffer buffer, int dop)
    {
        buffer.PostStatusNow("正在准备物体识别…");
        // Unlike OCR, one detection session is shared by all parallel workers.
        using var detect = new DetectJobs.Session();
        var done = 0;
        Parallel.ForEach(images, new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = Math.Max(1, dop) }, image =>
        {
            token.ThrowIfCancellationRequested();
            var n = Interlocked.Increment(ref done);
            buffer.PostStatus($"正在看图片中的物体 {n} / {images.Count}");
            // Failures on a single image, other than cancellation, are swallowed so one bad file
            // does not stop the scan.
            try
            {
                var found = detect.Scan(image, labels, classes, 0.5f);
                // The names found are joined into a single reason line for this image.
                if (found.Count > 0)
                    buffer.Post(image, "图片中的物体 · " + string.Join("、", found));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
        });
    }

    private static void WaitSearch(List<Task> tasks, CancellationToken token)
    {
        if (tasks.Count == 0) return;
        // 用户取消时一律按取消处理，不当作搜索失败。
        try
        {
            // With the token passed, WaitAll throws OperationCanceledException as soon as the user
            // stops, even while tasks are still running.
            Task.WaitAll(tasks.ToArray(), token);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (AggregateException ex)
        {
            // Once the token has fired, task faults are reported as cancellation, so RunSearch
            // shows the stopped message instead of a failure.
            if (token.IsCancellationRequested) throw new OperationCanceledException(token);
            // 两路并行时只剩一条故障就原样抛出：界面照常显示真正的原因。
            var inner = ex.Flatten().InnerExceptions;
            // A single fault is rethrown as itself with its original stack, so the status shows
            // its own message instead of the aggregate's.
            if (inner.Count == 1) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(inner[0]).Throw();
            throw;
        }
    }

    private void AddHit(string path, string reason)
    {
        // The path already has a row: only the new reason is added.
        if (_byPath.TryGetValue(path, out var existing))
        {
            existing.AddReason(reason);
            return;
        }

        ImgMedia.BitmapImage? thumb = null;
        // Only images get thumbnails, and at most 80 per run; a failed decode leaves the row
        // without a thumbnail and is not counted.
        if (IsImage(path) && _thumbs < 80)
        {
            try
            {
                thumb = PreviewBitmap.FromFile(path, 128);
                _thumbs++;
            }
            catch
            {
                thumb = null;
            }
        }

        var hit = new SearchHit(path, thumb);
        hit.AddReason(reason);
        _byPath[path] = hit;
        _hits.Add(hit);
        EmptyHint.Visibility = Visibility.Collapsed;
        HitList.Visibility = Visibility.Visible;
        // The list is scrolled only for the first hit, so later hits do not move the view.
        if (_hits.Count == 1) HitList.ScrollIntoView(hit);
    }

    private void OpenHit(object sender, RoutedEventArgs e)
    {
        var hit = HitOf(sender);
        if (hit == null) return;
        try
        {
            // Shell execute opens the file with its associated program.
            Process.Start(new ProcessStartInfo(hit.Path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Status("打不开：" + Short(ex.Message));
        }
    }

    private void RevealHit(object sender, RoutedEventArgs e)
    {
        // 选中文件而不是打开它：在资源管理器里直接看到位置。
        var hit = HitOf(sender);
        if (hit != null) ShellReveal.FileOrFolder(hit.Path);
    }

    private void CopyHit(object sender, RoutedEventArgs e)
    {
        var hit = HitOf(sender);
        if (hit == null) return;
        var path = hit.Path;
        // 先让这次点击处理完，再写入剪贴板。
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            if (!CopyToClipboard(path))
            {
                Status("剪贴板正被占用，请再点一次复制路径。");
                return;
            }
            // Only one row shows the copied label at a time, so the previous row is reset before
            // this one is marked.
            _copiedHit?.ClearCopied();
            hit.MarkCopied();
            _copiedHit = hit;
            var message = "已复制「" + hit.Name + "」";
            // Copying the same file again changes the wording, so the user can see that the second
            // click worked.
            Status(StatusText.Text == message ? "已再次复制「" + hit.Name + "」" : message);
        }));
    }

    private static bool CopyToClipboard(string text)
    {
        // Up to six attempts while the clipboard reports busy, each failure sleeping 40 ms, so the
        // UI thread can wait about 240 ms before false is returned.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(text);
                return true;
            }
            catch (ExternalException ex) when (ex.HResult == -2147221040) // OLE 剪贴板忙
            {
                Thread.Sleep(40);
            }
        }
        return false;
    }

    /// <summary>
    /// Row buttons carry their hit in Tag; any other sender yields null and the handlers do
    /// nothing.
    /// </summary>
    private static SearchHit? HitOf(object sender) => (sender as FrameworkElement)?.Tag as SearchHit;

    private void SetBusy(bool busy)
    {
        SearchButton.IsEnabled = !busy;
        QueryBox.IsEnabled = !busy;
        StopButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Status(string text) => StatusText.Text = text;

    private static bool IsImage(string path)
        => FileScanner.ImageExt.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private static bool IsDocument(string path)
    {
        var ext = Path.GetExtension(path);
        // PDFs count as documents even when FileContent.CanRead rejects them, because ReadDocument
        // sends them to ReadPdf.
        return FileContent.CanRead(path) || ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase);
    }

    private static string ReadDocument(string path, string query, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return ReadPdf(path, query, token);
        // A null read becomes empty text.
        return FileContent.Read(path) ?? "";
    }

    /// <summary>PDF 原生文本逐页抽出，不起识别引擎；固定页数点到为止，太大的直接跳过。</summary>
    private static string ReadPdf(string path, string query, CancellationToken token)
    {
        try
        {
            var info = new FileInfo(path);
            // Missing files, empty files and files over 40,000,000 bytes give empty text instead
            // of being parsed.
            if (!info.Exists || info.Length <= 0 || info.Length > 40_000_000) return "";
            lock (PdfGate)
            {
                token.ThrowIfCancellationRequested();
                using var reader = DocLib.Instance.GetDocReader(path, new PageDimensions(1, 1));
                // Only the first 30 pages are read.
                var pages = Math.Min(reader.GetPageCount(), 30);
                var sb = new StringBuilder();
                for (var index = 0; index < pages; index++)
                {
                    token.ThrowIfCancellationRequested();
                    using var page = reader.GetPageReader(index);
                    sb.AppendLine(page.GetText());
                    // Reading stops early once the text passes 400,000 characters or already
                    // contains a match; the match check rebuilds the string after every page.
                    if (sb.Length > 400_000 || SearchText.Hits(sb.ToString(), query)) break;
                }
                return sb.ToString();
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Any other failure gives empty text, so one broken PDF does not abort the parallel
            // document loop.
            return "";
        }
    }

    /// <summary>
    /// Messages over 140 characters keep the first 137 plus an ellipsis, 138 characters in all.
    /// </summary>
    private static string Short(string text) => text.Length > 140 ? text[..137] + "…" : text;

    /// <summary>
    /// 一轮搜索的命中和进度先放在这里，每 200 毫秒或攒够 16 条交一次界面。
    /// </summary>
    private sealed class HitBuffer
    {
        private readonly SearchToolView _view;
        private readonly int _generation;
        /// <summary>
        /// Tick count of the last progress message let through.
        /// </summary>
        private long _statusAt;
        /// <summary>
        /// Post keeps batching until this tick count is reached; it starts at 0, so the first hit
        /// of a run is pushed at once.
        /// </summary>
        private long _flushAt;
        private readonly object _gate = new();
        private readonly List<(string Path, string Reason)> _pending = new();

        public HitBuffer(SearchToolView view, int generation)
        {
            _view = view;
            _generation = generation;
        }

        public void Post(string path, string reason)
        {
            (string Path, string Reason)[]? batch = null;
            lock (_gate)
            {
                _pending.Add((path, reason));
                var now = Environment.TickCount64;
                // Hits are held while fewer than 16 are pending and the 200 ms window is still
                // open; the 16th hit or the first one after the window forces a push.
                if (_pending.Count < 16 && now < _flushAt) return;
                batch = _pending.ToArray();
                _pending.Clear();
                _flushAt = now + 200;
            }
            // Push runs outside the lock, so the blocking dispatcher call does not stall other
            // workers that are adding hits.
            Push(batch);
        }

        public void Flush()
        {
            (string Path, string Reason)[] batch;
            lock (_gate)
            {
                if (_pending.Count == 0) return;
                batch = _pending.ToArray();
                _pending.Clear();
            }
            Push(batch);
        }

        public void PostStatus(string text)
        {
            // 每 200 毫秒只放行一个状态回调。
            var now = Environment.TickCount64;
            var last = Interlocked.Read(ref _statusAt);
            if (now - last < 200) return;
            // Of the threads that saw the same old stamp, only the one that wins the
            // compare-exchange posts its message.
            if (Interlocked.CompareExchange(ref _statusAt, now, last) != last) return;
            var generation = _generation;
            var view = _view;
            view.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Rechecked on the UI thread, because a new run may have started while the message
                // was queued.
                if (Volatile.Read(ref view._generation) != generation) return;
                view.Status(text);
            }));
        }

        public void PostStatusNow(string text)
        {
            // The stamp is reset so throttled messages stay quiet for 200 ms after this one.
            Interlocked.Exchange(ref _statusAt, Environment.TickCount64);
            var generation = _generation;
            var view = _view;
            view.Dispatcher.Invoke(() =>
            {
                if (Volatile.Read(ref view._generation) != generation) return;
                view.Status(text);
            });
        }

        private void Push((string Path, string Reason)[] batch)
        {
            // 已被新一轮搜索取代的批次不再交给界面。
            if (Volatile.Read(ref _view._generation) != _generation) return;
            var generation = _generation;
            var view = _view;
            // Invoke blocks the worker until the hits are added, which keeps a fast search from
            // flooding the UI queue.
            view.Dispatcher.Invoke(() =>
            {
                // Checked again because a new run can start between the first check and this
                // callback.
                if (Volatile.Read(ref view._generation) != generation) return;
                foreach (var (path, reason) in batch) view.AddHit(path, reason);
            });
        }
    }
}
