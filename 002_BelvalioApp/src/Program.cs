/*
 * Real entry point. It runs the Velopack startup hook first, then creates, initializes and runs
 * the WPF App on an STA thread.
 */
using System;
using Velopack;
using Belvalio.App;

namespace Belvalio.App;

public static class Program {
    // 本地 Velopack 自更新探针：收到 --velopack-* 钩子参数就静默处理后退出。
    // 必须留在真实启动入口里。
    [STAThread]
    public static void Main(string[] args) {
        VelopackApp.Build().Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
