/*
 * Gathers the user32, gdi32 and shcore imports for reading, copying, drawing and replacing
 * cursors, for building bitmaps, and for hotkeys, DPI and foreground-window tracking. Several of
 * these imports hand back handles that the caller owns. A handle from GetDC goes back through
 * ReleaseDC, DCs and bitmaps that were created are freed with DeleteDC or DeleteObject, and cursor
 * copies are freed with DestroyCursor unless SetSystemCursor has taken them.
 */
using System.Runtime.InteropServices;

namespace LiveCursor.Interop;

/// <summary>
/// user32 / gdi32 / shcore 的 P/Invoke 声明
/// </summary>
public static class User32
{
    /// <summary>
    /// Cursor resource ids, passed to LoadCursor as nint with a zero hInstance to load the stock
    /// system cursor.
    /// </summary>
    public const int IDC_ARROW = 32512;
    public const int IDC_IBEAM = 32513;
    /// <summary>
    /// Id of the normal arrow for SetSystemCursor; it has the same value as IDC_ARROW but goes to a
    /// different API.
    /// </summary>
    public const uint OCR_NORMAL = 32512;
    public const uint DI_NORMAL = 0x0003;
    public const uint DIB_RGB_COLORS = 0;
    /// <summary>
    /// SystemParametersInfo with this action reloads every system cursor from the registry's cursor
    /// scheme.
    /// </summary>
    public const uint SPI_SETCURSORS = 0x0057;
    public const uint SPIF_SENDCHANGE = 0x0002;
    public const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    /// <summary>
    /// With an out-of-context hook, callbacks arrive on the thread that installed it, and that
    /// thread must pump messages.
    /// </summary>
    public const uint WINEVENT_OUTOFCONTEXT = 0x0000;

    /// <summary>
    /// A delegate passed to SetWinEventHook must stay referenced for as long as the hook exists,
    /// because native code calls it after the marshalling call returns.
    /// </summary>
    public delegate void WinEventDelegate(nint hWinEventHook, uint eventType, nint hwnd, int idObject, int idChild,
        uint dwEventThread, uint dwmsEventTime);

    // ---------- 光标与图标 ----------

    [DllImport("user32.dll", EntryPoint = "LoadCursorW")]
    public static extern nint LoadCursor(nint hInstance, nint lpCursorName);

    [DllImport("user32.dll")]
    public static extern bool GetIconInfo(nint hIcon, out IconInfo piconinfo);

    [DllImport("user32.dll")]
    public static extern nint CreateIconIndirect(ref IconInfo piconinfo);

    /// <summary>
    /// The native CopyCursor is a macro over CopyIcon, so it is bound by entry point.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "CopyIcon")]
    public static extern nint CopyCursor(nint hCursor);

    /// <summary>
    /// The system takes over hcur and destroys it, so pass a copy and never use or destroy that
    /// handle afterwards.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool SetSystemCursor(nint hcur, uint id);

    [DllImport("user32.dll")]
    public static extern bool DestroyCursor(nint hCursor);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(nint hIcon);

    /// <summary>
    /// pci.cbSize must be set before the call.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool GetCursorInfo(ref CursorInfo pci);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT lpPoint);

    /// <summary>
    /// DI_NORMAL draws both the mask and the image of the icon.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool DrawIconEx(nint hdc, int xLeft, int yTop, nint hIcon, int cxWidth, int cyWidth,
        uint istepIfAniCur, nint hbrFlickerFreeDraw, uint diFlags);

    // ---------- GDI ----------

    [DllImport("user32.dll")]
    public static extern nint GetDC(nint hWnd);

    /// <summary>
    /// Only for DCs obtained with GetDC; memory DCs from CreateCompatibleDC are freed with DeleteDC
    /// instead.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint hWnd, nint hDC);

    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleBitmap(nint hdc, int cx, int cy);

    [DllImport("gdi32.dll")]
    public static extern nint CreateBitmap(int nWidth, int nHeight, uint nPlanes, uint nBitCount, nint lpBits);

    /// <summary>
    /// ppvBits receives pixel memory owned by the section, which is freed when the bitmap is
    /// deleted with DeleteObject.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint CreateDIBSection(nint hdc, ref BitmapInfo pbmi, uint usage, out nint ppvBits,
        nint hSection, uint offset);

    /// <summary>
    /// Returns the previously selected object, which should be selected back before the DC or the
    /// new object is deleted.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint hdc, nint h);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint ho);

    /// <summary>color 为 COLORREF（0x00BBGGRR）</summary>
    [DllImport("gdi32.dll")]
    public static extern nint CreateSolidBrush(uint color);

    [DllImport("user32.dll")]
    public static extern int FillRect(nint hDC, ref RECT lprc, nint hbr);

    /// <summary>
    /// Passing null for lpvBits only fills the header in lpbmi, which gives the size without
    /// copying pixels.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern int GetDIBits(nint hdc, nint hbm, uint start, uint cLines, byte[] lpvBits,
        ref BitmapInfo lpbmi, uint usage);

    /// <summary>
    /// pv points to a caller buffer of c bytes, for example a pinned BitmapInfoStruct, to receive a
    /// BITMAP.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "GetObjectW")]
    public static extern int GetObjectBitmap(nint h, int c, nint pv);

    /// <summary>
    /// Returns a COLORREF in the same 0x00BBGGRR form as CreateSolidBrush.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern uint GetPixel(nint hdc, int x, int y);

    // ---------- 系统 ----------

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, nint pvParam, uint fWinIni);

    [DllImport("user32.dll")]
    public static extern uint GetDpiForSystem();

    /// <summary>
    /// A zero process handle means the current process; the int return is an HRESULT, not a BOOL.
    /// </summary>
    [DllImport("shcore.dll")]
    public static extern int GetProcessDpiAwareness(nint hprocess, out int value);

    /// <summary>
    /// The returned short is negative (high bit set) while the key is down.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error tell why registration failed, for example a
    /// combination already taken by another program.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(nint hWnd, int id);

    // ---------- 窗口与输入 ----------

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    /// <summary>
    /// The returned thread id is what GetKeyboardLayout expects; the low word of the layout handle
    /// is the language id.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    public static extern nint GetKeyboardLayout(uint idThread);

    /// <summary>
    /// Synchronous: this blocks until the target window's thread has processed the message.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    public static extern nint SendMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Zero for idProcess and idThread hooks every process and thread; a zero return means no hook
    /// was installed.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint hmodWinEventProc,
        WinEventDelegate pfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

    [DllImport("user32.dll")]
    public static extern bool UnhookWinEvent(nint hWinEventHook);
}
