/*
 * Settings read by RenameEngine.BuildName. The three factory methods give presets: a last-write
 * date prefix, a two-digit sequence number before the name starting at 1, and lower case.
 */
namespace Belvalio.Core.Files;

/// <summary>批量命名的规则。</summary>
public sealed class RenameRule
{
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public string DeleteText { get; set; } = "";
    public string ReplaceFrom { get; set; } = "";
    public string ReplaceTo { get; set; } = "";

    public bool UseSequence { get; set; }
    public int SequenceStart { get; set; } = 1;
    /// <summary>
    /// BuildName clamps this to 1 through 8 digits.
    /// </summary>
    public int SequenceDigits { get; set; } = 2;
    public bool SequenceBeforeName { get; set; } = true;

    public bool UseDate { get; set; }
    /// <summary>
    /// An empty or whitespace value also makes BuildName fall back to yyyyMMdd.
    /// </summary>
    public string DateFormat { get; set; } = "yyyyMMdd";

    public NameCaseMode CaseMode { get; set; }

    public static RenameRule DateThenName() => new() { UseDate = true };
    public static RenameRule SequenceThenName() => new()
    {
        UseSequence = true, SequenceBeforeName = true, SequenceDigits = 2,
    };
    public static RenameRule LowerCase() => new() { CaseMode = NameCaseMode.Lower };
}
