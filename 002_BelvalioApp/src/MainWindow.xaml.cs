using System.Windows;
using Belvalio.Core;

namespace Belvalio.App;

/// <summary>主窗口：一个工具一页，上面是昵称、登录和版本。</summary>
public partial class MainWindow : Window
{
    public MainWindow(MeResponse me)
    {
        InitializeComponent();
        NicknameText.Text = me.User?.Nickname ?? "未登录";
        // 游客没有用户 id，才给登录按钮。
        LoginButton.Visibility = string.IsNullOrEmpty(me.User?.Id) ? Visibility.Visible : Visibility.Collapsed;
        VersionText.Text = "版本 " + AppUpdater.DisplayVersion;
    }

    /// <summary>登录窗口登好后会开一个带用户的新主窗口，这个先关掉。</summary>
    private void Login_Click(object sender, RoutedEventArgs e)
    {
        App.ShowLogin();
        Close();
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var updater = AppUpdater.Create();
            if (!updater.IsInstalled)
            {
                MessageBox.Show(this, "这份软件不是安装版，不能在软件里更新。", "阅音工具包");
                return;
            }
            var update = await updater.CheckForUpdatesAsync();
            if (update is null)
            {
                MessageBox.Show(this, "已经是最新版本。", "阅音工具包");
                return;
            }
            await updater.DownloadUpdatesAsync(update);
            updater.ApplyUpdatesAndRestart(update.TargetFullRelease);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "检查更新没做成。\n" + ex.Message, "阅音工具包");
        }
    }
}
