/*
 * Creates Velopack update managers for a fixed release feed and formats the running assembly's
 * version for display.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using Velopack;

namespace Belvalio.App;

/// <summary>
/// 软件更新。软件内更新使用 Velopack，源就是本软件的官网。
/// </summary>
internal static class AppUpdater
{
    public const string FeedUrl = "https://updates.toolkit.example/releases";

    public static string DisplayVersion
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            // 界面只看主版本号 0.主.次。补丁号不展示。
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// Each call builds a new manager.
    /// </summary>
    public static UpdateManager Create() => new(FeedUrl);
}
