/*
 * Runs the sign-in flow: a click logs in with this device's identity, keeps the returned token,
 * loads the current user and opens the main window before closing itself.
 */
using System;
using Belvalio.Core;
using System.Windows;

namespace Belvalio.App;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        // The app ends only when closing leaves no window open; after a login the main window is
        // already shown.
        Closed += delegate { if (Application.Current.Windows.Count == 0) Application.Current.Shutdown(); };
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        LoginButton.IsEnabled = false;
        StatusText.Text = "正在登录…";
        try
        {
            var result = await App.Api.MockLoginAsync(DeviceIdentity.GetOrCreate(), DeviceIdentity.DisplayName, "local");
            // An empty token stops here without saving anything, and the finally block re-enables
            // the button.
            if (string.IsNullOrWhiteSpace(result.Token))
            {
                StatusText.Text = "登录没有返回凭证，请看 API 是否已启动。";
                return;
            }
            ProtectedStore.SaveToken(result.Token);
            // Set before MeAsync so that call uses the new token.
            App.Api.SetToken(result.Token);
            var me = await App.Api.MeAsync();
            if (!string.IsNullOrWhiteSpace(result.KickedFrom))
                MessageBox.Show($"同一账号最多两台设备，已将「{result.KickedFrom}」请下线。", "阅音工具包");
            App.ShowMain(me);
            Close();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }
}
