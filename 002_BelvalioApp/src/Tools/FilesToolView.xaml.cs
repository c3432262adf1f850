/*
 * Drives a two-pane file tool. The left pane lists one folder, or a dropped list of paths from
 * several places, with check boxes. The right pane runs one of six actions on the entries derived
 * from that list: batch rename, list export, folder creation from a name list, duplicate moving,
 * empty-folder deletion and modified-time stamping. Every change to the listing, the checks or the
 * tab goes through RebuildListing and RefreshAction, which recompute _files via WorkingFiles and
 * refresh only the active tab. _currentDir is shared: it is both the browsed folder and the target
 * for folder creation and the empty-folder search. Operations that change files on disk report on
 * the status line, rebuild the listing and update the undo button from UndoStore.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using Microsoft.Win32;
using Belvalio.Core;
using Belvalio.Core.Files;

namespace Belvalio.App.Tools;

/// <summary>左右分开：打开 → 改名 / 做表 / 重复 / 空夹 / 时间。</summary>
public partial class FilesToolView : UserControl
{
    /// <summary>
    /// Rows of the left pane, bound to BrowseList; RebuildListing clears and refills them from disk
    /// on every rebuild.
    /// </summary>
    private readonly ObservableCollection<FilesBrowseRow> _items = new();
    /// <summary>
    /// One card per duplicate group found in _files, bound to DupGroupsList; each card's rows hold
    /// the per-file MoveAway choice.
    /// </summary>
    private readonly ObservableCollection<DupGroupCard> _dupGroups = new();
    /// <summary>
    /// Candidate rows for the time tab, one per entry in _files, bound to TimeList; their IsChecked
    /// decides which files RunStamp changes.
    /// </summary>
    private readonly ObservableCollection<TimeStampRow> _timeRows = new();
    /// <summary>
    /// Set while time rows are rebuilt or bulk toggled, so OnTimeRowChecked doesn't update the
    /// master box and hint once per row.
    /// </summary>
    private bool _suppressTimeCheck;
    /// <summary>
    /// True when the listing shows dropped paths from several places instead of one folder;
    /// _currentDir is then empty and GoUp refuses.
    /// </summary>
    private bool _mixedMode;
    /// <summary>
    /// Paths shown in mixed mode, kept unique ignoring case; drops made while in mixed mode append
    /// to it, and OpenDir clears it.
    /// </summary>
    private readonly List<string> _mixed = new();
    /// <summary>
    /// Set during listing rebuilds and bulk check changes, so OnRowChecked doesn't run
    /// RefreshAction for every single row.
    /// </summary>
    private bool _suppressCheck;
    /// <summary>
    /// Generation counter for thumbnail loading; each rebuild bumps it, and LoadThumbsAsync stops
    /// once the value it captured is stale.
    /// </summary>
    private int _listSeq;
    /// <summary>
    /// Whether the browse pane is meant to be hidden; ApplyBrowsePane compares it with the request
    /// to skip transitions that change nothing.
    /// </summary>
    private bool _browseHidden;
    /// <summary>
    /// Generation counter for pane animations; a newer ApplyBrowsePane call makes any older running
    /// frame loop return early.
    /// </summary>
    private int _browseAnim;
    /// <summary>
    /// Active tab key, taken from the clicked tab button's Tag and compared in SelectTab and
    /// RefreshAction against rename, export, mkdir, dup, empty and time.
    /// </summary>
    private string _tab = "rename";
    /// <summary>
    /// Full path of the browsed folder. It is empty in mixed mode and before any folder is opened.
    /// The mkdir and empty tabs use it as their target.
    /// </summary>
    private string _currentDir = "";
    /// <summary>
    /// Entries the right pane acts on, recomputed by WorkingFiles on every RefreshAction.
    /// </summary>
    private IReadOnlyList<FileEntry> _files = Array.Empty<FileEntry>();
    /// <summary>
    /// Rename plans from the last preview; RunRename applies these, so what gets written is what
    /// the preview last showed.
    /// </summary>
    private IReadOnlyList<RenamePlan> _plans = Array.Empty<RenamePlan>();
    /// <summary>
    /// Empty folders found under _currentDir by the last RefreshEmptyFolders; RunEmptyClean deletes
    /// this list without scanning again.
    /// </summary>
    private IReadOnlyList<string> _emptyDirs = Array.Empty<string>();

    /// <summary>
    /// Binds the collections before the first refresh so the initial, empty results reach the
    /// lists. RefreshAction runs here with no rows and fills the default rename tab.
    /// </summary>
    public FilesToolView()
    {
        InitializeComponent();
        BrowseList.ItemsSource = _items;
        DupGroupsList.ItemsSource = _dupGroups;
        TimeList.ItemsSource = _timeRows;
        InitStampPicker();
        ShowUndoIfAny();
        UpdateBrowseHint();
        RefreshAction();
    }

    /// <summary>
    /// Public entry that treats the given paths like a drop onto the view, including the
    /// single-folder and same-parent shortcuts in AddDropped.
    /// </summary>
    public void ImportPaths(IEnumerable<string> paths) => AddDropped(paths);

    /// <summary>
    /// Handles every tab button. It shows only the matching panel, restyles the chips and hides the
    /// browse pane on the mkdir tab. The IsLoaded check skips the refresh while the control is
    /// still being built.
    /// </summary>
    private void SelectTab(object sender, RoutedEventArgs e)
    {
        _tab = (string)((Button)sender).Tag!;
        PanelRename.Visibility = Vis(_tab == "rename");
        PanelExport.Visibility = Vis(_tab == "export");
        PanelMkdir.Visibility = Vis(_tab == "mkdir");
        PanelDup.Visibility = Vis(_tab == "dup");
        PanelEmpty.Visibility = Vis(_tab == "empty");
        PanelTime.Visibility = Vis(_tab == "time");
        SetTab(TabRename, _tab == "rename");
        SetTab(TabExport, _tab == "export");
        SetTab(TabMkdir, _tab == "mkdir");
        SetTab(TabDup, _tab == "dup");
        SetTab(TabEmpty, _tab == "empty");
        SetTab(TabTime, _tab == "time");
        SetBrowsePaneVisible(_tab != "mkdir");
        if (IsLoaded)
            RefreshAction();
    }

    /// <summary>
    /// Animates only once the control is loaded; before that, ActualWidth values are not measured
    /// yet, so the end state is set directly.
    /// </summary>
    private void SetBrowsePaneVisible(bool show)
    {
        if (!IsLoaded)
        {
            ApplyBrowsePane(show, animate: false);
            return;
        }

        ApplyBrowsePane(show, animate: true);
    }

    /// <summary>
    /// Declared async void so the frame loop can await between steps on the UI thread. Each call
    /// takes a new sequence number, and any older loop that sees a different number returns without
    /// touching the layout. Example: hiding and then quickly showing bumps _browseAnim twice, so
    /// the hide loop stops at its next check and only the show loop finishes.
    /// </summary>
    private async void ApplyBrowsePane(bool show, bool animate)
    {
        // When BrowsePane isn't created yet, the call falls through to SnapBrowsePane, which only
        // records the flag.
        if (show == !_browseHidden && BrowsePane is not null)
            return;

        // Records the target state first, so a second request for the same state during the
        // animation is caught by the check above.
        int seq = ++_browseAnim;
        _browseHidden = !show;

        if (!animate || BrowsePane is null || BrowseCol is null)
        {
            SnapBrowsePane(show);
            return;
        }

        if (!show)
        {
            // Starts from the measured width (at least 1) and the gutter width, and lifts the min
            // and max limits so the column can shrink below its normal 280 minimum.
            double startW = Math.Max(BrowsePane.ActualWidth, 1);
            double startG = Math.Max(GutterCol.ActualWidth, 0);
            BrowseCol.MinWidth = 0;
            BrowseCol.MaxWidth = double.PositiveInfinity;
            BrowseCol.Width = new GridLength(startW);
            GutterCol.Width = new GridLength(startG);
            var sw = Stopwatch.StartNew();
            // Takes roughly one step per 16 ms for 220 ms. With EaseOutCubic most of the movement
            // happens early: at 110 ms the column is already 87.5% of the way there.
            while (sw.ElapsedMilliseconds < 220)
            {
                // A newer animation has taken over, so the layout is left to it.
                if (seq != _browseAnim)
                    return;
                double t = EaseOutCubic(sw.ElapsedMilliseconds / 220.0);
                BrowseCol.Width = new GridLength(startW * (1 - t));
                GutterCol.Width = new GridLength(startG * (1 - t));
                BrowsePane.Opacity = 1 - t;
                await Task.Delay(16);
            }

            // Checks the sequence once more after the loop, then sets exact end values, because
            // the last frame rarely lands on t = 1.
            if (seq != _browseAnim)
                return;

            BrowseCol.Width = new GridLength(0);
            GutterCol.Width = new GridLength(0);
            BrowsePane.Visibility = Visibility.Collapsed;
            // The collapsed pane is left at full opacity, matching the hidden state that
            // SnapBrowsePane sets.
            BrowsePane.Opacity = 1;
            // Releases the action column's 360 minimum so it can fill the whole width.
            ActionCol.MinWidth = 0;
        }
        else
        {
            // Makes the pane visible but fully transparent at zero width before growing it.
            BrowsePane.Visibility = Visibility.Visible;
            BrowsePane.Opacity = 0;
            ActionCol.MinWidth = 360;

            // The target width is 40% of the workspace, counted as at least 640 wide, then clamped
            // to 280–560. Example: a 1000-wide grid gives 400; a 500-wide grid counts as 640,
            // giving 256, which clamps up to 280.
            double gridW = Math.Max(WorkspaceGrid.ActualWidth, 640);
            double targetW = Math.Clamp(gridW * 0.4, 280, 560);
            BrowseCol.MinWidth = 0;
            BrowseCol.MaxWidth = double.PositiveInfinity;
            BrowseCol.Width = new GridLength(0);
            GutterCol.Width = new GridLength(0);

            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 220)
            {
                if (seq != _browseAnim)
                    return;
                double t = EaseOutCubic(sw.ElapsedMilliseconds / 220.0);
                // Grows the column and the 14-wide gutter together while the pane fades in.
                BrowseCol.Width = new GridLength(targetW * t);
                GutterCol.Width = new GridLength(14 * t);
                BrowsePane.Opacity = t;
                await Task.Delay(16);
            }

            if (seq != _browseAnim)
                return;

            // Replaces the animated pixel width with the 0.4/0.6 star split and its 280–560
            // limits, the same end state SnapBrowsePane sets, so later window resizes keep the
            // proportion.
            BrowsePane.Opacity = 1;
            BrowseCol.MinWidth = 280;
            BrowseCol.MaxWidth = 560;
            BrowseCol.Width = new GridLength(0.4, GridUnitType.Star);
            GutterCol.Width = new GridLength(14);
            ActionCol.Width = new GridLength(0.6, GridUnitType.Star);
        }
    }

    /// <summary>
    /// Applies the end state of ApplyBrowsePane at once; it is used before load or when the grid
    /// columns aren't available. Showing restores the star split with its limits; hiding collapses
    /// the pane and gives the action column the full row.
    /// </summary>
    private void SnapBrowsePane(bool show)
    {
        _browseHidden = !show;
        if (BrowsePane is null || BrowseCol is null)
            return;

        if (show)
        {
            BrowsePane.Visibility = Visibility.Visible;
            BrowsePane.Opacity = 1;
            BrowseCol.MinWidth = 280;
            BrowseCol.MaxWidth = 560;
            BrowseCol.Width = new GridLength(0.4, GridUnitType.Star);
            GutterCol.Width = new GridLength(14);
            ActionCol.MinWidth = 360;
            ActionCol.Width = new GridLength(0.6, GridUnitType.Star);
        }
        else
        {
            BrowsePane.Visibility = Visibility.Collapsed;
            BrowsePane.Opacity = 1;
            BrowseCol.MinWidth = 0;
            BrowseCol.MaxWidth = double.PositiveInfinity;
            BrowseCol.Width = new GridLength(0);
            GutterCol.Width = new GridLength(0);
            ActionCol.MinWidth = 0;
            ActionCol.Width = new GridLength(1, GridUnitType.Star);
        }
    }

    /// <summary>
    /// Cubic ease-out on a progress value clamped to 0..1, so motion starts fast and ends slowly.
    /// Example: t = 0.5 gives 1 − 0.5³ = 0.875.
    /// </summary>
    private static double EaseOutCubic(double t)
    {
        t = Math.Clamp(t, 0, 1);
        return 1 - Math.Pow(1 - t, 3);
    }

    /// <summary>
    /// Maps a flag to Visible or Collapsed; Collapsed also takes the element out of layout.
    /// </summary>
    private static Visibility Vis(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The active chip gets the ActionChipOn resource style and the others get ActionChip;
    /// FindResource throws if a key can't be found.
    /// </summary>
    private void SetTab(Button button, bool on)
    {
        button.Style = on
            ? (Style)FindResource("ActionChipOn")
            : (Style)FindResource("ActionChip");
    }

    /// <summary>
    /// Accepts only file drops and shows the copy effect for them; marking the event handled keeps
    /// parent elements from overriding the effect.
    /// </summary>
    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// On the mkdir tab, the first dropped path that is an existing file is read as a name list.
    /// Drops that hold only folders, and all drops on other tabs, go to the browse pane.
    /// </summary>
    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return;
        var dropped = (string[])e.Data.GetData(DataFormats.FileDrop);
        if (_tab == "mkdir")
        {
            var file = dropped.FirstOrDefault(File.Exists);
            if (file is not null) { LoadNameList(file); return; }
        }

        AddDropped(dropped);
    }

    // ============ 浏览区 ============

    private void AddDropped(IEnumerable<string> paths)
    {
        // Paths that don't exist are discarded; if nothing remains, the current listing stays as
        // it is.
        var valid = paths.Where(p => Directory.Exists(p) || File.Exists(p)).ToList();
        if (valid.Count == 0)
            return;

        // A single folder is browsed like a folder opened from the dialog.
        if (valid.Count == 1 && Directory.Exists(valid[0]))
        {
            OpenDir(valid[0]);
            return;
        }

        var files = valid.Where(File.Exists).ToList();
        var dirs = valid.Where(Directory.Exists).ToList();
        // If only files were dropped and they all share one existing parent, that parent is opened
        // and exactly the dropped files are checked. Example: dropping one file opens its folder
        // with just that file ticked.
        if (dirs.Count == 0 && files.Count > 0)
        {
            var parents = files.Select(f => Path.GetDirectoryName(f) ?? "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (parents.Count == 1 && Directory.Exists(parents[0]))
            {
                OpenDir(parents[0]);
                CheckPaths(files);
                return;
            }
        }

        // Any other mix, such as files from two folders or a folder plus a file, switches to a
        // path list. Paths are added to the existing list, so successive drops accumulate until a
        // folder is opened.
        _mixedMode = true;
        _currentDir = "";
        foreach (var p in valid)
        {
            if (!_mixed.Exists(x => x.Equals(p, StringComparison.OrdinalIgnoreCase)))
                _mixed.Add(p);
        }
        RebuildListing();
        Status("这些文件来自不同位置，按名单处理。");
    }

    private void OpenFolder(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "打开文件夹" };
        if (dlg.ShowDialog() == true)
            OpenDir(dlg.FolderName);
    }

    /// <summary>
    /// A mixed list has no parent. For a drive root GetParent returns null, and the status line
    /// says so.
    /// </summary>
    private void GoUp(object sender, RoutedEventArgs e)
    {
        if (_mixedMode)
        {
            Status("当前是拖进来的名单，没有上一级。打开一个文件夹即可浏览。");
            return;
        }

        if (string.IsNullOrWhiteSpace(_currentDir))
            return;
        var parent = Directory.GetParent(_currentDir)?.FullName;
        if (parent is null)
        {
            Status("已经在最上层。");
            return;
        }

        OpenDir(parent);
    }

    /// <summary>
    /// Leaves mixed mode and normalises the path so later comparisons with FullPath values match.
    /// Checks carry over only for paths that also appear in the new listing.
    /// </summary>
    private void OpenDir(string dir)
    {
        _mixedMode = false;
        _mixed.Clear();
        _currentDir = Path.GetFullPath(dir);
        RebuildListing();
    }

    /// <summary>
    /// Two overloads cover routed and selection-change events; both rebuild the listing only once
    /// the control is loaded.
    /// </summary>
    private void OnListingChanged(object sender, RoutedEventArgs e)
    {
        if (IsLoaded)
            RebuildListing();
    }

    private void OnListingChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded)
            RebuildListing();
    }

    /// <summary>
    /// A scope change alters only what WorkingFiles derives from the rows, so the rows themselves
    /// aren't rebuilt.
    /// </summary>
    private void OnOpScopeChanged(object sender, RoutedEventArgs e)
    {
        if (IsLoaded)
            RefreshAction();
    }

    /// <summary>
    /// Double-clicking a folder row opens that folder; file rows are ignored.
    /// </summary>
    private void OnBrowseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (BrowseList.SelectedItem is FilesBrowseRow row && row.IsFolder)
            OpenDir(row.Path);
    }

    /// <summary>
    /// Rebuilds every row from disk. Checks are carried over by full path, taken either from the
    /// current rows or, after a rename, from keepChecked, which holds the new paths. Each rebuild
    /// ends by refreshing the action side and starting a new thumbnail pass.
    /// </summary>
    private void RebuildListing(IReadOnlyCollection<string>? keepChecked = null)
    {
        var remembered = keepChecked is null
            ? _items.Where(i => i.IsChecked).Select(i => Path.GetFullPath(i.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : keepChecked.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Check states set during the rebuild must not trigger one RefreshAction per row.
        _suppressCheck = true;
        _items.Clear();
        var filter = FilterTag();

        // Folders are listed first, then files, each ordered by path ignoring case. Paths that no
        // longer exist disappear from view but stay in _mixed, and the type filter applies to
        // files only.
        if (_mixedMode)
        {
            foreach (var path in _mixed.OrderBy(p => Directory.Exists(p) ? 0 : 1).ThenBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                if (Directory.Exists(path))
                {
                    var folder = FilesBrowseRow.Folder(path);
                    folder.IsChecked = remembered.Contains(Path.GetFullPath(path));
                    _items.Add(folder);
                }
                else if (File.Exists(path) && PassesFilter(path, filter))
                {
                    var entry = FileEntryFromFile(path, Path.GetDirectoryName(path) ?? "");
                    AddFileRow(entry, remembered.Contains(Path.GetFullPath(path)));
                }
            }
        }
        else if (Directory.Exists(_currentDir))
        {
            // If the folder's subdirectories can't be read, the listing continues with files only.
            // Subfolders are listed regardless of the type filter.
            try
            {
                foreach (var sub in Directory.GetDirectories(_currentDir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    var folder = FilesBrowseRow.Folder(sub);
                    folder.IsChecked = remembered.Contains(Path.GetFullPath(sub));
                    _items.Add(folder);
                }
            }
            catch
            {
                /* 权限不足时跳过 */
            }

            // Files come from FileScanner with the type filter, and with false in the position
            // where WorkingFiles passes the include-subfolders flag.
            foreach (var entry in FileScanner.FromPaths([_currentDir], false, filter))
                AddFileRow(entry, remembered.Contains(Path.GetFullPath(entry.FullPath)));
        }

        // Handlers are attached only after the rows are filled, and _suppressCheck is cleared
        // afterwards, so the IsChecked values set above raised no refresh.
        foreach (var row in _items) row.PropertyChanged += OnRowChecked;
        _suppressCheck = false;
        RefreshAction();
        UpdateBrowseHint();
        // A new sequence number stops any thumbnail pass still running for the old rows; the new
        // task is discarded rather than awaited.
        int seq = ++_listSeq;
        _ = LoadThumbsAsync(seq);
    }

    /// <summary>
    /// Builds an entry for a dropped file outside any scan. If the file vanished in the meantime,
    /// size falls back to 0 and the time to now.
    /// </summary>
    private static FileEntry FileEntryFromFile(string path, string root)
    {
        var fi = new FileInfo(path);
        return new FileEntry
        {
            FullPath = Path.GetFullPath(path),
            Root = Path.GetFullPath(root),
            Size = fi.Exists ? fi.Length : 0,
            LastWrite = fi.Exists ? fi.LastWriteTime : DateTime.Now,
        };
    }

    /// <summary>
    /// An empty extension list from FilterExtensions lets every path through; otherwise the
    /// extension must match one in the list, ignoring case.
    /// </summary>
    private static bool PassesFilter(string path, string filter)
    {
        var exts = FileScanner.FilterExtensions(filter);
        return exts.Count == 0 || exts.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    }

    private void AddFileRow(FileEntry file, bool check)
    {
        _items.Add(FilesBrowseRow.File(file, check));
    }

    /// <summary>
    /// Loads thumbnails one at a time, off the UI thread, for the image rows captured at the start.
    /// The sequence is checked before each load and again before assigning, so a rebuild mid-pass
    /// stops the loop and a stale bitmap is never set. Decoding errors are swallowed, and the row
    /// is left without a thumbnail.
    /// </summary>
    private async Task LoadThumbsAsync(int seq)
    {
        var images = _items.Where(i => i.IconKey == "image").ToList();
        foreach (var row in images)
        {
            if (seq != _listSeq)
                return;

            string path = row.Path;
            BitmapImage? bmp = null;
            try
            {
                bmp = await Task.Run(() => PreviewBitmap.FromFile(path, 72));
            }
            catch
            {
            }

            if (bmp is not null && seq == _listSeq)
            {
                row.Thumb = bmp;
            }
        }
    }

    /// <summary>
    /// Reacts to the user toggling a single row; other property changes, such as a thumbnail
    /// arriving, are ignored.
    /// </summary>
    private void OnRowChecked(object? sender, PropertyChangedEventArgs e)
    {
        if (_suppressCheck || e.PropertyName != nameof(FilesBrowseRow.IsChecked))
            return;
        RefreshAction();
        UpdateBrowseHint();
    }

    /// <summary>
    /// The master box works as a cycle: if every row is checked, all are unchecked; otherwise,
    /// including a partial selection, all are checked. Example: 2 of 5 checked becomes 5 of 5.
    /// </summary>
    private void OnMasterCheckClick(object sender, RoutedEventArgs e)
    {
        if (_items.Count == 0)
        {
            // With no rows there is nothing to toggle; the resync keeps the box unchecked and
            // disabled.
            SyncMasterCheck();
            return;
        }

        bool allChecked = _items.All(i => i.IsChecked);
        bool next = !allChecked;
        _suppressCheck = true;
        foreach (var item in _items)
            item.IsChecked = next;
        _suppressCheck = false;
        RefreshAction();
        UpdateBrowseHint();
    }

    /// <summary>
    /// Three-state master box: false when no row is checked, true when all are, and null
    /// (indeterminate) for a partial selection.
    /// </summary>
    private void SyncMasterCheck()
    {
        if (MasterCheck is null)
            return;
        MasterCheck.IsEnabled = _items.Count > 0;
        if (_items.Count == 0)
        {
            MasterCheck.IsChecked = false;
            return;
        }

        if (_items.All(i => !i.IsChecked))
            MasterCheck.IsChecked = false;
        else if (_items.All(i => i.IsChecked))
            MasterCheck.IsChecked = true;
        else
            MasterCheck.IsChecked = null;
    }

    /// <summary>
    /// Checks exactly the rows whose path is in the given set and clears all others.
    /// </summary>
    private void CheckPaths(IEnumerable<string> paths)
    {
        var set = paths.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _suppressCheck = true;
        foreach (var item in _items)
            item.IsChecked = set.Contains(item.Path);
        _suppressCheck = false;
        RefreshAction();
        UpdateBrowseHint();
    }

    /// <summary>
    /// Counts rows, syncs the master box and switches between the list and the empty placeholder.
    /// </summary>
    private void UpdateBrowseHint()
    {
        int files = _items.Count(i => !i.IsFolder);
        int checkedFiles = _items.Count(i => !i.IsFolder && i.IsChecked);
        int folders = _items.Count(i => i.IsFolder);
        SyncMasterCheck();

        bool empty = _items.Count == 0;
        EmptyHost.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        BrowseList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        BrowseHint.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;

        if (empty)
        {
            // The placeholder text depends on state: an existing but empty folder, an empty mixed
            // list, or nothing opened yet.
            EmptyHint.Text = Directory.Exists(_currentDir)
                ? "这个文件夹是空的。点加号换一个，或把文件拖进来。"
                : _mixedMode
                    ? "这份名单里没有可见文件。"
                    : "打开文件夹，或把文件夹拖到这里";
        }

        int checkedItems = _items.Count(i => i.IsChecked);
        // With nothing checked, the hint explains that the whole level will be processed; with
        // checks, it reports folder and file counts separately.
        BrowseHint.Text = _items.Count == 0
            ? ""
            : checkedItems == 0
                ? $"本层 {folders} 个文件夹、{files} 个文件。都不勾则右边处理本层全部；勾选后只处理勾选的。"
                : $"已勾 {checkedItems} 项（文件夹 {_items.Count(i => i.IsFolder && i.IsChecked)}，文件 {checkedFiles}）。";
    }

    /// <summary>重命名与导出：都不勾 → 本层全部；有勾选 → 勾选的项。「勾子文件夹」只对文件夹起递归作用。</summary>
    private IReadOnlyList<FileEntry> WorkingFiles()
    {
        // When nothing is checked, every row of the current level is a target.
        var checkedList = _items.Where(i => i.IsChecked).ToList();
        var target = checkedList.Count > 0 ? checkedList : _items.ToList();
        bool includeSub = IncludeSubdirs.IsChecked == true;
        // This equals _currentDir in both branches. In mixed mode it is empty, so each folder uses
        // its own parent as its root.
        string scope = _currentDir.Length > 0 ? _currentDir : "";

        // Rename also targets the checked folders themselves, so their names can change; their
        // contents are added only with the subfolder option. Files use the all filter because
        // listed rows already passed the type filter. Example: with nothing checked, two
        // subfolders, three files and the option off, rename gets 2 folder entries plus 3 files.
        if (_tab == "rename")
        {
            var result = new List<FileEntry>();
            var scanRoots = new List<string>();
            foreach (var item in target)
            {
                if (item.IsFolder && Directory.Exists(item.Path))
                {
                    result.Add(FileEntry.FromDirectory(item.Path, scope.Length > 0 ? scope : Path.GetDirectoryName(item.Path)));
                    if (includeSub)
                        scanRoots.Add(item.Path);
                }
                else if (!item.IsFolder && File.Exists(item.Path))
                {
                    scanRoots.Add(item.Path);
                }
            }

            if (scanRoots.Count > 0)
                result.AddRange(FileScanner.FromPaths(scanRoots, includeSub, "all"));

            return result;
        }

        // The other tabs act on files only. A folder contributes its contents, and only when the
        // subfolder option is on, and the type filter is applied again. In the same example these
        // tabs get just the 3 files.
        var paths = new List<string>();
        foreach (var item in target)
        {
            if (item.IsFolder)
            {
                if (includeSub)
                    paths.Add(item.Path);
            }
            else
            {
                paths.Add(item.Path);
            }
        }

        return FileScanner.FromPaths(paths, includeSub, FilterTag());
    }

    /// <summary>
    /// Returns the Tag of the selected filter item, or all when nothing is selected.
    /// </summary>
    private string FilterTag()
    {
        return (FilterKind.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";
    }

    /// <summary>
    /// Central refresh: recomputes the working set, then updates only the active tab's view. Other
    /// tabs are refreshed when they are selected.
    /// </summary>
    private void RefreshAction()
    {
        _files = WorkingFiles();
        if (_tab == "rename") RefreshPreview();
        if (_tab == "export") RefreshExportPreview();
        if (_tab == "mkdir") RefreshMkdirHint();
        if (_tab == "dup") RefreshDupPreview();
        if (_tab == "empty") RefreshEmptyFolders();
        if (_tab == "time") RefreshTimeList();
    }

    private void OnCaseChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded)
            RefreshPreview();
    }

    private void OnRuleText(object sender, TextChangedEventArgs e)
    {
        if (IsLoaded)
            RefreshPreview();
    }

    /// <summary>
    /// The first edit to a sequence field turns numbering on and returns without a preview here;
    /// once numbering is on, each edit refreshes the preview directly.
    /// </summary>
    private void OnSeqFieldText(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded)
            return;
        if (UseSeq.IsChecked != true)
        {
            UseSeq.IsChecked = true;
            return;
        }

        RefreshPreview();
    }

    private void OnRuleCheck(object sender, RoutedEventArgs e)
    {
        if (IsLoaded)
            RefreshPreview();
    }

    /// <summary>
    /// Builds the rule from the panel; numbers that fail to parse become 0 and are corrected below.
    /// </summary>
    private RenameRule CurrentRule()
    {
        _ = int.TryParse(SeqStart.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var start);
        _ = int.TryParse(SeqDigits.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var digits);
        // A start outside 0..9999 becomes 1.
        if (start < 0 || start > 9999)
            start = 1;
        // Digits outside 1..8 are corrected: 0 (empty or unparsable) becomes 2, and other values
        // are clamped. Example: 12 gives 8, and −3 gives 1.
        if (digits is < 1 or > 8)
            digits = Math.Clamp(digits == 0 ? 2 : digits, 1, 8);

        // The case mode comes from the selected item's Tag; any other tag, or no selection, means
        // no case change.
        var caseMode = NameCaseMode.None;
        if (CaseMode.SelectedItem is ComboBoxItem { Tag: string tag })
        {
            caseMode = tag switch
            {
                "Lower" => NameCaseMode.Lower,
                "Upper" => NameCaseMode.Upper,
                _ => NameCaseMode.None,
            };
        }

        // A start of 0 is kept only when the box literally says 0. An empty or unparsable box,
        // which also parses as 0, becomes 1.
        return new RenameRule
        {
            Prefix = PrefixBox.Text,
            Suffix = SuffixBox.Text,
            DeleteText = DeleteBox.Text,
            ReplaceFrom = ReplaceFromBox.Text,
            ReplaceTo = ReplaceToBox.Text,
            UseSequence = UseSeq.IsChecked == true,
            SequenceStart = start == 0 && SeqStart.Text.Trim() != "0" ? 1 : start,
            SequenceDigits = digits == 0 ? 2 : digits,
            SequenceBeforeName = SeqBefore.IsChecked == true,
            UseDate = UseDate.IsChecked == true,
            CaseMode = caseMode,
        };
    }

    /// <summary>
    /// Builds plans for the working set and lists them. Only plans with CanWrite count as changes.
    /// The summary line distinguishes no input, no actual change and a pending change.
    /// </summary>
    private void RefreshPreview()
    {
        _plans = RenameEngine.Preview(_files, CurrentRule());
        RenameList.ItemsSource = _plans.Select(RenamePreviewRow.From).ToList();

        int will = _plans.Count(p => p.CanWrite);
        int folderSources = _files.Count(f => f.IsDirectory);
        int fileSources = _files.Count - folderSources;
        int willFolders = _plans.Count(p => p.CanWrite && p.Source.IsDirectory);
        int willFiles = will - willFolders;
        RenamePlan.Text = _files.Count == 0
            ? "左边先打开一个文件夹，或勾一些项。"
            : will == 0
                ? $"看着 {folderSources} 个文件夹、{fileSources} 个文件，新名字和原来一样，还不用写盘。"
                : DescribeRenameReady(willFolders, willFiles) + "下面是预览，还没写盘。先改子文件，再改文件夹。";
    }

    /// <summary>
    /// Mentions folders, files or both, leaving out whichever count is zero; callers pass it only
    /// when the total is positive.
    /// </summary>
    private static string DescribeRenameReady(int folders, int files)
    {
        if (folders > 0 && files > 0)
            return $"将改 {folders} 个文件夹、{files} 个文件的名字。";
        if (folders > 0)
            return $"将改 {folders} 个文件夹的名字。";
        return $"将改 {files} 个文件的名字。";
    }

    /// <summary>
    /// Applies the previewed plans after confirmation. Checked rows are mapped to their new paths
    /// first, so after the rebuild the same items are still checked under their new names.
    /// </summary>
    private void RunRename(object sender, RoutedEventArgs e)
    {
        int will = _plans.Count(p => p.CanWrite);
        if (will == 0)
        {
            Status("没有可改的项。先让新名字和原来的不一样。");
            return;
        }

        int willFolders = _plans.Count(p => p.CanWrite && p.Source.IsDirectory);
        int willFiles = will - willFolders;
        if (MessageBox.Show(DescribeRenameReady(willFolders, willFiles) + "可点「撤销上一步」还原。", "星河工具箱", MessageBoxButton.OKCancel, MessageBoxImage.Information)
            != MessageBoxResult.OK)
            return;

        try
        {
            var checkedBefore = RemapCheckedPaths(_plans);
            var job = RenameEngine.Apply(_plans);
            if (_mixedMode)
            {
                // In mixed mode the stored list holds old paths, which no longer exist after
                // renaming; renamed entries are swapped for their new paths, and the rest stay.
                var renamed = _plans.Where(p => p.CanWrite).ToDictionary(p => p.Source.FullPath, p => p.NewFullPath, StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < _mixed.Count; i++)
                    if (renamed.TryGetValue(Path.GetFullPath(_mixed[i]), out var now)) _mixed[i] = now;
            }

            // keepChecked holds the new paths, so the rebuild checks the renamed items again.
            RebuildListing(checkedBefore);
            Status($"已改名 {job.Items.Count} 项" + (willFolders > 0 && willFiles > 0
                ? $"（{willFolders} 个文件夹、{willFiles} 个文件）。"
                : "。"));
            // Updates the undo button so it reflects the newest job in UndoStore.
            ShowUndoIfAny();
        }
        catch (Exception ex)
        {
            Status("改名失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Returns the full paths of checked rows, swapping each path that has a writable plan for its
    /// target. Example: a checked a.txt planned as x_a.txt yields x_a.txt; unchanged rows keep
    /// their own paths.
    /// </summary>
    private HashSet<string> RemapCheckedPaths(IReadOnlyList<RenamePlan> plans)
    {
        var map = plans.Where(p => p.CanWrite).ToDictionary(
            p => Path.GetFullPath(p.Source.FullPath),
            p => Path.GetFullPath(p.NewFullPath),
            StringComparer.OrdinalIgnoreCase);
        var checkedNow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in _items.Where(i => i.IsChecked))
        {
            var path = Path.GetFullPath(item.Path);
            checkedNow.Add(map.TryGetValue(path, out var renamed) ? renamed : path);
        }

        return checkedNow;
    }

    // ============ 导出 ============

    private void ExportCsv(object sender, RoutedEventArgs e) => Export(csv: true);

    private void ExportExcel(object sender, RoutedEventArgs e) => Export(csv: false);

    /// <summary>
    /// Exports the current working set. The file type follows the button pressed, and cancelling
    /// the save dialog does nothing.
    /// </summary>
    private void Export(bool csv)
    {
        if (_files.Count == 0)
        {
            Status("左边先有文件。");
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title = csv ? "导出 CSV" : "导出 Excel",
            Filter = csv ? "CSV|*.csv" : "Excel|*.xls",
            FileName = csv ? "文件名单.csv" : "文件名单.xls",
        };
        if (dlg.ShowDialog() != true)
            return;

        try
        {
            // The columns come from the check boxes at the moment of export.
            var fields = CurrentExportFields();
            if (csv)
                ListExport.WriteCsv(dlg.FileName, _files, fields);
            else
                ListExport.WriteExcel(dlg.FileName, _files, fields);
            Status($"已导出 {_files.Count} 条到 {dlg.FileName}");
            OfferOpenExported(dlg.FileName);
        }
        catch (Exception ex)
        {
            Status("导出失败：" + ShortError(ex.Message));
        }
    }

    /// <summary>
    /// Runs after a successful export. It either reuses the remembered choice or asks, and it
    /// stores the answer only when don't-ask-again is ticked. Opening goes through the shell, so
    /// the file's associated program starts; a failure there is reported without affecting the
    /// written file.
    /// </summary>
    private void OfferOpenExported(string path)
    {
        var app = AppSettings.Load();
        bool open;
        if (app.ExportOpenPromptMuted)
        {
            open = app.ExportOpenAfterSave;
        }
        else
        {
            var dlg = new OpenAfterExportDialog(path) { Owner = Window.GetWindow(this) };
            open = dlg.ShowDialog() == true;
            if (dlg.DontAskAgain)
            {
                app.ExportOpenPromptMuted = true;
                app.ExportOpenAfterSave = open;
                app.Save();
            }
        }

        if (!open)
            return;

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            Status("已导出，但打不开：" + ShortError(ex.Message));
        }
    }

    /// <summary>
    /// Name is always included; each checked box adds one more column flag.
    /// </summary>
    private ExportField CurrentExportFields()
    {
        ExportField fields = ExportField.Name;
        if (ExpLocation.IsChecked == true)
            fields |= ExportField.Location;
        if (ExpDirectory.IsChecked == true)
            fields |= ExportField.Directory;
        if (ExpFullPath.IsChecked == true)
            fields |= ExportField.FullPath;
        if (ExpExtension.IsChecked == true)
            fields |= ExportField.Extension;
        if (ExpSize.IsChecked == true)
            fields |= ExportField.Size;
        if (ExpTime.IsChecked == true)
            fields |= ExportField.LastWrite;
        return fields;
    }

    private void OnExportFieldChanged(object sender, RoutedEventArgs e)
    {
        if (IsLoaded)
            RefreshExportPreview();
    }

    /// <summary>
    /// Mirrors the export check boxes onto the grid columns' visibility and fills the grid with
    /// preformatted strings from the working set. Returns early while the grid isn't created yet.
    /// </summary>
    private void RefreshExportPreview()
    {
        if (ExportGrid is null)
            return;

        ColExpLocation.Visibility = Vis(ExpLocation.IsChecked == true);
        ColExpDirectory.Visibility = Vis(ExpDirectory.IsChecked == true);
        ColExpFullPath.Visibility = Vis(ExpFullPath.IsChecked == true);
        ColExpExtension.Visibility = Vis(ExpExtension.IsChecked == true);
        ColExpSize.Visibility = Vis(ExpSize.IsChecked == true);
        ColExpTime.Visibility = Vis(ExpTime.IsChecked == true);

        ExportGrid.ItemsSource = _files.Select(f => new ExportPreviewRow
        {
            Name = f.Name,
            Location = f.LocationLabel,
            Directory = f.Directory,
            FullPath = f.FullPath,
            Extension = f.Extension,
            Size = f.SizeLabel,
            LastWrite = f.LastWrite.ToString("yyyy-MM-dd HH:mm:ss"),
        }).ToList();

        ExportPlan.Text = _files.Count == 0
            ? "左边先有文件，再选要导出的列。"
            : $"将导出 {_files.Count} 条。下面是表格预览，勾选列会立刻显示。";
    }

    /// <summary>
    /// Rebuilds the duplicate cards from the working set. In each group the first file is kept and
    /// the rest are marked to move, and the first eight cards start expanded. A handler created per
    /// row updates its card summary and the overall hint whenever MoveAway changes.
    /// </summary>
    private void RefreshDupPreview()
    {
        _dupGroups.Clear();
        var groups = DuplicateFinder.Find(_files);
        int n = 0;
        int total = 0;
        foreach (var grp in groups)
        {
            n++;
            total += grp.Files.Count;
            // All files in a group have identical content, so the first file's size label stands
            // for the whole group.
            string size = grp.Files[0].SizeLabel;
            var card = new DupGroupCard
            {
                Index = n,
                Title = $"第 {n} 组 · {grp.Files.Count} 份相同 · {size}",
                Subtitle = "内容完全一致。默认留下第一份，其余勾选移走。",
                IsExpanded = n <= 8,
            };
            bool keepFirst = true;
            foreach (var file in grp.Files)
            {
                var row = new DupFileRow
                {
                    MoveAway = !keepFirst,
                    Name = file.Name,
                    Path = file.FullPath,
                    File = file,
                };
                row.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(DupFileRow.MoveAway))
                    {
                        card.RefreshSummary();
                        RefreshDupMoveHint();
                    }
                };
                card.Files.Add(row);
                keepFirst = false;
            }

            card.RefreshSummary();
            _dupGroups.Add(card);
        }

        // The message distinguishes an empty working set from a set that simply has no duplicates.
        DupCount.Text = groups.Count == 0
            ? _files.Count == 0 ? "左边先圈定范围。" : "这个范围内没有内容完全相同的文件。"
            : $"找到 {groups.Count} 组重复，共 {total} 个文件。点开卡片勾选要移走的。";
        if (DupMoveHint is not null)
        {
            int moveCount = _dupGroups.Sum(g => g.Files.Count(f => f.MoveAway));
            DupMoveHint.Text = moveCount == 0
                ? "每组至少留一份。勾「移走」的会挪到你指定的文件夹。"
                : $"当前将移走 {moveCount} 个文件。每组至少留一份。";
        }
    }

    /// <summary>
    /// Restores the default in every card: keep index 0 and move the rest.
    /// </summary>
    private void KeepFirstAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var card in _dupGroups)
        {
            for (int i = 0; i < card.Files.Count; i++)
                card.Files[i].MoveAway = i != 0;
            card.RefreshSummary();
        }

        RefreshDupMoveHint();
    }

    /// <summary>
    /// Opens a separate, non-modal window for the card held in the button's Tag; groups with fewer
    /// than two files are refused.
    /// </summary>
    private void CompareGroup_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: DupGroupCard card })
            return;
        var files = card.Files.Where(f => f.File is not null).Select(f => f.File!).ToList();
        if (files.Count < 2)
        {
            Status("这一组至少要有两份才能对比。");
            return;
        }

        new DupCompareWindow(files, card.Title) { Owner = Window.GetWindow(this) }.Show();
    }

    private void RefreshDupMoveHint()
    {
        if (DupMoveHint is null)
            return;
        int n = _dupGroups.Sum(g => g.Files.Count(f => f.MoveAway));
        DupMoveHint.Text = n == 0
            ? "每组至少留一份。勾「移走」的会挪到你指定的文件夹。"
            : $"当前将移走 {n} 个文件。每组至少留一份。";
    }

    /// <summary>
    /// Refuses if any group would lose every copy, then collects the marked rows, asks for a
    /// destination and moves them. Example: a group of three with all three marked stops the whole
    /// run and names that group's index.
    /// </summary>
    private void RunDupMove(object sender, RoutedEventArgs e)
    {
        foreach (var card in _dupGroups)
        {
            if (card.Files.All(f => f.MoveAway))
            {
                Status($"第 {card.Index} 组全部勾了移走，请至少留一份。");
                return;
            }
        }

        var marked = _dupGroups.SelectMany(g => g.Files)
            .Where(r => r.MoveAway && r.File is not null)
            .Select(r => r.File!)
            .ToList();
        if (marked.Count == 0)
        {
            Status("先勾选要移走的重复文件。每组请至少留一份。");
            return;
        }

        var dlg = new OpenFolderDialog { Title = "重复文件移到哪里" };
        if (dlg.ShowDialog() != true)
            return;

        try
        {
            // The returned job lists what was actually moved; zero items is reported as a message,
            // not as an error.
            var job = DuplicateFinder.MoveExtras(marked, dlg.FolderName);
            Status(job.Items.Count == 0 ? "没有文件被移走。" : $"已移走 {job.Items.Count} 个重复文件。");
            RebuildListing();
            ShowUndoIfAny();
        }
        catch (Exception ex)
        {
            Status("移走失败：" + ShortError(ex.Message));
        }
    }

    // ============ 建夹 ============

    private void OnNameListText(object sender, TextChangedEventArgs e)
    {
        if (IsLoaded)
            RefreshMkdirHint();
    }

    private void ClearNameList(object sender, RoutedEventArgs e)
    {
        NameListBox.Text = "";
        RefreshMkdirHint();
    }

    /// <summary>
    /// The chosen destination becomes the browsed folder, because folder creation always targets
    /// _currentDir.
    /// </summary>
    private void PickMkdirDest(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "建到哪个文件夹里" };
        if (dlg.ShowDialog() != true)
            return;
        OpenDir(dlg.FolderName);
        RefreshMkdirHint();
    }

    /// <summary>
    /// Guards against controls that aren't created yet. The name preview and count come from
    /// ParseNames, which also reports how many lines it dropped. Example: five lines with one
    /// unusable gives 4 folders and 1 ignored.
    /// </summary>
    private void RefreshMkdirHint()
    {
        if (MkPreview is null || MkDestLabel is null)
            return;
        IReadOnlyList<string> names = FolderFactory.ParseNames(NameListBox?.Text ?? "", out int skipped);
        if (MkNamePreview is not null)
            MkNamePreview.ItemsSource = names.ToList();
        if (MkPreviewCount is not null)
            MkPreviewCount.Text = skipped > 0
                ? $"预览：{names.Count} 个文件夹（已忽略 {skipped} 行）"
                : $"预览：{names.Count} 个文件夹";
        // The destination label and its brush change with whether _currentDir exists; mixed mode
        // has no current folder.
        if (Directory.Exists(_currentDir))
        {
            MkDestLabel.Text = _currentDir;
            MkDestLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xEE, 0xF3, 0xFB));
            MkPreview.Text = names.Count == 0
                ? "在左边写名单，或用右下角按序号生成。右边会即时预览。"
                : $"将在所选目录创建 {names.Count} 个文件夹。";
        }
        else
        {
            MkDestLabel.Text = "尚未选择目录";
            MkDestLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0xA6, 0xBB));
            MkPreview.Text = "先点「选择目录」，再写名单。右边是即将创建的文件夹预览。";
        }
    }

    // ============ 空夹 ============

    private void RefreshEmptyFolders()
    {
        // Finds empty folders under the browsed folder, including nested ones. In mixed mode or
        // without a folder, both the list and _emptyDirs are cleared.
        if (EmptyList is null)
            return;

        if (!Directory.Exists(_currentDir))
        {
            _emptyDirs = Array.Empty<string>();
            EmptyList.ItemsSource = Array.Empty<string>();
            if (EmptyHintText is not null)
                EmptyHintText.Text = "左边先打开一个文件夹，这里会自动列出其中的空夹。";
            return;
        }

        // A search error also clears the list, so RunEmptyClean can't act on results from an
        // earlier scan.
        try
        {
            _emptyDirs = EmptyFolderCleaner.Find(_currentDir);
            EmptyList.ItemsSource = _emptyDirs.ToList();
            if (EmptyHintText is not null)
            {
                EmptyHintText.Text = _emptyDirs.Count == 0
                    ? "「" + Path.GetFileName(_currentDir) + "」里没有空文件夹。"
                    : $"在「{Path.GetFileName(_currentDir)}」下找到 {_emptyDirs.Count} 个空文件夹（含子目录）。";
            }
        }
        catch (Exception ex)
        {
            _emptyDirs = Array.Empty<string>();
            EmptyList.ItemsSource = Array.Empty<string>();
            Status("查找空夹失败：" + ShortError(ex.Message));
        }
    }

    // ============ 时间 ============

    private void RefreshTimeList()
    {
        // Rebuilds the candidate rows from the working set and keeps previous checks by path. If
        // nothing was checked before, which includes the first build, every row starts checked.
        // Example: with 1 of 3 checked, a rebuild keeps just that one checked; if all were
        // unchecked, all come back checked.
        if (TimeList is null)
            return;

        var selected = _timeRows.Where(r => r.IsChecked).Select(r => r.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool hasSelection = selected.Count > 0;
        _suppressTimeCheck = true;
        _timeRows.Clear();
        foreach (var f in _files)
        {
            var row = new TimeStampRow
            {
                Name = f.Name,
                Path = f.FullPath,
                CurrentTime = f.LastWrite.ToString("yyyy-MM-dd HH:mm:ss"),
                IsChecked = !hasSelection || selected.Contains(f.FullPath),
            };
            row.PropertyChanged += OnTimeRowChecked;
            _timeRows.Add(row);
        }
        _suppressTimeCheck = false;
        SyncTimeMasterCheck();
        UpdateTimeHint();
    }

    private void OnTimeRowChecked(object? sender, PropertyChangedEventArgs e)
    {
        if (_suppressTimeCheck || e.PropertyName != nameof(TimeStampRow.IsChecked))
            return;
        SyncTimeMasterCheck();
        UpdateTimeHint();
    }

    /// <summary>
    /// Uses the same all-or-none cycle as the browse master box.
    /// </summary>
    private void OnTimeMasterCheckClick(object sender, RoutedEventArgs e)
    {
        if (_timeRows.Count == 0)
        {
            SyncTimeMasterCheck();
            return;
        }

        bool allChecked = _timeRows.All(r => r.IsChecked);
        bool next = !allChecked;
        _suppressTimeCheck = true;
        foreach (var row in _timeRows)
            row.IsChecked = next;
        _suppressTimeCheck = false;
        SyncTimeMasterCheck();
        UpdateTimeHint();
    }

    /// <summary>
    /// Three-state box like SyncMasterCheck: false for none checked, true for all, null for a
    /// partial selection.
    /// </summary>
    private void SyncTimeMasterCheck()
    {
        if (TimeMasterCheck is null)
            return;
        TimeMasterCheck.IsEnabled = _timeRows.Count > 0;
        if (_timeRows.Count == 0)
        {
            TimeMasterCheck.IsChecked = false;
            return;
        }

        if (_timeRows.All(r => !r.IsChecked))
            TimeMasterCheck.IsChecked = false;
        else if (_timeRows.All(r => r.IsChecked))
            TimeMasterCheck.IsChecked = true;
        else
            TimeMasterCheck.IsChecked = null;
    }

    private void UpdateTimeHint()
    {
        if (TimeHintText is null)
            return;

        int selected = _timeRows.Count(r => r.IsChecked);
        TimeHintText.Text = _timeRows.Count == 0
            ? "左边先勾一些文件（或不勾则处理本层可见文件），这里会列出候选文件。"
            : selected == 0
                ? $"共 {_timeRows.Count} 个候选，请勾选要改时间的文件。"
                : $"已勾 {selected} / {_timeRows.Count} 个。点应用只改勾选的这些。";
    }

    /// <summary>
    /// Deletes the folders from the last scan after confirmation. When this tab is active, the
    /// rebuild that follows scans again through RefreshAction.
    /// </summary>
    private void RunEmptyClean(object sender, RoutedEventArgs e)
    {
        if (_emptyDirs.Count == 0)
        {
            Status("当前目录没有可删的空文件夹。");
            return;
        }

        if (MessageBox.Show(
                $"将删除 {_emptyDirs.Count} 个空文件夹。可撤销。",
                "星河工具箱",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Information)
            != MessageBoxResult.OK)
            return;

        try
        {
            var job = EmptyFolderCleaner.Delete(_emptyDirs);
            Status($"已删除 {job.Items.Count} 个空文件夹。");
            RebuildListing();
            ShowUndoIfAny();
        }
        catch (Exception ex)
        {
            Status("删除失败：" + ShortError(ex.Message));
        }
    }

    /// <summary>
    /// Fills the hour, minute and second pickers with zero-padded values starting at 00, so each
    /// SelectedIndex equals its number, and preselects the current moment.
    /// </summary>
    private void InitStampPicker()
    {
        var now = DateTime.Now;
        for (int h = 0; h < 24; h++)
            StampHour.Items.Add(h.ToString("00"));
        for (int m = 0; m < 60; m++)
        {
            var s = m.ToString("00");
            StampMinute.Items.Add(s);
            StampSecond.Items.Add(s);
        }

        StampCalendar.SelectedDate = now.Date;
        StampCalendar.DisplayDate = now.Date;
        StampDateButton.Content = now.ToString("yyyy-MM-dd");
        StampHour.SelectedIndex = now.Hour;
        StampMinute.SelectedIndex = now.Minute;
        StampSecond.SelectedIndex = now.Second;
    }

    private void OpenStampCalendar(object sender, RoutedEventArgs e)
    {
        StampDatePopup.IsOpen = true;
    }

    /// <summary>
    /// Shows the picked day on the button and closes the popup if it is still open.
    /// </summary>
    private void OnStampDatePicked(object sender, SelectionChangedEventArgs e)
    {
        if (StampCalendar.SelectedDate is not { } day)
            return;
        StampDateButton.Content = day.ToString("yyyy-MM-dd");
        if (StampDatePopup.IsOpen)
            StampDatePopup.IsOpen = false;
    }

    /// <summary>
    /// Combines the selected day (today if none) with the pickers, relying on index equalling
    /// value; an index of −1 for no selection clamps to 0.
    /// </summary>
    private DateTime ReadStamp()
    {
        var date = StampCalendar.SelectedDate ?? DateTime.Today;
        int hour = Math.Clamp(StampHour.SelectedIndex, 0, 23);
        int minute = Math.Clamp(StampMinute.SelectedIndex, 0, 59);
        int second = Math.Clamp(StampSecond.SelectedIndex, 0, 59);
        return new DateTime(date.Year, date.Month, date.Day, hour, minute, second);
    }

    /// <summary>
    /// Targets are files of the working set whose time row is checked; checked rows no longer in
    /// _files are skipped. The message distinguishes having no candidates from having no selection.
    /// </summary>
    private void RunStamp(object sender, RoutedEventArgs e)
    {
        var selected = _timeRows.Where(r => r.IsChecked).Select(r => r.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var targets = _files.Where(f => selected.Contains(f.FullPath)).ToList();
        if (targets.Count == 0)
        {
            Status(_timeRows.Count == 0 ? "左边先有文件。" : "先勾选要改时间的文件。");
            return;
        }

        var target = ReadStamp();
        if (MessageBox.Show(
                $"将把已勾选的 {targets.Count} 个文件的修改时间改成 {target:yyyy-MM-dd HH:mm:ss}。可撤销。",
                "星河工具箱",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Information)
            != MessageBoxResult.OK)
            return;

        try
        {
            // Zero items in the returned job means no file's time changed.
            var job = TimeStampEditor.Apply(targets, target);
            Status(job.Items.Count == 0 ? "时间没有变化。" : $"已改 {job.Items.Count} 个文件的时间。");
            RebuildListing();
            ShowUndoIfAny();
        }
        catch (Exception ex)
        {
            Status("改时间失败：" + ShortError(ex.Message));
        }
    }

    /// <summary>
    /// The chosen file goes through every check in LoadNameList.
    /// </summary>
    private void OpenNameList(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "打开名单", Filter = "文本|*.txt;*.csv|所有文件|*.*" };
        if (dlg.ShowDialog() == true)
            LoadNameList(dlg.FileName);
    }

    /// <summary>
    /// Screens text pasted into the name box, rejecting text over 160,000 characters or text that
    /// doesn't look like a list. When lines were dropped or the text exceeds 4,000 characters, the
    /// paste is cancelled and the box is replaced with the cleaned names, discarding its earlier
    /// content. Otherwise the paste goes through unchanged.
    /// </summary>
    private void OnNameListPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText))
            return;

        var text = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string ?? "";
        if (text.Length > 160_000 || !FolderFactory.LooksLikeTextList(text))
        {
            e.CancelCommand();
            Status("粘贴的内容不是文件夹名单。请用一行一个名字的文本。");
            return;
        }

        var names = FolderFactory.ParseNames(text, out int skipped);
        if (names.Count == 0)
        {
            e.CancelCommand();
            Status("粘贴的内容里没有可用的文件夹名。");
            return;
        }

        if (skipped > 0 || text.Length > 4000)
        {
            e.CancelCommand();
            NameListBox.Text = string.Join(Environment.NewLine, names);
            Status(skipped > 0
                ? $"已填入 {names.Count} 个名字，去掉了 {skipped} 行不可用的内容。"
                : $"已填入 {names.Count} 个名字。");
        }

        RefreshMkdirHint();
    }

    /// <summary>
    /// Generates numbered names. Any value that fails to parse, or is 0, takes a default: start 1,
    /// count 10, digits 2. Example: empty fields give ten names from SequenceNames, starting at 1
    /// with 2 digits.
    /// </summary>
    private void FillSequence(object sender, RoutedEventArgs e)
    {
        try
        {
            _ = int.TryParse(MkStart.Text, out int start);
            _ = int.TryParse(MkCount.Text, out int count);
            _ = int.TryParse(MkDigits.Text, out int digits);
            var names = FolderFactory.SequenceNames(SeqPrefix.Text, start == 0 ? 1 : start, count == 0 ? 10 : count, digits == 0 ? 2 : digits);
            NameListBox.Text = string.Join(Environment.NewLine, names);
            RefreshMkdirHint();
        }
        catch (Exception ex)
        {
            Status("填入名单失败：" + ShortError(ex.Message));
        }
    }

    /// <summary>
    /// Creates folders in _currentDir from the name box. Without a folder, a picker opens and
    /// cancelling aborts. Dropped lines are removed from the box first, so it shows the names
    /// actually used.
    /// </summary>
    private void RunMkdir(object sender, RoutedEventArgs e)
    {
        var names = FolderFactory.ParseNames(NameListBox.Text, out int skipped);
        if (names.Count == 0)
        {
            Status("先写下文件夹名字，一行一个。");
            return;
        }


        if (!Directory.Exists(_currentDir))
        {
            var dlg = new OpenFolderDialog { Title = "建到哪个文件夹里" };
            if (dlg.ShowDialog() != true)
                return;
            OpenDir(dlg.FolderName);
            RefreshMkdirHint();
        }

        if (skipped > 0)
            NameListBox.Text = string.Join(Environment.NewLine, names);

        try
        {
            var result = FolderFactory.Create(_currentDir, names, AlsoEmptyFile.IsChecked == true);
            ShowUndoIfAny();
            // The listing is rebuilt even while the pane is hidden on this tab, so the new folders
            // are there when another tab shows it.
            RebuildListing();

            // No folder created, some names skipped and none already existing means the
            // destination or every name was unusable; any other zero-created result means the
            // names already exist.
            if (result.Created == 0 && result.Skipped > 0 && result.Existed == 0)
            {
                Status("没法在所选目录建夹，或名字都不可用。");
                return;
            }

            if (result.Created == 0)
            {
                Status("这些名字已经存在，没有新建。");
                return;
            }

            Status($"已建夹 {result.Created} 个" + (AlsoEmptyFile.IsChecked == true ? "，并放了空 txt" : "") + "。");
            RefreshMkdirHint();
        }
        catch (Exception ex)
        {
            Status("建夹失败：" + ShortError(ex.Message));
        }
    }

    // ============ 撤销 / 状态 ============

    private void UndoLast(object sender, RoutedEventArgs e)
    {
        // Restores the newest job in UndoStore after confirmation, shows the message Restore
        // returns, then rebuilds so restored names and files appear.
        var job = UndoStore.Latest();
        if (job is null)
        {
            Status("没有可撤销的记录。");
            ShowUndoIfAny();
            return;
        }

        if (MessageBox.Show($"撤销「{job.Title}」共 {job.Items.Count} 项？", "星河工具箱",
                MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
            return;

        var outcome = UndoStore.Restore(job);
        Status(outcome);
        RebuildListing();
        ShowUndoIfAny();
    }

    /// <summary>
    /// Shows the undo button only when a job exists, labelled with that job's title.
    /// </summary>
    private void ShowUndoIfAny()
    {
        var job = UndoStore.Latest();
        UndoLastBtn.Visibility = job is null ? Visibility.Collapsed : Visibility.Visible;
        UndoLastBtn.Content = job is null ? "撤销上一步" : "撤销「" + job.Title + "」";
    }

    // ============ 名单文件 ============

    private void LoadNameList(string path)
    {
        // Checks run from cheapest to costliest: extension denylist, existence, a 160,000-byte
        // size cap, a look at the first bytes, then a text heuristic and parsing. Any I/O error
        // ends in a shortened status message.
        try
        {
            var ext = Path.GetExtension(path);
            if (new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".pdf", ".zip", ".exe", ".mp3", ".mp4" }
                    .Contains(ext, StringComparer.OrdinalIgnoreCase))
            {
                Status("这不是名单文件。请打开 txt 或 csv，每行一个文件夹名。");
                return;
            }

            var info = new FileInfo(path);
            if (!info.Exists)
            {
                Status("找不到这个文件。");
                return;
            }

            if (info.Length > 160_000)
            {
                Status("名单文件太大。");
                return;
            }

            if (LooksLikeBinaryFile(path))
            {
                Status("这不是名单文件。");
                return;
            }

            // ReadAllText detects a byte order mark and otherwise reads the file as UTF-8.
            var text = File.ReadAllText(path);
            if (!FolderFactory.LooksLikeTextList(text))
            {
                Status("文件内容不是文本名单。");
                return;
            }

            var names = FolderFactory.ParseNames(text, out int skipped);
            if (names.Count == 0)
            {
                Status("文件里没有可用的文件夹名。");
                return;
            }

            NameListBox.Text = string.Join(Environment.NewLine, names);
            Status(skipped > 0 ? $"已读入 {names.Count} 个名字，去掉了 {skipped} 行。" : $"已读入 {names.Count} 个名字。");
            RefreshMkdirHint();
        }
        catch (Exception ex)
        {
            Status("打不开这个名单：" + ShortError(ex.Message));
        }
    }

    /// <summary>
    /// Every status message passes through ShortError, so at most 160 characters are shown.
    /// </summary>
    private void Status(string text)
    {
        StatusText.Text = ShortError(text);
    }

    /// <summary>
    /// Cuts text to 160 characters and appends an ellipsis. Example: a 200-character message shows
    /// its first 160 characters followed by …, and null or empty input gives an empty string.
    /// </summary>
    private static string ShortError(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        return text.Length <= 160 ? text : text[..160] + "…";
    }

    /// <summary>防止把二进制文件当名单读。</summary>
    private static bool LooksLikeBinaryFile(string path)
    {
        // Reads at most the first 512 bytes; a known signature or any zero byte counts as binary.
        // An empty file reads 0 bytes and counts as text.
        using var stream = File.OpenRead(path);
        var head = new byte[512];
        int read = stream.Read(head, 0, head.Length);
        if (read >= 8 && head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47)
            return true; // PNG
        if (read >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF)
            return true; // JPEG
        if (read >= 4 && head[0] == 0x25 && head[1] == 0x50 && head[2] == 0x44 && head[3] == 0x46)
            return true; // PDF
        for (int i = 0; i < read; i++)
        {
            if (head[i] == 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Flat string view of a FileEntry for the export preview grid; values are formatted before
    /// binding, with the time as yyyy-MM-dd HH:mm:ss.
    /// </summary>
    public sealed class ExportPreviewRow
    {
        public string Name { get; init; } = "";
        public string Location { get; init; } = "";
        public string Directory { get; init; } = "";
        public string FullPath { get; init; } = "";
        public string Extension { get; init; } = "";
        public string Size { get; init; } = "";
        public string LastWrite { get; init; } = "";
    }
}
