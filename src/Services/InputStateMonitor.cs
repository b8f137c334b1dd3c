using LiveCursor.Interop;
using System.IO;
using System.Runtime.InteropServices;

namespace LiveCursor.Services;

/// <summary>
/// Listens to key cues for current IME and keyboard layout state.
/// </summary>
public class InputStateMonitor : IDisposable
{
    /// <summary>
    /// Polling at 100 ms is a fallback only; real transitions usually arrive through
    /// WM_INPUTLANGCHANGE or the foreground hook.
    /// </summary>
    private const int PollIntervalMs = 100;

    private readonly object _lock = new();
    private bool _running;
    private InputLanguageState _currentState;
    private DateTime _lastStateChangeUtc = DateTime.MinValue;
    /// <summary>
    /// The delegate is held in a field so the garbage collector cannot collect it while native code
    /// still calls it through the hook.
    /// </summary>
    private User32.WinEventDelegate? _foregroundDelegate;
    private nint _foregroundHook;

    private System.Threading.Timer? _pollTimer;

    public event EventHandler<InputStateChangedEventArgs>? StateChanged;

    public InputLanguageState CurrentState
    {
        get { lock (_lock) return _currentState; }
    }

    public bool IsRunning => _running;

    /// <summary>
    /// Hooks foreground window changes, performs the initial detection and starts polling.
    /// </summary>
    public void Start()
    {
        if (_running)
            return;

        // 前台窗口变化时立即重新检测
        _foregroundDelegate = OnWinEvent;
        // WINEVENT_OUTOFCONTEXT runs the callback in this process, on the thread that installed
        // the hook, so Start has to be called from a thread with a message loop.
        _foregroundHook = User32.SetWinEventHook(
            User32.EVENT_SYSTEM_FOREGROUND,
            User32.EVENT_SYSTEM_FOREGROUND,
            nint.Zero,
            _foregroundDelegate,
            0,
            0,
            User32.WINEVENT_OUTOFCONTEXT);

        // This is set before the timer starts because RecheckState returns at once while it is
        // false.
        _running = true;

        // Initial detection must use the same IME conversion-state logic as foreground changes.
        var state = DetectCurrentState();
        lock (_lock)
            _currentState = state;

        // The timer callbacks run on thread-pool threads, so RecheckState can run at the same time
        // as the hook or message path; _lock guards the shared fields.
        _pollTimer = new System.Threading.Timer(_ => Poll(), null, PollIntervalMs, PollIntervalMs);
    }

    /// <summary>
    /// Handles messages from the invisible message window
    /// WM_INPUTLANGCHANGE fires on language switching and is the most reliable state signal
    /// </summary>
    public bool HandleMessage(int msg, nint wParam, nint lParam)
    {
        if (msg == InputLanguageDetector.WM_INPUTLANGCHANGE)
        {
            RecheckState();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Rechecks state and notifies only on a real transition, suppressing rapid identical signals.
    /// </summary>
    public void RecheckState()
    {
        if (!_running)
            return;

        var newState = DetectCurrentState();
        InputLanguageState oldState;
        lock (_lock)
            oldState = _currentState;

        if (newState == oldState)
            return;

        // 防止快速连续切换触发重复事件
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            // A change within 50 ms of the last notified one is not stored yet, so the next check
            // still sees it and raises it once the 50 ms have passed.
            if (now - _lastStateChangeUtc < TimeSpan.FromMilliseconds(50))
                return;

            _lastStateChangeUtc = now;
            _currentState = newState;
        }

        // The event is raised outside the lock and on whatever thread detected the change, so
        // handlers must marshal to the UI thread themselves.
        StateChanged?.Invoke(this, new InputStateChangedEventArgs(oldState, newState));
    }

    /// <summary>
    /// Determines the current Chinese/English state, including IME conversion mode on Chinese layouts.
    /// </summary>
    public static InputLanguageState DetectCurrentState() => DiagnoseState().State;

    /// <summary>
    /// Returns detection diagnostics for troubleshooting.
    /// The tuple contains final state, LCID, IME conversion mode, and whether an IME conversion check was made.
    /// </summary>
    public static (InputLanguageState State, ushort Lcid, uint ImeMode, bool LayoutChinese) DiagnoseState()
    {
        nint foregroundWindow = User32.GetForegroundWindow();
        uint threadId = User32.GetWindowThreadProcessId(foregroundWindow, out _);
        // The low word of the HKL is the language id. For example, 0x08040804 gives 0x0804.
        ushort lcid = (ushort)((uint)User32.GetKeyboardLayout(threadId) & 0xFFFF);
        // These are the three Chinese language ids. Any other layout counts as English and the IME
        // is not queried.
        bool langChinese = lcid == 0x0804 || lcid == 0x0404 || lcid == 0x0C04;

        if (!langChinese)
            return (InputLanguageState.English, lcid, 0, false);

        nint immWindow = Imm32.ImmGetDefaultIMEWnd(foregroundWindow);
        if (immWindow != nint.Zero)
        {
            // WM_IME_CONTROL sent to the default IME window can read the conversion mode of a
            // window in another process. The ImmGetContext path below usually returns zero for
            // such a window.
            nint result = User32.SendMessage(immWindow, Imm32.WM_IME_CONTROL, Imm32.IMC_GETCONVERSIONMODE, nint.Zero);
            uint mode = (uint)result.ToInt64();
            bool imeNative = (mode & Imm32.IME_CMODE_NATIVE) != 0;
            return (imeNative ? InputLanguageState.Chinese : InputLanguageState.English, lcid, mode, true);
        }

        nint immContext = Imm32.ImmGetContext(foregroundWindow);
        if (immContext != nint.Zero)
        {
            try
            {
                if (Imm32.ImmGetConversionStatus(immContext, out uint conversion, out _))
                {
                    bool nativeMode = (conversion & Imm32.IME_CMODE_NATIVE) != 0;
                    return (nativeMode ? InputLanguageState.Chinese : InputLanguageState.English, lcid, conversion, true);
                }

                // On a Chinese layout, an unreadable conversion status is taken as Chinese.
                return (InputLanguageState.Chinese, lcid, 0, true);
            }
            finally
            {
                // The context must be released on every path, including the early return above.
                Imm32.ImmReleaseContext(foregroundWindow, immContext);
            }
        }

        // If no IME window or context is found, a Chinese layout counts as Chinese and
        // LayoutChinese is false.
        return (InputLanguageState.Chinese, lcid, 0, false);
    }

    public void Stop()
    {
        if (!_running)
            return;

        // The flag is cleared first so that a timer tick already in flight does nothing.
        _running = false;
        _pollTimer?.Dispose();
        _pollTimer = null;

        if (_foregroundHook != nint.Zero)
        {
            User32.UnhookWinEvent(_foregroundHook);
            _foregroundHook = nint.Zero;
        }

        _foregroundDelegate = null;
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Writes IME diagnostics to debug_ime_log.txt next to the exe, polling every 500 ms.
    /// </summary>
    public static void DebugDumpImeState()
    {
        string dir = Path.GetDirectoryName(Environment.ProcessPath) ?? ".";
        string path = Path.Combine(dir, "debug_ime_log.txt");
        File.WriteAllText(path, $"=== {DateTime.Now:HH:mm:ss.fff} IME状态轮询诊断 ===\n");

        int cycle = 0;
        // This loop never ends, so the method must run on a dedicated background thread.
        while (true)
        {
            try
            {
                nint hwnd = User32.GetForegroundWindow();
                nint hkl = User32.GetKeyboardLayout(User32.GetWindowThreadProcessId(hwnd, out _));
                ushort lcid = (ushort)((uint)hkl & 0xFFFF);
                ushort subLang = (ushort)(((uint)hkl >> 16) & 0xFFFF);

                nint immWnd = Imm32.ImmGetDefaultIMEWnd(hwnd);
                uint ctrlConv = 0;
                bool ctrlOk = false;
                if (immWnd != nint.Zero)
                {
                    nint r = User32.SendMessage(immWnd, Imm32.WM_IME_CONTROL, Imm32.IMC_GETCONVERSIONMODE, nint.Zero);
                    ctrlConv = (uint)r.ToInt64();
                    ctrlOk = true;
                }

                nint immCtx = Imm32.ImmGetContext(hwnd);
                uint convStatus = 0, sentStatus = 0;
                bool convOk = false;
                if (immCtx != nint.Zero)
                {
                    convOk = Imm32.ImmGetConversionStatus(immCtx, out convStatus, out sentStatus);
                    Imm32.ImmReleaseContext(hwnd, immCtx);
                }

                // Bit 0x01 is IME_CMODE_NATIVE and bit 0x02 is IME_CMODE_KATAKANA; the log labels
                // the second bit "English".
                bool ctrlNative = (ctrlConv & Imm32.IME_CMODE_NATIVE) != 0;
                bool ctrlEng = (ctrlConv & 0x02) != 0;

                string line = $"[{cycle:D3}] {DateTime.Now:HH:mm:ss.fff} " +
                              $"hwnd=0x{hwnd:X} LCID=0x{lcid:X4} SubLang=0x{subLang:X4} " +
                              $"IMEWnd={(immWnd == nint.Zero ? "(null)" : "ok")} ctrlOk={ctrlOk} " +
                              $"CtrlConv=0x{ctrlConv:X8} Native={ctrlNative} English={ctrlEng} " +
                              $"IMC={(immCtx == nint.Zero ? "(null)" : "ok")} convOk={convOk} Conv=0x{convStatus:X8}";
                
                File.AppendAllText(path, line + "\n");
                cycle++;
            }
            catch (Exception ex)
            {
                File.AppendAllText(path, $"[{cycle:D3}] 异常: {ex.Message}\n");
                cycle++;
            }
            System.Threading.Thread.Sleep(500);
        }
    }

    private void OnWinEvent(nint hWinEventHook, uint eventType, nint hwnd, int idObject, int idChild,
                            uint dwEventThread, uint dwmsEventTime)
    {
        // 前台窗口变化时立即重新检测
        RecheckState();
    }

    // Low-frequency polling catches state changes that WM_INPUTLANGCHANGE or foreground hook misses.
    private void Poll()
    {
        // Exceptions are swallowed because an exception thrown in a timer callback would end the
        // process.
        try { RecheckState(); } catch { }
    }
}
