/*
 * Sequential-layout mirrors of Win32 structures passed by the User32 declarations; each is
 * marshalled by position, so field order and types must match the native layout.
 */
using System.Runtime.InteropServices;

namespace LiveCursor.Interop;

[StructLayout(LayoutKind.Sequential)]
public struct RECT
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

[StructLayout(LayoutKind.Sequential)]
public struct POINT
{
    public int X;
    public int Y;
}

[StructLayout(LayoutKind.Sequential)]
public struct IconInfo
{
    /// <summary>
    /// A bool field marshals as a 4-byte Win32 BOOL by default, which matches the native ICONINFO
    /// field.
    /// </summary>
    public bool fIcon;
    public int xHotspot;
    public int yHotspot;
    /// <summary>
    /// GetIconInfo creates these bitmaps, so whoever fills this struct must delete both with
    /// DeleteObject.
    /// </summary>
    public nint hbmMask;
    public nint hbmColor;
}

[StructLayout(LayoutKind.Sequential)]
public struct CursorInfo
{
    /// <summary>
    /// Must hold the struct's size before GetCursorInfo is called, or the call fails.
    /// </summary>
    public int cbSize;
    public uint flags;
    public nint hCursor;
    public POINT ptScreenPos;
}

[StructLayout(LayoutKind.Sequential)]
public struct BitmapInfoHeader
{
    public uint biSize;
    public int biWidth;
    public int biHeight;
    public ushort biPlanes;
    public ushort biBitCount;
    public uint biCompression;
    public uint biSizeImage;
    public int biXPelsPerMeter;
    public int biYPelsPerMeter;
    public uint biClrUsed;
    public uint biClrImportant;
}

/// <summary>
/// BITMAPINFO：头 + 颜色表（RGBQUAD[1]；32bpp BI_RGB 不使用颜色表）
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct BitmapInfo
{
    public BitmapInfoHeader bmiHeader;
    /// <summary>
    /// A single uint takes the place of the one-entry RGBQUAD color table.
    /// </summary>
    public uint bmiColors;
}

/// <summary>
/// BITMAP（GetObject 的输出）
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct BitmapInfoStruct
{
    public int bmType;
    public int bmWidth;
    public int bmHeight;
    public int bmWidthBytes;
    public ushort bmPlanes;
    public ushort bmBitsPixel;
    /// <summary>
    /// Pointer-sized, so the layout matches BITMAP in both 32-bit and 64-bit processes.
    /// </summary>
    public nint bmBits;
}
