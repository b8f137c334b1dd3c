/*
 * Drives the update confirmation. The constructor fills the title, version line and release notes
 * from the manifest. The update button downloads the package through UpdateManager and reports
 * percent progress into the bar and label. An empty path from the download means failure and
 * returns the dialog to a retryable state; a non-empty path is passed to ApplyUpdate, after which
 * the dialog closes and the application shuts down.
 */
using System.Threading;
using System.Windows;
using Application = System.Windows.Application;
using LiveCursor.Models;
using LiveCursor.Services;
using MessageBox = System.Windows.MessageBox;

namespace LiveCursor.Views;

/// <summary>
/// 发现新版本时的确认对话框：版本号 + 更新说明 + 下载 + 校验 +
/// 应用更新并退出。强制更新时隐藏"稍后更新"。
/// </summary>
public partial class UpdateDialog : Window
{
    private readonly UpdateManager _updater;
    private readonly UpdateManifest _manifest;
    /// <summary>
    /// Set for the duration of a download; it keeps a second click from starting another one.
    /// </summary>
    private bool _downloading;

    public UpdateDialog(UpdateManager updater, UpdateManifest manifest, string currentVersion)
    {
        InitializeComponent();
        _updater = updater;
        _manifest = manifest;

        TitleText.Text = manifest.Forced ? "必须更新到新版本" : "发现新版本";
        VersionText.Text = $"当前版本 v{currentVersion}  →  新版本 v{manifest.Version}";
        // A null or empty notes list is replaced by a single placeholder line, so the list is
        // never blank.
        NotesList.ItemsSource = manifest.Notes is { Count: > 0 }
            ? manifest.Notes
            : new[] { "（本次更新未提供说明）" };

        if (manifest.Forced)
        {
            BtnLater.Visibility = Visibility.Collapsed;   // 强制更新下隐藏稍后按钮
        }
    }

    private async void OnUpdate(object sender, RoutedEventArgs e)
    {
        if (_downloading) return;
        _downloading = true;
        BtnUpdate.IsEnabled = false;
        BtnLater.IsEnabled = false;
        BtnUpdate.Content = "正在下载...";
        ProgressPanel.Visibility = Visibility.Visible;

        // Progress<int> is created on the UI thread, so its callback runs there and can update the
        // controls directly.
        var progress = new System.Progress<int>(p =>
        {
            DownloadProgress.Value = p;
            PercentText.Text = $"正在下载更新包 {p}%";
        });

        // With CancellationToken.None, the download cannot be cancelled from this dialog, and
        // Later stays disabled until the download finishes.
        var file = await _updater.DownloadUpdateAsync(_manifest, progress, CancellationToken.None);

        if (string.IsNullOrEmpty(file))
        {
            _downloading = false;
            BtnUpdate.IsEnabled = true;
            BtnLater.IsEnabled = true;
            BtnUpdate.Content = "重试";
            ProgressPanel.Visibility = Visibility.Collapsed;
            MessageBox.Show(this, "下载或校验失败，请检查网络后重试。", "更新失败",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _updater.ApplyUpdate(file);     // 应用更新包后退出程序
        Close();
        Application.Current.Shutdown();
    }

    private void OnLater(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
