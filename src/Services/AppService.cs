/*
 * Ties input-state and text-mode monitoring, cursor coloring, hotkeys and the UI together. Start
 * must run on the UI thread. It loads the config, backs up the cursor, creates a hidden message
 * window whose WndProc splits WM_HOTKEY from other messages, and routes monitor events through the
 * dispatcher. Every state change ends in ApplyColor, which picks a color from the pause flag, the
 * input state and the config, and then either tints the I-beam or restores the system cursor.
 * Shutdown stops the sources before disposing the hotkeys, the window and, last, the cursor.
 */
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LiveCursor.Interop;
using LiveCursor.Models;

namespace LiveCursor.Services;

/// <summary>
/// 核心服务：连接输入状态监测、文本模式检测、光标染色、热键与界面
/// 中文 → 染色 IBEAM；英文 → 系统光标（或启用单独颜色时染外文颜色）；暂停 → 系统光标
/// </summary>
public class AppService
{
    /// <summary>
    /// Supplies the fallback hex values for ParseColor when a stored color is invalid.
    /// </summary>
    private static readonly AppConfig Defaults = new();

    // 监测器的事件来自线程池，先切回 UI 线程再改光标或通知界面
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly CursorManager _cursor = new();
    private readonly InputStateMonitor _monitor = new();
    private readonly TextModeDetector _textMode = new();
    /// <summary>
    /// Created only in Start; RegisterHotkeys dereferences it, so ApplyConfig must not run before
    /// Start.
    /// </summary>
    private HwndSource? _messageWindow;
    private HotkeyManager? _hotkeys;

    public event EventHandler<string>? Log;
    public event EventHandler? StateChanged;
    public event EventHandler? SettingsHotkeyPressed;

    public AppService(ConfigManager config)
    {
        Config = config;
        Updater = new UpdateManager(config);
    }

    public ConfigManager Config { get; }
    public UpdateManager Updater { get; }
    public bool IsPaused { get; private set; }
    public InputLanguageState CurrentInputState => _monitor.CurrentState;
    public bool IsInTextMode => _textMode.IsInTextMode;
    /// <summary>
    /// An unparsable stored value such as "#GG0000" falls back to the default "#00A0FF".
    /// </summary>
    public Color ChineseColor => ParseColor(Config.Current.ChineseColorHex, Defaults.ChineseColorHex);
    public Color EnglishColor => ParseColor(Config.Current.EnglishColorHex, Defaults.EnglishColorHex);

    /// <summary>
    /// 须在 UI 线程调用：前台窗口 WinEvent 钩子需要消息循环
    /// </summary>
    public void Start()
    {
        // Config must be loaded before anything reads Config.Current, and the cursor backup is
        // taken before the first recolor below.
        Config.Load();
        _cursor.BackupSystemCursor();

        // 隐形消息窗口：WM_HOTKEY 交给热键，其余（WM_INPUTLANGCHANGE）交给输入状态监测
        _messageWindow = new HwndSource(new HwndSourceParameters("LiveCursorMessageWindow") { WindowStyle = 0 });
        // The hook is attached before RegisterHotkeys, which needs this window's handle.
        _messageWindow.AddHook(WndProc);

        // InvokeAsync queues the work instead of blocking the monitor's thread; ApplyColor and the
        // UI events then run on the UI thread.
        _monitor.StateChanged += (_, e) => _dispatcher.InvokeAsync(() =>
        {
            Log?.Invoke(this, $"输入状态：{e.OldState} → {e.NewState}");
            ApplyColor();
        });
        _textMode.TextModeChanged += (_, e) => _dispatcher.InvokeAsync(() =>
        {
            Log?.Invoke(this, e.IsInTextMode ? "进入文本模式（IBEAM）" : "离开文本模式");
            StateChanged?.Invoke(this, EventArgs.Empty);
        });
        // Handlers are attached before the monitors start, so a change raised right after starting
        // is not lost.
        _monitor.Start();
        _textMode.Start();

        RegisterHotkeys();
        // Colors the cursor for the state at startup, since no change event may ever arrive for
        // it.
        ApplyColor();
    }

    public void Shutdown()
    {
        _monitor.Stop();
        _textMode.Stop();
        // Hotkeys are disposed while the window whose handle they were built with still exists.
        _hotkeys?.Dispose();
        _hotkeys = null;
        _messageWindow?.Dispose();
        _messageWindow = null;
        // Dispose 恢复系统光标
        _cursor.Dispose();
    }

    /// <summary>
    /// 设置变更后立即生效：重新注册热键（配置对象可能已被 Import/Reset 替换）并重新着色
    /// </summary>
    public void ApplyConfig()
    {
        // A new HotkeyManager is built from the current config object, which Import or
        // ResetToDefault may have replaced.
        RegisterHotkeys();
        ApplyColor();
    }

    public void Pause()
    {
        IsPaused = true;
        ApplyColor();
    }

    public void Resume()
    {
        IsPaused = false;
        ApplyColor();
    }

    public void RecheckForDebug()
    {
        // Forces a fresh read, then logs the raw inputs behind the decision: the LCID, the IME
        // conversion mode and the IME check.
        _monitor.RecheckState();
        var (state, lcid, imeMode, layoutChinese) = InputStateMonitor.DiagnoseState();
        Log?.Invoke(this, $"检测：{state}, LCID=0x{lcid:X4}, IME模式=0x{imeMode:X8}, IME检测={layoutChinese}");
        ApplyColor();
    }

    /// <summary>
    /// 崩溃处理中调用，不抛出
    /// </summary>
    public void RestoreCursorsSafely()
    {
        // Every exception is swallowed so a crash handler can call this without throwing again.
        try { _cursor.RestoreSystemCursor(); } catch { }
    }

    private void RegisterHotkeys()
    {
        // The previous manager is disposed before a replacement is made for the same window.
        _hotkeys?.Dispose();
        // The manager keeps a reference to this config object, so after the object is swapped it
        // has to be rebuilt, which ApplyConfig does.
        _hotkeys = new HotkeyManager(_messageWindow!.Handle, Config.Current);
        _hotkeys.ToggleRequested += (_, _) =>
        {
            if (IsPaused) Resume();
            else Pause();
        };
        _hotkeys.SettingsRequested += (_, _) => SettingsHotkeyPressed?.Invoke(this, EventArgs.Empty);
        // Registration happens only after both handlers are attached.
        _hotkeys.ApplyConfig();
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Hotkeys count as handled only when the manager knows the id; a null manager yields false
        // through == true. Every other message goes to the monitor, which says whether it consumed
        // it.
        handled = msg == Win32Constants.WM_HOTKEY
            ? _hotkeys?.HandleMessage((int)wParam) == true
            : _monitor.HandleMessage(msg, wParam, lParam);
        return nint.Zero;
    }

    private void ApplyColor()
    {
        // Decision table: paused gives no color; Chinese gives ChineseColor; English gives
        // EnglishColor only when UseCustomEnglishColor is set, otherwise no color.
        bool chinese = CurrentInputState == InputLanguageState.Chinese;
        Color? color = IsPaused ? null
            : chinese ? ChineseColor
            : Config.Current.UseCustomEnglishColor ? EnglishColor
            : null;
        string mode = IsPaused ? "已暂停" : chinese ? "中文" : "英文";

        // A null color means restore the system cursor; for example, English input with the switch
        // off logs "英文：恢复系统光标".
        if (color is { } c)
        {
            Log?.Invoke(this, _cursor.ApplyIBeamColor(c)
                ? $"{mode}：光标染色 {c}"
                : $"{mode}：光标染色失败 {_cursor.LastColorizeStats}");
        }
        else
        {
            Log?.Invoke(this, _cursor.RestoreSystemCursor() ? $"{mode}：恢复系统光标" : $"{mode}：恢复系统光标失败");
        }

        // Raised whether or not coloring succeeded, so the UI always refreshes.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// ColorConverter accepts named colors and #RGB, #ARGB, #RRGGBB and #AARRGGBB; anything else
    /// throws, and the fallback is then parsed instead.
    /// </summary>
    private static Color ParseColor(string hex, string fallbackHex)
    {
        try
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }
        catch
        {
            return (Color)ColorConverter.ConvertFromString(fallbackHex);
        }
    }
}
