/*
 * Holds the message number sent for a registered hotkey and the modifier flags that RegisterHotKey
 * accepts.
 */
namespace LiveCursor.Interop;

public static class Win32Constants
{
    public const int WM_HOTKEY = 0x0312;

    // RegisterHotKey 修饰键
    public const uint MOD_ALT = 0x0001;
    public const uint MOD_CONTROL = 0x0002;
    public const uint MOD_SHIFT = 0x0004;
    public const uint MOD_WIN = 0x0008;
    /// <summary>
    /// Keeps a held combination from producing repeated WM_HOTKEY messages.
    /// </summary>
    public const uint MOD_NOREPEAT = 0x4000;
}
