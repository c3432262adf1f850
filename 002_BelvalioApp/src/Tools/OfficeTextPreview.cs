using Belvalio.Core.Files;

namespace Belvalio.App.Tools;

/// <summary>.docx / .xlsx 对比时只看文字，不排版。</summary>
internal static class OfficeTextPreview
{
    public static bool TryRead(string path, out string text)
    {
        var read = FileContent.Read(path);
        text = read ?? "";
        return read is not null;
    }
}
