/*
 * Shows a path in Explorer. An existing file is opened with /select so it is highlighted;
 * otherwise the path itself is opened if it is a folder, or else its parent if that exists. Blank
 * paths do nothing.
 */
using System.Diagnostics;
using System.IO;

namespace Belvalio.App.Tools;

/// <summary>把一个保存好的路径交給本机的资源管理器：选中文件，或打开文件夹。</summary>
internal static class ShellReveal
{
    public static void FileOrFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        if (File.Exists(path))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            return;
        }
        var folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        if (folder is { Length: > 0 } && Directory.Exists(folder))
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
    }
}
