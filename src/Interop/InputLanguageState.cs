/*
 * Defines the two input states and the message number posted when a window's input language
 * changes.
 */
namespace LiveCursor.Interop;

/// <summary>
/// 输入状态：中文（IME 本地模式）或英文
/// </summary>
public enum InputLanguageState
{
    English,
    Chinese
}

public static class InputLanguageDetector
{
    public const int WM_INPUTLANGCHANGE = 0x0051;
}
