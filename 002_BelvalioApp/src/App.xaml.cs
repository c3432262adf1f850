/*
 * Starts the app: a handler keeps the UI thread alive after unhandled exceptions and shows a
 * shortened message, then the app folders, settings, undo cleanup, API client and component feed
 * are set up in that order before the main window opens for a guest. Settings and Api are shared
 * statics whose initializers hold only until startup replaces them.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Belvalio.Core;
using Belvalio.Core.Components;

namespace Belvalio.App;

public partial class App : Application
{
    public static AppSettings Settings { get; private set; } = new();
    public static ApiClient Api { get; private set; } = new("http://127.0.0.1:4100/api");
    // 用户是否已登录。
    public static bool IsSignedIn { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            args.Handled = true;
            var msg = args.Exception.Message ?? "未知错误";
            // A 200-character message becomes its first 157 characters plus an ellipsis.
            if (msg.Length > 160) msg = msg[..157] + "…";
            MessageBox.Show($"刚才这一步没做完。\n{msg}", "阅音工具包", MessageBoxButton.OK, MessageBoxImage.Warning);
        };

        AppPaths.Ensure();
        Settings = AppSettings.Load();
        // This has to run after loading, since it reads the retention days from the loaded
        // settings.
        UndoStore.CleanupExpired(Settings.UndoKeepDays);
        Api = new ApiClient(Settings.ApiBaseUrl);

        // 组件来自设置里的地址，默认是官网。
        ComponentStore.FeedRoot = Settings.FeedRoot;

        // 没有账号壳。直接让客户进入可用的工具箱。
        ShowMain(Guest());
    }
    /// <summary>没有登录时使用的本机临时客户信息。</summary>
    public static MeResponse Guest() => new()
    {
        User = new PublicUser { Nickname = "未登录" }
    };

    public static void ShowLogin()
    {
        new LoginWindow().Show();
    }

    public static void ShowMain(MeResponse me)
    {
        new MainWindow(me).Show();
    }
}
