/*
 * Boots the tray application and routes its command-line modes. OnStartup first checks for a
 * watchdog child-process launch, then registers crash handlers, then handles the one-shot debug
 * switches, each of which ends the process without starting the service. Only the normal path
 * starts AppService, the watchdog, the tray icon and an optional delayed update check. The
 * settings and debug windows are each kept as a single instance that is reused until it is closed.
 * On exit the tray is disposed before the service is shut down.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using LiveCursor.Models;
using LiveCursor.Services;
using LiveCursor.Views;
using WpfApplication = System.Windows.Application;

namespace LiveCursor;

public partial class App : WpfApplication
{
    /// <summary>
    /// Shared configuration instance; it is handed to AppService in the constructor and read here
    /// for startup and update settings.
    /// </summary>
    private readonly ConfigManager _config = new();
    private TrayIconManager? _tray;
    private SettingsWindow? _settingsWindow;
    private MainWindow? _debugWindow;
    /// <summary>
    /// Kept in a field so the one-shot update timer stays referenced until it fires.
    /// </summary>
    private System.Threading.Timer? _updateCheckTimer;

    public AppService Service { get; }

    public App()
    {
        Service = new AppService(_config);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Watchdog 子进程模式：通过 --watchdog pid 启动
        if (e.Args.Length >= 2 && string.Equals(e.Args[0], "--watchdog", StringComparison.OrdinalIgnoreCase))
        {
            // Watchdog mode needs at least two arguments, with the first matched
            // case-insensitively; it runs and then shuts this process down instead of continuing
            // normal startup.
            Watchdog.Run(e.Args);
            Shutdown();
            return;
        }

        // 全局异常处理：确保崩溃时也能恢复光标
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // Both handlers are attached before the debug switches, so crashes in those modes are
        // logged too; the watchdog branch above returns before this point.
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

        if (e.Args.Contains("--debug-save-cursors"))
        {
            CursorManager.SaveDebugCursors();
            Shutdown();
            return;
        }

        if (e.Args.Contains("--debug-apply"))
        {
            CursorManager.DebugApply();
            Shutdown();
            return;
        }

        if (e.Args.Contains("--debug-ime"))
        {
            InputStateMonitor.DebugDumpImeState();
            Shutdown();
            return;
        }

        if (e.Args.Contains("--debug-check-update"))
        {
            // Unlike the other switches, this one does not shut down here; RunDebugUpdateCheck
            // calls Shutdown itself after its synchronous check and download.
            RunDebugUpdateCheck();
            return;
        }

        // The service starts only after every debug switch has been ruled out, so none of those
        // modes starts it.
        Service.Start();

        Service.SettingsHotkeyPressed += (_, _) => ShowSettingsWindow();

        // 启动守护进程
        Watchdog.StartIfNeeded();

        _tray = new TrayIconManager(Service, ShowSettingsWindow);
        _tray.Initialize();

        // 自动检查更新（后台静默）
        if (_config.Current.AutoUpdate && !string.IsNullOrWhiteSpace(_config.Current.UpdateUrl))
        {
            ScheduleBackgroundUpdateCheck();
        }

        // The debug window opens when asked for explicitly or when the config does not request a
        // minimized start; otherwise the tray shows a balloon instead.
        if (e.Args.Contains("--debug-window") || !_config.Current.StartMinimized)
        {
            ShowDebugWindow();
        }
        else
        {
            _tray.ShowStartupBalloon();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        _tray = null;
        Service.Shutdown();
        base.OnExit(e);
    }

    private void ShowSettingsWindow()
    {
        // Single-instance window: an existing one is shown again and brought forward, and the
        // Closed handler clears the field so the next call builds a fresh window.
        if (_settingsWindow is not null)
        {
            _settingsWindow.Show();
            _settingsWindow.Activate();
            return;
        }

        _settingsWindow = new SettingsWindow(Service);
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
    }

    private void ShowDebugWindow()
    {
        // Same single-instance pattern as ShowSettingsWindow.
        if (_debugWindow is not null)
        {
            _debugWindow.Show();
            _debugWindow.Activate();
            return;
        }

        _debugWindow = new MainWindow(Service);
        _debugWindow.Closed += (_, _) => _debugWindow = null;
        _debugWindow.Show();
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        WriteCrashLog(e.Exception);
        Service.RestoreCursorsSafely();
        // Handled stays false, so WPF still treats the exception as unhandled and the process
        // terminates, but only after the log is written and the cursors are restored.
        e.Handled = false;
    }

    /// <summary>
    /// The timer is due after five seconds with an infinite period, so the callback runs exactly
    /// once, on a thread-pool thread rather than the UI thread.
    /// </summary>
    private void ScheduleBackgroundUpdateCheck()
    {
        // 延迟 5 秒，避免启动时阻塞
        _updateCheckTimer = new System.Threading.Timer(_ =>
        {
            BackgroundUpdateCheck();
        }, null, TimeSpan.FromSeconds(5), System.Threading.Timeout.InfiniteTimeSpan);
    }

    private void BackgroundUpdateCheck()
    {
        try
        {
            // Blocks this pool thread on the async check; a failed, empty or no-update result ends
            // silently.
            var result = Service.Updater.CheckForUpdateAsync().GetAwaiter().GetResult();
            if (!result.Success || !result.UpdateAvailable || result.Manifest is null)
            {
                return;
            }

            // 避免重复提示同一个版本
            if (string.Equals(result.Manifest.Version, _config.Current.LastPromptedVersion, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The version is recorded and saved before the dialog is shown, so any later check
            // that finds the same version returns early whatever the user chooses.
            _config.Current.LastPromptedVersion = result.Manifest.Version;
            _config.Save();

            // The dialog is a window and must be created on the UI thread; Invoke also blocks this
            // pool thread until the modal dialog closes.
            Dispatcher.Invoke(() => ShowUpdateDialog(result.Manifest));
        }
        catch
        {
            // 后台检查失败不打扰用户
        }
    }

    private void ShowUpdateDialog(UpdateManifest manifest)
    {
        var dialog = new UpdateDialog(Service.Updater, manifest, Service.Updater.CurrentVersion);
        dialog.ShowDialog();
    }

    private void RunDebugUpdateCheck()
    {
        try
        {
            // 确保配置已加载（--debug-check-update 跳过了正常启动流程）
            _config.Load();

            // Runs on the UI thread and blocks it for the check and any download; all failures are
            // swallowed, so Shutdown is always reached.
            var result = Service.Updater.CheckForUpdateAsync().GetAwaiter().GetResult();
            if (result.Success && result.UpdateAvailable && result.Manifest is not null)
            {
                Service.Updater.DownloadUpdateAsync(result.Manifest).GetAwaiter().GetResult();
            }
        }
        catch
        {
        }

        Shutdown();
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object, so only values that are actually Exception instances
        // get logged.
        if (e.ExceptionObject is Exception ex)
        {
            WriteCrashLog(ex);
        }
    }

    private static void WriteCrashLog(Exception ex)
    {
        try
        {
            // Entries go to crash.log in a LiveCursor folder under the roaming application data
            // directory, each stamped with local time and followed by a blank line; any I/O
            // failure is swallowed so logging never throws from inside a crash handler.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LiveCursor");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "crash.log");
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
