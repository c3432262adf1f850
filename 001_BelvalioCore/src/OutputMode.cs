using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvalio.Core;

/// <summary>「默认输出位置」取值：同目录加后缀 / 每次询问。
/// 软件根目录只作候选项出现（省略号菜单），不做默认值。</summary>
public enum OutputMode
{
    /// <summary>
    /// This is the first member, so a default OutputMode is SameFolderSuffix.
    /// </summary>
    SameFolderSuffix, // 源文件同目录加后缀（默认，不静默覆盖源文件）
    AskEveryTime,     // 每次询问（弹目录选择 / 拖入选目录）
}
