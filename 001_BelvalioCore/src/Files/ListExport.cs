/*
 * Writes a list of FileEntry records to a text file, either as CSV or as an Excel XML spreadsheet.
 * Both writers first turn the ExportField flags into an ordered column list through Resolve, where
 * each column carries its header, a value getter and width bounds. They then build the whole file
 * in a StringBuilder and write it in one call as UTF-8 with a byte order mark. The spreadsheet
 * writer also sizes each column from its widest cell through FitWidth and DisplayWidth.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace Belvalio.Core.Files;

/// <summary>名单往外一写 —— 纯写文本文件，不碰电脑里任何别的东西。</summary>
public static class ListExport
{
    /// <summary>
    /// Used by the two-argument overloads and by Resolve when the flags are zero, giving a single
    /// file-name column.
    /// </summary>
    public static readonly ExportField DefaultFields = ExportField.Name;

    public static void WriteCsv(string path, IReadOnlyList<FileEntry> files)
        => WriteCsv(path, files, DefaultFields);

    public static void WriteExcel(string path, IReadOnlyList<FileEntry> files)
        => WriteExcel(path, files, DefaultFields);

    public static void WriteCsv(string path, IReadOnlyList<FileEntry> files, ExportField fields)
    {
        // Column order is fixed by the sequence of checks in Resolve, not by which flags the
        // caller lists.
        var cols = Resolve(fields);
        var sb = new StringBuilder();
        // The header row comes first, and every cell goes through Csv so that commas, quotes or
        // line breaks inside a value stay in one field.
        sb.AppendLine(string.Join(",", cols.Select(c => Csv(c.Header))));
        foreach (var f in files)
            sb.AppendLine(string.Join(",", cols.Select(c => Csv(c.Value(f)))));
        // This overwrites any existing file at path. UTF8Encoding(true) writes the byte order mark:
        // Excel 认这个就知道中文，不会乱码。
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    public static void WriteExcel(string path, IReadOnlyList<FileEntry> files, ExportField fields)
    {
        var cols = Resolve(fields);
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<?mso-application progid=\"Excel.Sheet\"?>");
        sb.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");
        sb.AppendLine("<Worksheet ss:Name=\"文件名单\"><Table>");
        // 每一列按这一列里最长的那个定宽度（中文按两个字宽算），打开就能看全，不用再点一下自动列宽。
        foreach (var c in cols)
        {
            // Each column scans every row once, so the work grows with columns times rows.
            var w = FitWidth(c, files);
            sb.Append("<Column ss:AutoFitWidth=\"0\" ss:Width=\"")
              .Append(w.ToString("0", CultureInfo.InvariantCulture)).AppendLine("\"/>");
        }
        // The header is written as an ordinary row, and every cell is typed as String, so sizes
        // and dates stay as text in the sheet.
        WriteRow(sb, cols.Select(c => c.Header).ToList());
        foreach (var f in files) WriteRow(sb, cols.Select(c => c.Value(f)).ToList());
        sb.AppendLine("</Table></Worksheet></Workbook>");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    // ---- 用哪些列来写 ----

    private static IReadOnlyList<ExportColumn> Resolve(ExportField fields)
    {
        // With no flags set, the export falls back to the name column instead of writing a table
        // with no columns.
        if (fields == 0) fields = DefaultFields;
        var list = new List<ExportColumn>();
        // The two numbers on each column are the minimum and maximum widths that FitWidth clamps
        // to.
        if (fields.HasFlag(ExportField.Name))
            list.Add(new("文件名", f => f.Name, 160, 280));
        if (fields.HasFlag(ExportField.Location))
            list.Add(new("相对位置", f => f.LocationLabel, 140, 260));
        if (fields.HasFlag(ExportField.Directory))
            list.Add(new("所在目录", f => f.Directory, 200, 360));
        if (fields.HasFlag(ExportField.FullPath))
            list.Add(new("完整路径", f => f.FullPath, 260, 420));
        if (fields.HasFlag(ExportField.Extension))
            list.Add(new("扩展名", f => f.Extension, 64, 88));
        if (fields.HasFlag(ExportField.Size))
            list.Add(new("大小", f => f.SizeLabel, 80, 110));
        // Last-write times are written with the fixed pattern shown, down to the second.
        if (fields.HasFlag(ExportField.LastWrite))
            list.Add(new("修改时间", f => f.LastWrite.ToString("yyyy-MM-dd HH:mm:ss"), 150, 180));
        return list;
    }

    private readonly record struct ExportColumn(string Header, Func<FileEntry, string> Value, double MinWidth, double MaxWidth);

    /// <summary>这一列该多宽。</summary>
    private static double FitWidth(ExportColumn column, IReadOnlyList<FileEntry> files)
    {
        // Starting from the header means a column is never narrower than its own title, unless
        // MaxWidth cuts it.
        var longest = DisplayWidth(column.Header);
        foreach (var f in files)
        {
            var w = DisplayWidth(column.Value(f));
            if (w > longest) longest = w;
        }
        // Example: a longest value of 10 units gives 10 * 7.5 + 20 = 95, so the name column is
        // raised to its minimum of 160. A value of 40 units gives 320, which is cut to 280.
        return Math.Clamp(longest * 7.5 + 20, column.MinWidth, column.MaxWidth);
    }

    /// <summary>一行字占几个字宽 —— 汉字两个，别的一个。</summary>
    private static int DisplayWidth(string text)
    {
        var n = 0;
        // Any char above 127 counts as two, not only Chinese ones. For example, "报告.pdf" is 2 + 2
        // + 1 + 1 + 1 + 1 = 8.
        foreach (var ch in text) n += ch > 127 ? 2 : 1;
        return n;
    }

    private static void WriteRow(StringBuilder sb, IReadOnlyList<string> cells)
    {
        sb.Append("<Row>");
        foreach (var c in cells)
            sb.Append("<Cell><Data ss:Type=\"String\">").Append(Xml(c)).Append("</Data></Cell>");
        sb.AppendLine("</Row>");
    }

    /// <summary>
    /// Quotes are added only when needed, and inner quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    private static string Csv(string value)
        => value.Contains('"') || value.Contains(',') || value.Contains('\n') || value.Contains('\r')
            ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    /// <summary>
    /// The &amp; is replaced first; otherwise the &amp; inside the entities added afterwards would
    /// be escaped a second time.
    /// </summary>
    private static string Xml(string value)
        => value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
