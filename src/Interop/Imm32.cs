/*
 * Declares the imm32 entry points and constants used to read an input method's conversion mode,
 * either through an input context from ImmGetContext that must be handed back with
 * ImmReleaseContext, or by sending WM_IME_CONTROL to the default IME window.
 */
using System.Runtime.InteropServices;

namespace LiveCursor.Interop;

public static class Imm32
{
    public const uint WM_IME_CONTROL = 0x0283;
    public const nint IMC_GETCONVERSIONMODE = 0x0001;
    /// <summary>
    /// Bit in the conversion mode that is set while the IME is in its native-language mode rather
    /// than alphanumeric mode.
    /// </summary>
    public const uint IME_CMODE_NATIVE = 0x0001;

    [DllImport("imm32.dll")]
    public static extern nint ImmGetDefaultIMEWnd(nint hWnd);

    [DllImport("imm32.dll")]
    public static extern nint ImmGetContext(nint hWnd);

    [DllImport("imm32.dll")]
    public static extern bool ImmGetConversionStatus(nint hIMC, out uint lpfdwConversion, out uint lpfdwSentence);

    [DllImport("imm32.dll")]
    public static extern bool ImmReleaseContext(nint hWnd, nint hIMC);
}
