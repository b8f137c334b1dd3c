/*
 * Shows a tray icon whose drawn dot reflects the AppService's paused flag and current input state,
 * with a menu for pause/resume, autostart, settings, about and exit. Initialize builds three
 * icons, the menu and the NotifyIcon once, then subscribes to the service's StateChanged event so
 * that UpdateTrayState refreshes the icon, tooltip and menu text. Menu handlers change the service
 * or its config and then call UpdateTrayState directly. Until Initialize runs, UpdateTrayState and
 * ShowStartupBalloon do nothing. Dispose unsubscribes, hides the icon and frees the native icon
 * handles.
 */
using LiveCursor.Interop;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LiveCursor.Services;

/// <summary>
/// 托盘图标与菜单管理器
/// - 状态托盘：中文蓝点、英文灰点、暂停描边灰圈
/// - 右键菜单：暂停/恢复变色、开机自启、打开设置、关于、退出
/// - 双击图标：打开设置窗口
/// </summary>
public class TrayIconManager : IDisposable
{
    // 托盘图标位图尺寸
    private const int TrayIconSize = 32;

    private readonly AppService _service;
    private readonly Action _showSettings;
    private NotifyIcon? _notifyIcon;
    private ToolStripMenuItem? _menuToggle;
    private ToolStripMenuItem? _menuAutoStart;
    private IconBundle? _icons;
    private bool _disposed;

    public TrayIconManager(AppService service, Action showSettings)
    {
        _service = service;
        _showSettings = showSettings;
    }

    public void Initialize()
    {
        // A second call returns early, so the icons, menu and subscription are never duplicated.
        if (_notifyIcon != null)
            return;

        // All three images are rendered once here; later state changes only swap which one is
        // shown.
        _icons = new IconBundle(
            CreateStateIcon(isChinese: true, paused: false),
            CreateStateIcon(isChinese: false, paused: false),
            CreateStateIcon(isChinese: false, paused: true));

        // 右键菜单
        _menuToggle = new ToolStripMenuItem("暂停变色") { CheckOnClick = false };
        _menuToggle.Click += OnToggleClick;

        // CheckOnClick is off, so the check mark is set only by UpdateTrayState from
        // Config.Current.AutoStart, never by the click itself.
        _menuAutoStart = new ToolStripMenuItem("开机自启") { CheckOnClick = false };
        _menuAutoStart.Click += OnAutoStartClick;

        var menuSettings = new ToolStripMenuItem("打开设置...");
        menuSettings.Click += (_, _) => _showSettings();

        var menuAbout = new ToolStripMenuItem("关于 LiveCursor");
        menuAbout.Click += (_, _) => ShowAbout();

        var menuExit = new ToolStripMenuItem("退出");
        menuExit.Click += (_, _) => ExitApplication();

        var contextMenu = new ContextMenuStrip();
        contextMenu.Items.Add(_menuToggle);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(_menuAutoStart);
        contextMenu.Items.Add(menuSettings);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(menuAbout);
        contextMenu.Items.Add(menuExit);

        // 托盘图标
        _notifyIcon = new NotifyIcon
        {
            Text = "LiveCursor 动标",
            Visible = true,
            ContextMenuStrip = contextMenu
        };
        // Double-click and the settings item call the same delegate.
        _notifyIcon.DoubleClick += (_, _) => _showSettings();

        // The config is synced before the first UpdateTrayState, so the initial autostart check
        // uses the synced value.
        _service.Config.SyncAutoStartFromRegistry();
        _service.StateChanged += OnStateChanged;
        UpdateTrayState();
    }

    public void UpdateTrayState()
    {
        if (_notifyIcon == null || _icons == null)
            return;

        bool paused = _service.IsPaused;
        bool isChinese = _service.CurrentInputState == InputLanguageState.Chinese;

        // Paused wins: while paused, the grey ring shows whatever the input state is. Otherwise,
        // Chinese picks the blue dot and every other state picks the grey dot.
        var icon = paused ? _icons.Paused : (isChinese ? _icons.Chinese : _icons.English);
        _notifyIcon.Icon = icon.Icon;
        _notifyIcon.Text = paused ? "LiveCursor 动标 - 已暂停" : 
            (isChinese ? "LiveCursor 动标 - 中文" : "LiveCursor 动标 - 英文");

        // 更新右键菜单
        if (_menuToggle != null)
            _menuToggle.Text = paused ? "恢复变色" : "暂停变色";

        if (_menuAutoStart != null)
            _menuAutoStart.Checked = _service.Config.Current.AutoStart;
    }

    public void ShowStartupBalloon()
    {
        // Before Initialize or after Dispose, the balloon is skipped.
        if (_notifyIcon is null) return;
        
        _notifyIcon.ShowBalloonTip(
            3000,
            "LiveCursor 动标",
            "光标颜色辨中英，输入状态不用试\n中文输入时光标变蓝，英文保持系统默认",
            ToolTipIcon.Info);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // The unsubscribe sits inside this check because the subscription is made only in
        // Initialize, which also creates _notifyIcon.
        if (_notifyIcon != null)
        {
            _service.StateChanged -= OnStateChanged;
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        // The icons are released only after the NotifyIcon has been hidden and disposed, so it
        // stops showing them before their handles are destroyed.
        _icons?.Dispose();
        _icons = null;
    }

    #region Private Methods

    private void OnStateChanged(object? sender, EventArgs e) => UpdateTrayState();

    private void OnToggleClick(object? sender, EventArgs e)
    {
        if (_service.IsPaused)
            _service.Resume();
        else
            _service.Pause();
        // The tray is refreshed here without relying on the service raising StateChanged.
        UpdateTrayState();
    }

    private void OnAutoStartClick(object? sender, EventArgs e)
    {
        // The flag is flipped first, then applied, then saved, so ApplyAutoStart sees the new
        // value.
        _service.Config.Current.AutoStart = !_service.Config.Current.AutoStart;
        _service.Config.ApplyAutoStart();
        _service.Config.Save();
        UpdateTrayState();
    }

    private void ShowAbout()
    {
        MessageBox.Show(
            "LiveCursor 动标\n\n" +
            "光标颜色辨中英，输入状态不用试\n\n" +
            "版本 1.1.0（正式版）\n" +
            "© 2026",
            "关于 LiveCursor",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    private void ExitApplication()
    {
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// 动态创建托盘状态图标
    /// </summary>
    private static IconBundle.IconHandle CreateStateIcon(bool isChinese, bool paused)
    {
        using var bitmap = new Bitmap(TrayIconSize, TrayIconSize);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // A transparent clear leaves the area outside the circle see-through on the taskbar.
            graphics.Clear(Color.Transparent);

            if (paused)
            {
                // 暂停：灰色描边圆圈
                using var pen = new Pen(Color.FromArgb(150, 130, 132, 138), 3f);
                // The ring spans 5 to 27 in the 32-pixel bitmap, so it is centred at 16,16.
                graphics.DrawEllipse(pen, 5, 5, 22, 22);
            }
            else
            {
                // 中文蓝点、英文灰点，中间绘制白色 I 形光标
                var fillColor = isChinese ? Color.FromArgb(0, 204, 255) : Color.FromArgb(158, 160, 166);
                using var brush = new SolidBrush(fillColor);
                // The dot spans 4 to 28, which also centres it at 16,16.
                graphics.FillEllipse(brush, 4, 4, 24, 24);

                using var white = new SolidBrush(Color.White);
                // This is the I-beam stem, covering x 15 to 17 and y 11 to 21. The two 8-pixel
                // bars below cap it at the top and bottom, all centred on x 16.
                graphics.FillRectangle(white, 15f, 11f, 2f, 10f);
                graphics.FillRectangle(white, 12f, 11f, 8f, 2f);
                graphics.FillRectangle(white, 12f, 19f, 8f, 2f);
            }
        }

        // GetHicon creates a new native handle, and Icon.FromHandle does not own it, so the raw
        // handle is kept alongside for DestroyIcon.
        var hIcon = bitmap.GetHicon();
        return new IconBundle.IconHandle(Icon.FromHandle(hIcon), hIcon);
    }

    private sealed class IconBundle : IDisposable
    {
        public IconHandle Chinese { get; }
        public IconHandle English { get; }
        public IconHandle Paused { get; }

        public IconBundle(IconHandle chinese, IconHandle english, IconHandle paused)
        {
            Chinese = chinese;
            English = english;
            Paused = paused;
        }

        public void Dispose()
        {
            // Each of the three icons has its wrapper disposed and then its native handle
            // destroyed.
            foreach (var handle in new[] { Chinese, English, Paused })
            {
                handle.Icon.Dispose();
                if (handle.HIcon != nint.Zero)
                    User32.DestroyIcon(handle.HIcon);
            }
        }

        public sealed record IconHandle(Icon Icon, nint HIcon);
    }

    #endregion
}
