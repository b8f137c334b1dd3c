/*
 * Debug window that shows AppService's input language, text-mode and pause flags together with a
 * timestamped log. It subscribes to the service's Log and StateChanged events when built and
 * unsubscribes when closed. The toggle and refresh buttons call the service and then redraw the
 * status.
 */
using System.Windows;
using System.Windows.Media;
using LiveCursor.Models;
using LiveCursor.Services;

namespace LiveCursor;

public partial class MainWindow : Window
{
    private readonly AppService _service;

    public MainWindow(AppService service)
    {
        InitializeComponent();
        _service = service;
        _service.Log += OnLog;
        _service.StateChanged += OnStateChanged;
        UpdateStatus();
        AppendLog("调试窗口已打开。请将鼠标移到文本输入框内，切换中英文输入法观察光标颜色。");
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribing keeps the longer-lived service from calling into, or holding on to, a
        // closed window.
        _service.Log -= OnLog;
        _service.StateChanged -= OnStateChanged;
        base.OnClosed(e);
    }

    private void OnLog(object? sender, string message)
    {
        // Invoke marshals the call to this window's UI thread, so the handler works whichever
        // thread raises the event.
        Dispatcher.Invoke(() => AppendLog(message));
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(UpdateStatus);
    }

    private void AppendLog(string message)
    {
        LogList.Items.Add($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
        // ^1 is the entry just added, so the list keeps the newest line in view.
        LogList.ScrollIntoView(LogList.Items[^1]);
    }

    private void UpdateStatus()
    {
        // Any input state other than Chinese is shown as English.
        TxtInputState.Text = _service.CurrentInputState == LiveCursor.Interop.InputLanguageState.Chinese ? "中文" : "英文";
        TxtTextMode.Text = _service.IsInTextMode ? "是（IBEAM）" : "否";
        TxtRunningState.Text = _service.IsPaused ? "已暂停" : "运行中";
        TxtRunningState.Foreground = _service.IsPaused ? Brushes.Gray : Brushes.Green;
        BtnToggle.Content = _service.IsPaused ? "恢复变色" : "暂停变色";
    }

    private void OnToggleClick(object sender, RoutedEventArgs e)
    {
        if (_service.IsPaused)
        {
            _service.Resume();
        }
        else
        {
            _service.Pause();
        }

        // The status is redrawn right after the call here rather than being left to StateChanged.
        UpdateStatus();
    }

    private void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        AppendLog("手动触发重新检测...");
        _service.RecheckForDebug();
        UpdateStatus();
    }
}
