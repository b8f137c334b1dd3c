/*
 * Polls on a timer whether the current system cursor is the standard I-beam and raises
 * TextModeChanged when that answer flips. Start takes an initial reading, then a
 * System.Threading.Timer calls Poll every interval. Poll compares the new reading with the stored
 * one under the lock and raises the event outside it. Stop disposes the timer.
 */
using System.Runtime.InteropServices;
using LiveCursor.Interop;

namespace LiveCursor.Services;

public class TextModeChangedEventArgs : EventArgs
{
    public bool IsInTextMode { get; }
    public TextModeChangedEventArgs(bool isInTextMode) => IsInTextMode = isInTextMode;
}

/// <summary>
/// 文本输入模式检测器
/// 定时调用 GetCursorInfo 比较当前光标句柄与系统 IBeam 句柄
/// 文本模式变化时抛出 TextModeChanged 事件
/// 默认 50ms 轮询间隔，对 CPU 几乎无影响
/// </summary>
public class TextModeDetector : IDisposable
{
    private readonly object _lock = new();
    private readonly int _intervalMs;
    private System.Threading.Timer? _timer;
    private bool _running;
    private bool _isInTextMode;
    private nint _lastSystemIBeam;

    public event EventHandler<TextModeChangedEventArgs>? TextModeChanged;

    public bool IsInTextMode
    {
        get { lock (_lock) return _isInTextMode; }
    }

    public nint LastSystemIBeam => _lastSystemIBeam;

    public TextModeDetector(int intervalMs = 50)
    {
        // Zero or negative intervals fall back to 50 ms, so new TextModeDetector(-5) polls every
        // 50 ms.
        _intervalMs = intervalMs > 0 ? intervalMs : 50;
    }

    /// <summary>
    /// 启动定时轮询
    /// </summary>
    public void Start()
    {
        if (_running)
            return;

        // 首次检测
        _isInTextMode = DetectTextMode();
        // The initial reading is stored without raising an event, so the first TextModeChanged
        // fires only on a later flip.
        _running = true;
        // Timer callbacks run on thread-pool threads, so handlers are invoked off the UI thread.
        // The first tick comes one interval after Start.
        _timer = new System.Threading.Timer(_ => Poll(), null, _intervalMs, _intervalMs);
    }

    /// <summary>
    /// 停止轮询
    /// </summary>
    public void Stop()
    {
        if (!_running)
            return;

        _running = false;
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => Stop();

    private void Poll()
    {
        bool newMode = DetectTextMode();
        bool changed;
        lock (_lock)
        {
            // Comparing and storing happen in one locked step, so two overlapping ticks cannot
            // both report the same flip.
            changed = newMode != _isInTextMode;
            _isInTextMode = newMode;
        }

        if (changed)
            TextModeChanged?.Invoke(this, new TextModeChangedEventArgs(newMode));
    }

    private bool DetectTextMode()
    {
        // The match is by handle identity with the shared system I-beam, so a cursor that merely
        // looks like an I-beam but has another handle reads as false.
        nint systemIBeam = User32.LoadCursor(nint.Zero, User32.IDC_IBEAM);
        _lastSystemIBeam = systemIBeam;

        if (systemIBeam == nint.Zero)
            return false;

        // cbSize must hold the struct size before the call.
        var info = new CursorInfo { cbSize = Marshal.SizeOf<CursorInfo>() };
        if (!User32.GetCursorInfo(ref info))
            return false;

        return info.hCursor == systemIBeam;
    }
}
