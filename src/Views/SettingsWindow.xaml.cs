/*
 * Backs the settings window by filling the controls from the service's current configuration; each
 * control handler writes its field back into that same configuration object, then saves and
 * re-applies it through the service. Color, preset and custom-English changes go through
 * SaveAndApply, which refreshes the controls first, while the startup, hotkey and update toggles
 * save directly. Only the startup toggle and reset call ApplyAutoStart. Update checking reports
 * failure or up-to-date in a message box and otherwise opens UpdateDialog. Import, export and
 * reset work on the configuration as a whole, and closing the window saves once more.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using LiveCursor.Models;
using LiveCursor.Services;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace LiveCursor.Views;

/// <summary>
/// 设置窗口：常规（颜色/预设/开机自启/快捷键开关/配置导入导出）
/// / 关于与更新。
///
/// 自定义颜色器与更新确认对话框都以设置窗口为 Owner（传入 this）。
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Shared application service; every handler reads and writes settings through its
    /// Config.Current.
    /// </summary>
    private readonly AppService _service;

    public SettingsWindow(AppService service)
    {
        InitializeComponent();
        _service = service;
        // Preset buttons are built once before the first refresh; RefreshFromConfig never touches
        // them.
        BuildPresetButtons();
        RefreshFromConfig();
    }

    // ---------- 构建与刷新 ----------

    /// <summary>按预设表动态生成预设按钮。</summary>
    private void BuildPresetButtons()
    {
        // Clearing first keeps a repeated call from duplicating the buttons.
        PresetPanel.Children.Clear();
        foreach (var preset in ColorPresets.All)
        {
            var btn = new Button
            {
                Content = preset.Description,
                Height = 30,
                Margin = new Thickness(0, 0, 8, 0),
                Tag = preset
            };
            btn.Click += OnPresetClick;
            PresetPanel.Children.Add(btn);
        }
    }

    /// <summary>
    /// Copies the current configuration into the controls. The preview brushes come from the
    /// service's ChineseColor and EnglishColor, while the hex texts come straight from the config
    /// strings.
    /// </summary>
    private void RefreshFromConfig()
    {
        var config = _service.Config.Current;

        // 颜色预览
        ChinesePreview.Background = new System.Windows.Media.SolidColorBrush(_service.ChineseColor);
        ChineseHex.Text = config.ChineseColorHex;

        EnglishPreview.Background = new System.Windows.Media.SolidColorBrush(_service.EnglishColor);
        EnglishHex.Text = config.EnglishColorHex;

        ChkCustomEnglish.IsChecked = config.UseCustomEnglishColor;
        BtnEnglishColor.IsEnabled = config.UseCustomEnglishColor;
        // When the custom English color is off, its picker button is disabled and its preview is
        // dimmed to 35% opacity rather than hidden.
        EnglishPreview.Opacity = config.UseCustomEnglishColor ? 1.0 : 0.35;

        // 常规
        ChkAutoStart.IsChecked = config.AutoStart;
        ChkHotkeys.IsChecked = config.EnableHotkeys;

        // 关于与更新
        ChkAutoUpdate.IsChecked = config.AutoUpdate;
        VersionText.Text = _service.Updater.CurrentVersion;
    }

    // ---------- 颜色 ----------

    private void OnChangeChineseColor(object sender, RoutedEventArgs e)
    {
        // The dialog starts from the service's current color; only an OK result (ShowDialog
        // returning true) writes the new value, so cancelling leaves the config untouched.
        var dialog = new ColorPickerDialog(_service.ChineseColor)
        {
            Owner = this
        };
        if (dialog.ShowDialog() == true)
        {
            _service.Config.Current.ChineseColorHex = ToHex(dialog.SelectedColor);
            SaveAndApply();
        }
    }

    private void OnChangeEnglishColor(object sender, RoutedEventArgs e)
    {
        var dialog = new ColorPickerDialog(_service.EnglishColor)
        {
            Owner = this
        };
        if (dialog.ShowDialog() == true)
        {
            _service.Config.Current.EnglishColorHex = ToHex(dialog.SelectedColor);
            SaveAndApply();
        }
    }

    private void OnCustomEnglishChanged(object sender, RoutedEventArgs e)
    {
        // A null (indeterminate) check state counts as off.
        _service.Config.Current.UseCustomEnglishColor = ChkCustomEnglish.IsChecked == true;
        SaveAndApply();
    }

    private void OnPresetClick(object sender, RoutedEventArgs e)
    {
        // The pattern match ignores any sender that is not a Button carrying a PresetOption in its
        // Tag.
        if (sender is Button { Tag: ColorPresets.PresetOption preset })
        {
            ColorPresets.Apply(_service.Config.Current, preset);
            SaveAndApply();
        }
    }

    // ---------- 常规 ----------

    private void OnAutoStartChanged(object sender, RoutedEventArgs e)
    {
        _service.Config.Current.AutoStart = ChkAutoStart.IsChecked == true;
        // The startup setting is applied before it is saved, and unlike the color settings,
        // ApplyConfig is not called for it.
        _service.Config.ApplyAutoStart();
        _service.Config.Save();
    }

    private void OnHotkeysChanged(object sender, RoutedEventArgs e)
    {
        _service.Config.Current.EnableHotkeys = ChkHotkeys.IsChecked == true;
        _service.Config.Save();
        _service.ApplyConfig();    // 立即重新应用配置
    }

    // ---------- 关于与更新 ----------

    private void OnAutoUpdateChanged(object sender, RoutedEventArgs e)
    {
        _service.Config.Current.AutoUpdate = ChkAutoUpdate.IsChecked == true;
        _service.Config.Save();
    }

    private async void OnCheckUpdate(object sender, RoutedEventArgs e)
    {
        // The button is disabled while the check runs so it cannot be started twice; the finally
        // block restores it on every exit path, including the early returns.
        BtnCheckUpdate.IsEnabled = false;
        BtnCheckUpdate.Content = "检查中...";
        try
        {
            var result = await _service.Updater.CheckForUpdateAsync();

            if (!result.Success)
            {
                MessageBox.Show(this, "检查更新失败：" + result.Error, "检查更新",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A successful result without a manifest is treated the same as having no update.
            if (!result.UpdateAvailable || result.Manifest == null)
            {
                MessageBox.Show(this, "已是最新版本。", "检查更新",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 记住已提醒的版本，避免本次会话内重复自动弹窗
            _service.Config.Current.LastPromptedVersion = result.Manifest.Version;
            // Saving before the dialog opens keeps the recorded version even when the dialog goes
            // on to apply the update and shut the application down.
            _service.Config.Save();

            ShowUpdateDialog(result.Manifest);
        }
        finally
        {
            BtnCheckUpdate.IsEnabled = true;
            BtnCheckUpdate.Content = "检查更新...";
        }
    }

    /// <summary>更新确认弹窗入口（以当前窗口为 Owner）。</summary>
    public void ShowUpdateDialog(UpdateManifest manifest)
    {
        var dialog = new UpdateDialog(_service.Updater, manifest, _service.Updater.CurrentVersion)
        {
            Owner = this
        };
        dialog.ShowDialog();
    }

    // ---------- 配置导入导出 / 恢复默认 ----------

    private void OnImport(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "导入配置",
            Filter = "LiveCursor 配置文件 (*.json)|*.json|所有文件 (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) == true)
        {
            // On failure, nothing is refreshed or applied and a warning is shown. On success, the
            // controls are refreshed before the service re-applies the imported settings.
            if (_service.Config.Import(dialog.FileName))
            {
                RefreshFromConfig();
                _service.ApplyConfig();
            }
            else
            {
                MessageBox.Show(this, "配置文件无效或读取失败。", "导入失败",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    private void OnExport(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "导出配置",
            Filter = "LiveCursor 配置文件 (*.json)|*.json",
            DefaultExt = ".json",
            AddExtension = true,
            FileName = "live_cursor.config.json"
        };
        if (dialog.ShowDialog(this) == true)
        {
            // The chosen path has .json appended when the user types a name without an extension,
            // because AddExtension is set with that DefaultExt.
            _service.Config.Export(dialog.FileName);
            MessageBox.Show(this, "配置已导出。", "导出成功",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void OnReset(object sender, RoutedEventArgs e)
    {
        // Only an explicit Yes resets. After the reset, the auto-start setting is applied again,
        // then the controls and the running app are brought in line with the defaults.
        if (MessageBox.Show(this, "确定恢复所有配置为默认值吗？", "恢复默认",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            _service.Config.ResetToDefault();
            _service.Config.ApplyAutoStart();
            RefreshFromConfig();
            _service.ApplyConfig();
        }
    }

    // ---------- 公共 ----------

    private void SaveAndApply()
    {
        // The controls are refreshed first, then the settings are persisted, then the service
        // re-applies them; every color and preset change goes through this order.
        RefreshFromConfig();
        _service.Config.Save();
        _service.ApplyConfig();
    }

    /// <summary>
    /// Formats RGB only and drops alpha: R 255, G 128, B 0 gives #FF8000.
    /// </summary>
    private static string ToHex(System.Windows.Media.Color color) =>
        $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    protected override void OnClosed(EventArgs e)
    {
        // 关闭前再确保一次落盘
        _service.Config.Save();
        base.OnClosed(e);
    }
}
