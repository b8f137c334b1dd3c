/*
 * Registers up to two system-wide hotkeys for one window and turns the WM_HOTKEY ids that the host
 * window forwards into ToggleRequested or SettingsRequested events. Hotkey strings such as
 * "Ctrl+Alt+C" are parsed from AppConfig. ApplyConfig unregisters both ids before registering
 * again, so it can be called whenever the settings change, and Dispose unregisters them too. A
 * failed registration is appended to hotkey.log together with its Win32 error code.
 */
using System;
using System.Runtime.InteropServices;
using LiveCursor.Interop;
using LiveCursor.Models;

namespace LiveCursor.Services;

/// <summary>
/// 全局热键管理器 - 通过 WM_HOTKEY 消息处理组合键
/// 职责：解析 "Ctrl+Alt+C" 格式热键 → 注册/注销 → 消息转换为事件
/// 需由宿主窗口将 WM_HOTKEY 消息转发进来
/// </summary>
public class HotkeyManager : IDisposable
{
    /// <summary>
    /// These ids are passed to RegisterHotKey and arrive back as the WM_HOTKEY wParam that
    /// HandleMessage switches on.
    /// </summary>
    public const int IdToggle = 1;
    public const int IdSettings = 2;

    private readonly nint _hWnd;
    /// <summary>
    /// The config is read at each ApplyConfig call, so later edits take effect on the next call.
    /// </summary>
    private readonly AppConfig _config;
    private bool _disposed;

    public event EventHandler? ToggleRequested;
    public event EventHandler? SettingsRequested;

    public HotkeyManager(nint messageWindowHandle, AppConfig config)
    {
        _hWnd = messageWindowHandle;
        _config = config;
    }

    /// <summary>
    /// 从配置重新注册所有热键
    /// </summary>
    public void ApplyConfig()
    {
        // Clearing first means hotkeys that were disabled or changed do not stay registered.
        UnregisterAll();
        if (!_config.EnableHotkeys) return;
        // A failure on one hotkey is logged and does not stop the other from being registered.
        if (!Register(_config.HotkeyToggle, IdToggle)) LogFail("暂停/恢复", _config.HotkeyToggle);
        if (!Register(_config.HotkeySettings, IdSettings)) LogFail("打开设置", _config.HotkeySettings);
    }

    /// <summary>
    /// 处理主窗口收到的 WM_HOTKEY 消息
    /// </summary>
    public bool HandleMessage(int hotkeyId)
    {
        // Returns false for ids it does not own, so the host can handle them elsewhere.
        switch (hotkeyId)
        {
            case IdToggle:
                ToggleRequested?.Invoke(this, EventArgs.Empty);
                return true;
            case IdSettings:
                SettingsRequested?.Invoke(this, EventArgs.Empty);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// 解析 "Ctrl+Shift+Alt+Win+键名" 为 (modifiers, vk)
    /// modifiers 不含 MOD_NOREPEAT（注册时追加）；键名不区分大小写：单个字母/数字直接作为vk，另支持 F1-F12
    /// </summary>
    public static bool TryParse(string? spec, out uint modifiers, out uint vk)
    {
        modifiers = 0;
        vk = 0;
        if (string.IsNullOrWhiteSpace(spec)) return false;

        // For example, "ctrl + alt + c" splits into ctrl, alt and c, which gives
        // MOD_CONTROL|MOD_ALT and vk 0x43. A plus sign cannot itself be the key.
        var parts = spec.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 2) return false; // 至少一个修饰键 + 一个键名

        uint mods = 0;
        // Every part except the last must be a modifier. A repeated modifier is harmless, but any
        // unknown word rejects the whole string.
        for (int i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i].ToLowerInvariant())
            {
                case "ctrl": mods |= Win32Constants.MOD_CONTROL; break;
                case "alt": mods |= Win32Constants.MOD_ALT; break;
                case "shift": mods |= Win32Constants.MOD_SHIFT; break;
                case "win": mods |= Win32Constants.MOD_WIN; break;
                default: return false;
            }
        }
        if (mods == 0) return false; // 纯裸键(如 "1") 不允许注册

        var key = parts[^1];
        if (key.Length == 1)
        {
            char c = char.ToUpperInvariant(key[0]);
            // Virtual-key codes for A–Z and 0–9 equal their uppercase ASCII codes.
            if (c is >= 'A' and <= 'Z') vk = (uint)c;
            else if (c is >= '0' and <= '9') vk = (uint)c;
            else return false;
        }
        else
        {
            // F1–F12 map to 0x70–0x7B. Any other name yields 0 and is rejected.
            vk = key.ToUpperInvariant() switch
            {
                "F1" => 0x70, "F2" => 0x71, "F3" => 0x72, "F4" => 0x73,
                "F5" => 0x74, "F6" => 0x75, "F7" => 0x76, "F8" => 0x77,
                "F9" => 0x78, "F10" => 0x79, "F11" => 0x7A, "F12" => 0x7B,
                _ => 0,
            };
            if (vk == 0) return false;
        }

        modifiers = mods;
        return true;
    }

    private bool Register(string? spec, int id)
    {
        if (!TryParse(spec, out var mods, out var vk)) return false;
        // MOD_NOREPEAT stops repeated WM_HOTKEY messages while the combination is held down.
        return User32.RegisterHotKey(_hWnd, id, mods | Win32Constants.MOD_NOREPEAT, vk);
    }

    private void UnregisterAll()
    {
        User32.UnregisterHotKey(_hWnd, IdToggle);
        User32.UnregisterHotKey(_hWnd, IdSettings);
    }

    /// <summary>
    /// 注册失败记录 (Win32Error)，便于确认按键是否被其它程序占用
    /// 日志：%APPDATA%\LiveCursor\hotkey.log
    /// </summary>
    private static void LogFail(string name, string? spec)
    {
        // Read first, before the file operations below can overwrite the thread's last error.
        int err = Marshal.GetLastWin32Error();
        try
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "LiveCursor");
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "hotkey.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 注册热键失败 {name} \"{spec}\" Win32Error={err}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Repeat calls do nothing. The first call unregisters both ids from the window.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        UnregisterAll();
    }
}
