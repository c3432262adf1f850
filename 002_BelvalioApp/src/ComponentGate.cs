/*
 * Makes sure a downloadable component is present before a feature uses it. EnsureAsync loads the
 * manifest only when none is cached and returns at once if the component is ready. Otherwise it
 * asks the user, showing the item's description and size, and on OK opens a modal progress window.
 * That window starts the download once it is loaded and sets DialogResult true only on success;
 * cancelling or an error ends as false.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Belvalio.Core.Components;

namespace Belvalio.App;

/// <summary>
/// 缺组件时的决定点。先解释用途和大小，再问一次。
/// </summary>
internal static class ComponentGate
{
    public static async Task<bool> EnsureAsync(Window owner, string id)
    {
        try
        {
            if (ComponentStore.LastManifest is null) await ComponentStore.LoadManifestAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, $"读不到组件清单。请检查网络。\n{Short(ex.Message)}", "阅音工具包");
            // If the manifest cannot be loaded, the user is never asked about the download.
            return false;
        }
        if (ComponentStore.IsReady(id)) return true;

        var item = ComponentStore.LastManifest?.Items.FirstOrDefault(i => i.Id == id);
        var title = item?.Title ?? id;
        var about = item?.About ?? "第一次用需要下载到软件自己的目录，不装到系统里。";
        // Whole megabytes with a minimum of 1: 500 KB shows 1 MB and 52,428,800 bytes shows 50 MB.
        var size = item is null ? "" : $"大约 {Math.Max(1, item.Bytes / 1024 / 1024)} MB。";
        var ask = MessageBox.Show(owner,
            $"{about}\n{size}\n下载只放在本软件目录，不会改系统环境。",
            $"需要「{title}」", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (ask != MessageBoxResult.OK) return false;

        var w = new ComponentProgressWindow(id, title) { Owner = owner };
        return w.ShowDialog() == true;
    }

    private static string Short(string text) => text.Length > 160 ? text[..157] + "…" : text;
}

/// <summary>
/// 单独窗口画进度条。下载不是不透明菊花。
/// </summary>
public partial class ComponentProgressWindow : Window
{
    private readonly System.Threading.CancellationTokenSource _cts = new();
    private readonly string _id;

    public ComponentProgressWindow(string id, string title)
    {
        InitializeComponent();
        _id = id;
        TitleText.Text = "正在下载「" + title + "」";
        Loaded += async (_, _) => await RunAsync();
        // The title bar's close button cancels like the Cancel button; the window closes once the
        // download has stopped and DialogResult is set.
        Closing += (_, e) => { if (DialogResult is null) { e.Cancel = true; _cts.Cancel(); } };
    }

    private async Task RunAsync()
    {
        // Progress captures the UI context it is created on, so this callback can update the
        // controls directly.
        var progress = new Progress<ComponentProgress>(p =>
        {
            StageText.Text = p.Stage;
            // With an unknown total of zero, the bar and the size text stay as they are, which
            // avoids dividing by zero.
            if (p.Total > 0)
            {
                Bar.Value = Math.Min(100, p.Received * 100.0 / p.Total);
                DetailText.Text = $"{p.Received / 1024 / 1024} / {Math.Max(1, p.Total / 1024 / 1024)} MB";
            }
        });
        try
        {
            await ComponentStore.EnsureAsync(_id, progress, _cts.Token);
            // A DialogResult must be set first so that the Closing handler allows the window to
            // close.
            DialogResult = true;
            Close();
        }
        catch (OperationCanceledException) { DialogResult = false; Close(); }
        catch (Exception ex) { MessageBox.Show(this, "下载没完成。\n" + (ex.Message.Length > 160 ? ex.Message[..157] + "…" : ex.Message), "阅音工具包"); DialogResult = false; Close(); }
    }

    /// <summary>
    /// This only signals the token; the window closes through the catch blocks in RunAsync.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts.Cancel();
}
