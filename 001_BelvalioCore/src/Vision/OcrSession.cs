using IOPath = System.IO.Path;
using Tesseract;
using Belvalio.Core.Components;

namespace Belvalio.Core.Vision;

/// <summary>
/// Runs Tesseract with the Chinese and English packs from the OCR component.
/// <para>
/// A page is read line by line, keeping each line's text and where it sits, and
/// TextLayout groups those lines into paragraphs. When no line data comes back, the
/// page's plain text is split into paragraphs instead.
/// </para>
/// </summary>
public sealed class OcrSession : IDisposable
{
    /// <summary>
    /// One engine is loaded per session and reused for every page; it holds the loaded language
    /// data, so the session must be disposed to free it.
    /// </summary>
    private readonly TesseractEngine engine;

    public OcrSession()
    {
        string data = ComponentStore.InstallDir(ComponentIds.Ocr);
        // Only the Chinese pack is checked before loading; a missing English pack surfaces from
        // the engine constructor instead.
        if (!File.Exists(IOPath.Combine(data, "chi_sim.traineddata")))
        {
            throw new InvalidOperationException("识字组件还没准备好。");
        }
        // "chi_sim+eng" loads both packs, so mixed Chinese and Latin lines are read in one pass.
        engine = new TesseractEngine(data, "chi_sim+eng", EngineMode.Default)
        {
            DefaultPageSegMode = PageSegMode.Auto,
        };
    }

    /// <summary>Reads one rendered page.</summary>
    public OcrDocument Read(string imagePath)
    {
        using Pix pix = Pix.LoadFromFile(imagePath);
        using Page page = engine.Process(pix);
        List<OcrLine> lines = ReadLines(page);
        // An empty line list, even when the page has text, falls back to the plain-text split.
        IReadOnlyList<string> paragraphs = lines.Count > 0
            ? TextLayout.Paragraphs(lines)
            : TextLayout.ParagraphsFromPlain(page.GetText());
        return new OcrDocument { Paragraphs = paragraphs };
    }

    /// <summary>
    /// Plain text of a page for the search index. Pages larger than
    /// <see cref="MaximumPageSide"/> on their long edge are scaled down first.
    /// </summary>
    public string ReadForSearch(string imagePath)
    {
        using Pix pix = Pix.LoadFromFile(imagePath);

        // Tracks only the copy this method creates, so the finally disposes it and never the
        // loaded pix.
        Pix? scaled = null;
        Pix source = pix;
        int longEdge = Math.Max(pix.Width, pix.Height);
        if (longEdge > MaximumPageSide)
        {
            // Example: a 3000×4000 page gives 2000 / 4000 = 0.5, scaling to 1500×2000.
            float factor = (float)MaximumPageSide / longEdge;
            scaled = pix.Scale(factor, factor);
            source = scaled;
        }
        try
        {
            using Page page = engine.Process(source, PageSegMode.Auto);
            // Callers always get a string, never null.
            return page.GetText() ?? "";
        }
        finally { scaled?.Dispose(); }
    }

    /// <summary>
    /// Collects the recognised text lines in the order Tesseract returns them, each with
    /// its bounding box. A line without a box gets an approximate position below the
    /// lines already read.
    /// </summary>
    private static List<OcrLine> ReadLines(Page page)
    {
        var lines = new List<OcrLine>();
        using ResultIterator iterator = page.GetIterator();
        // The loop body runs once before Next is called, so the first line is not skipped.
        iterator.Begin();
        do
        {
            string text = iterator.GetText(PageIteratorLevel.TextLine);
            if (string.IsNullOrWhiteSpace(text))
            {
                // Continue jumps to the while condition, so Next still advances past blank lines.
                continue;
            }
            if (!iterator.TryGetBoundingBox(PageIteratorLevel.TextLine, out Rect box))
            {
                // Fallback boxes step 24 pixels per kept line and are 18 tall, leaving a 6-pixel
                // gap, so TextLayout's minimum height of 8 keeps such lines in one paragraph.
                int approximateTop = lines.Count * 24;
                lines.Add(new OcrLine(text.Trim(), approximateTop, approximateTop + 18, 0));
            }
            else
            {
                lines.Add(new OcrLine(text.Trim(), box.Y1, box.Y2, box.X1));
            }
        }
        while (iterator.Next(PageIteratorLevel.TextLine));

        return lines;
    }

    public void Dispose() => engine.Dispose();

    // Longest page edge, in pixels, that the search path recognises at full size.
    private const int MaximumPageSide = 2000;
}
