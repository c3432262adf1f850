/*
 * Holds one document section as a heading plus its paragraphs, both empty by default.
 */
namespace Belvalio.Core.Files;

public sealed class DocSection
{
    public string Heading { get; init; } = "";
    public IReadOnlyList<string> Paragraphs { get; init; } = Array.Empty<string>();
}
