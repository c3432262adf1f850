/*
 * Yes/no dialog that shows a file path in full, including on hover. Either button sets
 * DialogResult and closes. The caller reads DontAskAgain from the checkbox after the dialog
 * returns.
 */
namespace Belvalio.App;

public partial class OpenAfterExportDialog {
    // 暴露给外层读取，外层不用直接碰内部控件。
    public bool DontAskAgain => MuteBox.IsChecked == true;

    public OpenAfterExportDialog(string path) {
        InitializeComponent();
        // 悬停能看到全路径，Text 本身仍然是原值。
        PathText.Text = path;
        PathText.ToolTip = path;
    }

    void Yes_Click(object sender, System.Windows.RoutedEventArgs e) { DialogResult = true; Close(); }
    void No_Click(object sender, System.Windows.RoutedEventArgs e) { DialogResult = false; Close(); }
}
