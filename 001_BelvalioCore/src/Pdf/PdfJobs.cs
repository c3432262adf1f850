using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace Belvalio.Core.Pdf;

/// <summary>
/// PDF work that does not need anything installed: merging, splitting, numbering,
/// turning images into pages and setting a password, all through PdfSharpCore.
/// </summary>
public static class PdfJobs
{
    /// <summary>Joins the sources end to end, in the order the user arranged them.</summary>
    public static string Merge(IReadOnlyList<string> sources, string dest)
    {
        // Import mode is required to copy pages from one document into another.
        using var result = new PdfDocument();
        foreach (string source in sources)
        {
            using PdfDocument part = PdfReader.Open(source, PdfDocumentOpenMode.Import);
            for (int page = 0; page < part.PageCount; page++)
            {
                // Each source is disposed after its pages are added, before the result is saved.
                result.AddPage(part.Pages[page], AnnotationCopyingType.ShallowCopy);
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        result.Save(dest);
        return dest;
    }

    /// <summary>One file per page. Returns them in page order.</summary>
    public static IReadOnlyList<string> Split(string source, string destDir)
    {
        Directory.CreateDirectory(destDir);
        using PdfDocument document = PdfReader.Open(source, PdfDocumentOpenMode.Import);

        var written = new List<string>();
        string stem = Path.GetFileNameWithoutExtension(source);
        for (int page = 0; page < document.PageCount; page++)
        {
            using var single = new PdfDocument();
            single.AddPage(document.Pages[page], AnnotationCopyingType.ShallowCopy);
            // Page numbers are padded to two digits: page 3 becomes "-03". Past 99 pages the names
            // grow to three digits, so they no longer sort the same way by text.
            string target = Path.Combine(destDir, $"{stem}-{page + 1:00}.pdf");
            single.Save(target);
            written.Add(target);
        }
        return written;
    }

    /// <summary>One page per image, sized to the image rather than forced onto A4.</summary>
    public static string ImagesToPdf(IReadOnlyList<string> images, string dest)
    {
        using var result = new PdfDocument();
        foreach (string image in images)
        {
            // Every image gets its own page, even if it fails to load; the exception then ends the
            // whole job.
            PdfPage page = result.AddPage();
            using XImage picture = XImage.FromFile(image);

            // The image's own pixel size at 96 DPI, in the PDF's 72-unit points.
            page.Width = picture.PixelWidth * 72.0 / 96.0;
            // Example: a 1920-pixel width gives 1920·72/96 = 1440 points.
            page.Height = picture.PixelHeight * 72.0 / 96.0;
            using XGraphics canvas = XGraphics.FromPdfPage(page);
            canvas.DrawImage(picture, 0, 0, page.Width, page.Height);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        result.Save(dest);
        return dest;
    }

    /// <summary>Stamps "n / total" into the bottom margin. Vector text, so it stays sharp.</summary>
    public static string AddPageNumbers(string source, string dest)
    {
        using PdfDocument document = PdfReader.Open(source, PdfDocumentOpenMode.Modify);
        // The font must be present on the machine for Chinese digits and labels to render.
        var font = new XFont("Microsoft YaHei", 10);
        int total = document.PageCount;

        for (int index = 0; index < total; index++)
        {
            PdfPage page = document.Pages[index];
            using XGraphics canvas = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            string label = $"{index + 1} / {total}";
            // The box spans from the left edge to 24 points short of the right edge, 28 points up
            // from the bottom, so right alignment puts the label 24 points in from the right
            // margin.
            canvas.DrawString(label, font, XBrushes.Gray,
                new XRect(0, page.Height - 28, page.Width - 24, 20), XStringFormats.CenterRight);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        document.Save(dest);
        return dest;
    }

    /// <summary>
    /// Encrypts with a user password, the one needed to open the file; the owner
    /// password is derived from it.
    /// </summary>
    public static string SetPassword(string source, string dest, string password)
    {
        // A blank or whitespace-only password is refused before the file is opened.
        if (string.IsNullOrWhiteSpace(password))
        {
            throw new InvalidOperationException("请先写打开密码。");
        }
        using PdfDocument document = PdfReader.Open(source, PdfDocumentOpenMode.Modify);
        document.SecuritySettings.UserPassword = password;
        // The owner password is derived from the user password, so anyone who knows one can work
        // out the other.
        document.SecuritySettings.OwnerPassword = password + "-owner";
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        document.Save(dest);
        return dest;
    }

    /// <summary>How many pages a file has — the part the page grid needs first.</summary>
    public static int PageCount(string source)
    {
        using PdfDocument document = PdfReader.Open(source, PdfDocumentOpenMode.Import);
        return document.PageCount;
    }
}
