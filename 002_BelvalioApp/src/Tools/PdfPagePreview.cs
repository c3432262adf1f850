using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;

namespace Belvalio.App.Tools;

/// <summary>把 PDF 的一页画成图，给对比窗口看。</summary>
internal static class PdfPagePreview
{
    /// <summary>那一页的图，长边不超过 maxLongEdge；页码不存在或画不出来给 null。</summary>
    public static BitmapSource? Render(string path, int pageIndex, int maxLongEdge)
    {
        try
        {
            // 正方形视口：页面按比例缩进去，长边就不会超过它。
            using var reader = DocLib.Instance.GetDocReader(path, new PageDimensions(maxLongEdge, maxLongEdge));
            if (pageIndex < 0 || pageIndex >= reader.GetPageCount()) return null;
            using var page = reader.GetPageReader(pageIndex);
            int width = page.GetPageWidth(), height = page.GetPageHeight();
            // PDF 底色是透明的，预览铺成白纸。
            var bgra = page.GetImage(new NaiveTransparencyRemover(255, 255, 255));
            var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, width * 4);
            bitmap.Freeze();
            return bitmap;
        }
        catch { return null; }
    }
}
