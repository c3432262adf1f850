/*
 * Checks the PDF jobs on documents built with PdfSharpCore, where each page's width marks which
 * page it is. Widths reads a result back in page order, so merge and split order can be compared
 * as plain number arrays. Image pages, stamped page numbers and password protection are checked by
 * reopening the output with PdfReader.
 */
using Belvalio.Core.Pdf;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.Content;
using PdfSharpCore.Pdf.Content.Objects;
using PdfSharpCore.Pdf.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Belvalio.Core.Tests;

public sealed class PdfJobsTests : Sandbox
{
    /// <summary>A PDF whose pages are as wide as the numbers given, so order can be read back.</summary>
    private string MakePdf(string name, params double[] widths)
    {
        // Height is the same on every page; only the width tells pages apart.
        using var doc = new PdfDocument();
        foreach (var w in widths)
        {
            var page = doc.AddPage();
            page.Width = w;
            page.Height = 300;
        }
        var path = PathOf(name);
        doc.Save(path);
        return path;
    }

    private static double[] Widths(string path)
    {
        // Import mode is enough for reading sizes; widths are rounded to whole points before
        // comparing.
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return doc.Pages.Cast<PdfPage>().Select(p => Math.Round(p.Width.Point)).ToArray();
    }

    [Fact]
    public void MergeKeepsTheGivenOrder()
    {
        var a = MakePdf("a.pdf", 100);
        var b = MakePdf("b.pdf", 200, 210);
        // b comes before a, so the pages must read 200, 210, 100.
        var dest = PdfJobs.Merge([b, a], PathOf("out", "merged.pdf"));
        Assert.Equal([200, 210, 100], Widths(dest));
        Assert.Equal(3, PdfJobs.PageCount(dest));
    }

    [Fact]
    public void SplitWritesOneFileAPageInOrder()
    {
        var source = MakePdf("book.pdf", 100, 200, 300);
        // Parts are named from the source's name with a two-digit page number; pages[1] is the
        // second page, 200 wide.
        var pages = PdfJobs.Split(source, PathOf("parts"));
        Assert.Equal(["book-01.pdf", "book-02.pdf", "book-03.pdf"], pages.Select(Path.GetFileName));
        Assert.Equal([200.0], Widths(pages[1]));
    }

    [Fact]
    public void ImagesBecomePagesSizedToThem()
    {
        var wide = PathOf("wide.png");
        var tall = PathOf("tall.jpg");
        // 192×96 and 48×96 pixels; at 96 DPI the second becomes 36×72 points.
        using (var img = new Image<Rgba32>(192, 96, new Rgba32(200, 10, 10))) img.SaveAsPng(wide);
        using (var img = new Image<Rgba32>(48, 96, new Rgba32(10, 10, 200))) img.SaveAsJpeg(tall);

        // The two images use different formats, PNG and JPEG.
        var dest = PdfJobs.ImagesToPdf([wide, tall], PathOf("pics.pdf"));

        using var doc = PdfReader.Open(dest, PdfDocumentOpenMode.Import);
        Assert.Equal(2, doc.PageCount);
        // 96 pixels at 96 DPI are 72 points.
        Assert.Equal((144.0, 72.0), (doc.Pages[0].Width.Point, doc.Pages[0].Height.Point));
        Assert.Equal((36.0, 72.0), (doc.Pages[1].Width.Point, doc.Pages[1].Height.Point));
    }

    [Fact]
    public void PageNumbersAreStampedOnEveryPage()
    {
        var source = MakePdf("plain.pdf", 300, 300);
        var dest = PdfJobs.AddPageNumbers(source, PathOf("numbered.pdf"));

        using var doc = PdfReader.Open(dest, PdfDocumentOpenMode.Import);
        // The label is drawn as two-byte glyph ids: "1 / 2" and "2 / 2" are five glyphs each and
        // differ only in the first.
        var labels = Enumerable.Range(0, 2).Select(i => ContentReader.ReadContent(doc.Pages[i]).OfType<COperator>()
            .Where(op => op.OpCode.OpCodeName == OpCodeName.Tj)
            .SelectMany(op => op.Operands.OfType<CString>()).Single().Value).ToArray();
        // Ten bytes is five glyphs of two bytes each.
        Assert.All(labels, l => Assert.Equal(10, l.Length));
        // Skipping the first glyph's two bytes, the rest of the labels, " / 2", must match.
        Assert.Equal(labels[0][2..], labels[1][2..]);
        // Only the first glyph, the page number, differs.
        Assert.NotEqual(labels[0][..2], labels[1][..2]);
    }

    [Fact]
    public void PasswordIsNeededToOpenAndAnEmptyOneIsRefused()
    {
        var source = MakePdf("secret.pdf", 100);
        // A password of only whitespace is refused, and the next line checks that no file was
        // written.
        Assert.Throws<InvalidOperationException>(() => PdfJobs.SetPassword(source, PathOf("none.pdf"), " "));
        Assert.False(File.Exists(PathOf("none.pdf")));

        var dest = PdfJobs.SetPassword(source, PathOf("locked.pdf"), "pw123");

        // Opening must fail both with no password and with a wrong one.
        Assert.ThrowsAny<Exception>(() => PdfReader.Open(dest, PdfDocumentOpenMode.Import).Dispose());
        Assert.ThrowsAny<Exception>(() => PdfReader.Open(dest, "wrong", PdfDocumentOpenMode.Import).Dispose());
        // Only the right password opens the file and shows its single page.
        using var opened = PdfReader.Open(dest, "pw123", PdfDocumentOpenMode.Import);
        Assert.Equal(1, opened.PageCount);
    }
}
