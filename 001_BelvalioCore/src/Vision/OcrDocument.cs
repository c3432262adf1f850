namespace Belvalio.Core.Vision;

/// <summary>
/// Text recognised in an image.
/// </summary>
public sealed class OcrDocument
{
    /// <summary>Recognised text, one entry per paragraph.</summary>
    public IReadOnlyList<string> Paragraphs { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Joining is left to TextLayout, so paragraph separators come from there, not from this class.
    /// </summary>
    public string Plain => TextLayout.JoinParagraphs(Paragraphs);
}
