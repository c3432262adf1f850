using System.Text;

namespace Belvalio.Core.Vision;

/// <summary>One recognised line and where on the page it sits.</summary>
/// <param name="Text">The characters Tesseract recognised.</param>
/// <param name="Top">
/// Pixel rows of the line's box, top edge inclusive. Tesseract coordinates count
/// <b>down</b> the page: a smaller number is higher on the page.
/// </param>
/// <param name="Bottom">Pixel rows of the line's box, bottom edge inclusive.</param>
/// <param name="Left">Pixel columns of the line's box, left edge inclusive.</param>
public readonly record struct OcrLine(string Text, int Top, int Bottom, int Left);

/// <summary>
/// Turns recognised lines into paragraphs.
/// <para>
/// Lines are read top to bottom, then left to right. A line starts a new paragraph
/// when the clear space above it is more than <see cref="GapFactor"/> line heights,
/// or when it sits close below the previous line but its left edge is more than
/// three line heights away from that line's.
/// </para>
/// </summary>
public static class TextLayout
{
    /// <summary>
    /// How many line heights of clear space count as a paragraph break.
    /// </summary>
    private const double GapFactor = 0.85;

    /// <summary>
    /// Lays OCR lines out as paragraphs, one entry per paragraph, in reading order.
    /// </summary>
    public static IReadOnlyList<string> Paragraphs(IReadOnlyList<OcrLine> lines)
    {
        // Blank lines are dropped before sorting, so they never break or join paragraphs.
        List<OcrLine> ordered = lines
            .Where(l => !string.IsNullOrWhiteSpace(l.Text))
            .OrderBy(l => l.Top)
            .ThenBy(l => l.Left)
            .ToList();

        // An empty input, or all-blank lines, gives an empty list.
        if (ordered.Count == 0)
        {
            return Array.Empty<string>();
        }

        var paragraphs = new List<string>();
        var current = new StringBuilder(ordered[0].Text.Trim());
        OcrLine previous = ordered[0];

        for (int index = 1; index < ordered.Count; index++)
        {
            OcrLine line = ordered[index];
            string text = line.Text.Trim();

            // A line is about as tall as the text it holds, so height is a measure of
            // the gap to expect between two lines of the same paragraph.
            int height = Math.Max(8, Math.Max(previous.Bottom - previous.Top, line.Bottom - line.Top));

            // The gap is negative when boxes overlap, which keeps such lines in the same
            // paragraph.
            int gap = line.Top - previous.Bottom;
            // A close line whose left edge moves well away from the previous line's
            // begins a new paragraph, as a first-line indent does.
            bool indented = gap < height && Math.Abs(line.Left - previous.Left) > height * 3;

            // Example: two 20-pixel-tall lines with a gap of 18 break, because 18 > 17; a gap of
            // 17 joins.
            if (gap > height * GapFactor || indented)
            {
                // The first paragraph always starts non-empty, because ordered[0] has text.
                if (current.Length > 0)
                {
                    paragraphs.Add(current.ToString());
                }
                current.Clear();
                current.Append(text);
            }
            else
            {
                Join(current, text);
            }

            // Each line is compared only with the one directly before it, not with the paragraph's
            // first line.
            previous = line;
        }

        if (current.Length > 0)
        {
            paragraphs.Add(current.ToString());
        }

        return paragraphs;
    }

    /// <summary>
    /// Falls back to the page text when no line data exists: splits on blank lines and
    /// joins the engine's own line breaks within a paragraph.
    /// </summary>
    public static IReadOnlyList<string> ParagraphsFromPlain(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<string>();
        }

        var paragraphs = new List<string>();
        var current = new StringBuilder();

        // Lone '\r' is not treated as a break and is removed by Trim at line ends.
        foreach (string line in raw.Replace("\r\n", "\n").Split('\n'))
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                if (current.Length > 0)
                {
                    paragraphs.Add(current.ToString());
                    current.Clear();
                }
                continue;
            }

            // Join handles an empty builder too; this branch only states the start of a paragraph.
            if (current.Length == 0)
            {
                current.Append(trimmed);
            }
            else
            {
                Join(current, trimmed);
            }
        }

        if (current.Length > 0)
        {
            paragraphs.Add(current.ToString());
        }

        return paragraphs;
    }

    /// <summary>Joins paragraphs with a blank line between them.</summary>
    public static string JoinParagraphs(IEnumerable<string> paragraphs)
    {
        // Empty and whitespace-only paragraphs are dropped, so no extra blank lines appear.
        return string.Join("\n\n", paragraphs.Select(p => p.Trim()).Where(p => p.Length > 0));
    }

    /// <summary>
    /// Starts another line inside a paragraph. A space is only right between Latin
    /// words: joining CJK lines with one leaves a gap where Chinese prints none.
    /// </summary>
    private static void Join(StringBuilder paragraph, string line)
    {
        // The first line of a paragraph gets no leading space.
        if (paragraph.Length == 0)
        {
            paragraph.Append(line);
            return;
        }
        if (line.Length == 0)
        {
            return;
        }

        char last = paragraph[^1];
        // No space is added when either side of the seam is a CJK ideograph; Latin on both sides
        // gets one space.
        if (IsCjk(last) || IsCjk(line[0]))
        {
            paragraph.Append(line);
        }
        else
        {
            paragraph.Append(' ').Append(line);
        }
    }

    /// <summary>
    /// Only the CJK Unified Ideographs block; CJK punctuation and full-width forms count as
    /// non-CJK.
    /// </summary>
    private static bool IsCjk(char c) => c is >= '\u4E00' and <= '\u9FFF';
}
