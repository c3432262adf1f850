using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace Belvalio.Core.Files;

/// <summary>读文件里的字：纯文本文件，以及 .docx 和 .xlsx 里的文字。</summary>
public static class FileContent
{
    private static readonly HashSet<string> TextExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".csv", ".log", ".json", ".xml", ".html", ".htm", ".ini", ".yaml", ".yml",
    };

    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Mc = "http://schemas.openxmlformats.org/markup-compatibility/2006";

    public static bool CanRead(string path)
    {
        var ext = Path.GetExtension(path);
        return TextExt.Contains(ext) || ext.Equals(".docx", StringComparison.OrdinalIgnoreCase)
                                     || ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>文件里的文字；不支持的类型、损坏或打不开的文件给 null。</summary>
    public static string? Read(string path)
    {
        if (!CanRead(path)) return null;
        try
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext is not (".docx" or ".xlsx"))
            {
                // 有 BOM 按 BOM，没有就当 UTF-8。
                using var reader = new StreamReader(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                return reader.ReadToEnd();
            }
            using var zip = ZipFile.OpenRead(path);
            return ext == ".docx" ? ReadDocx(zip) : ReadXlsx(zip);
        }
        catch { return null; }
    }

    /// <summary>正文的每个段落一行，只取段落自己的字（文本框里的段落另起一行）；制表符和换行照原样。
    /// 文本框在 mc:Fallback 里还有一份旧格式的副本，不再读。</summary>
    private static string ReadDocx(ZipArchive zip)
    {
        var doc = Load(zip, "word/document.xml") ?? throw new InvalidDataException("不是 Word 文档。");
        var lines = doc.Descendants(W + "p").Where(p => !p.Ancestors(Mc + "Fallback").Any())
            .Select(p => string.Concat(p.Descendants().Where(e => e.Ancestors(W + "p").First() == p).Select(e =>
            e.Name == W + "t" ? e.Value
            : e.Name == W + "tab" ? "\t"
            : e.Name == W + "br" || e.Name == W + "cr" ? "\n"
            : "")));
        return string.Join("\n", lines);
    }

    /// <summary>每张表一段，每行一行，格子之间用制表符。</summary>
    private static string ReadXlsx(ZipArchive zip)
    {
        var shared = Load(zip, "xl/sharedStrings.xml")?.Root?.Elements(S + "si")
            .Select(si => string.Concat(si.Descendants(S + "t").Select(t => t.Value))).ToList() ?? [];
        var sheets = zip.Entries
            .Where(e => e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase) && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.FullName.Length).ThenBy(e => e.FullName, StringComparer.Ordinal)
            .ToList();
        if (sheets.Count == 0) throw new InvalidDataException("不是 Excel 表格。");
        var parts = new List<string>();
        foreach (var entry in sheets)
        {
            using var stream = entry.Open();
            var rows = XDocument.Load(stream).Descendants(S + "row").Select(row => string.Join("\t", row.Elements(S + "c").Select(c =>
            {
                var value = c.Element(S + "v")?.Value ?? "";
                return (string?)c.Attribute("t") switch
                {
                    "s" => int.TryParse(value, out var i) && i >= 0 && i < shared.Count ? shared[i] : "",
                    "inlineStr" => string.Concat(c.Descendants(S + "t").Select(t => t.Value)),
                    _ => value,
                };
            })));
            parts.Add(string.Join("\n", rows));
        }
        return string.Join("\n\n", parts);
    }

    private static XDocument? Load(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name);
        if (entry is null) return null;
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }
}
