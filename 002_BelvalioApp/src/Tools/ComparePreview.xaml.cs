/*
 * Before/after preview control with two visual states. One is an empty hint with a title and body,
 * the other a grid with two images and meta text. Each public method sets both visibilities
 * itself, so callers only choose which method to call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Belvalio.App.Tools;

/// <summary>
/// 媒体工具共用的前后对比预览。
///
/// 纯视觉块：显示几种状态用的图和元信息。
/// 什么时候显示什么由调用方控制。
/// </summary>
public partial class ComparePreview : UserControl {
    public ComparePreview() { InitializeComponent(); }

    /// <summary>空态——没选文件 / 正在选 / 采集失败。</summary>
    public void SetEmpty(string title, string body) {
        EmptyTitle.Text = title;
        EmptyBody.Text = body;
        EmptyHint.Visibility = Visibility.Visible;
        PreviewGrid.Visibility = Visibility.Collapsed;
        // Clearing both sources keeps the empty state from holding images left over from an
        // earlier file.
        BeforeImage.Source = null;
        AfterImage.Source = null;
    }

    /// <summary>已采集前后对比。</summary>
    public void ShowPair(BitmapSource before, BitmapSource after, string meta) {
        EmptyHint.Visibility = Visibility.Collapsed;
        PreviewGrid.Visibility = Visibility.Visible;
        BeforeImage.Source = before;
        AfterImage.Source = after;
        // The after image and AfterHint share one slot, and ShowBeforeOnly collapses the image, so
        // it has to be made visible again here.
        AfterImage.Visibility = Visibility.Visible;
        AfterHint.Visibility = Visibility.Collapsed;
        AfterTitle.Text = "处理后（还没保存）";
        MetaText.Text = meta;
    }

    /// <summary>只有 before，after 还没有或没跑成功，改显示提示文字。</summary>
    public void ShowBeforeOnly(BitmapSource before, string meta, string afterHint) {
        EmptyHint.Visibility = Visibility.Collapsed;
        PreviewGrid.Visibility = Visibility.Visible;
        BeforeImage.Source = before;
        // The slot swaps the image for hint text, and the title drops the unsaved note because
        // there is no result to save.
        AfterImage.Source = null;
        AfterImage.Visibility = Visibility.Collapsed;
        AfterHint.Text = afterHint;
        AfterHint.Visibility = Visibility.Visible;
        AfterTitle.Text = "处理后";
        MetaText.Text = meta;
    }
}
