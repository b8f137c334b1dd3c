/*
 * Recolors the system I-beam cursor. It draws the stock I-beam on a magenta background, turns the
 * magenta pixels transparent and paints every other pixel one solid colour, saves the result as a
 * 32bpp .cur file under the user's application-data folder, and points the current user's
 * Cursors\IBeam registry value at that file. BackupSystemCursor has to run before the first
 * change; it records the stock handle and the earlier registry value, which RestoreSystemCursor
 * writes back or deletes. _currentColor holds the colour last applied, so a repeat call with the
 * same colour does nothing, and restoring clears it. Dispose restores once, and two static debug
 * routines write PNGs, stats and a timed log next to the executable.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using LiveCursor.Interop;
using LiveCursor.Models;

namespace LiveCursor.Services;

/// <summary>
/// 光标管理器 - 系统级光标替换
/// </summary>
public class CursorManager : IDisposable
{
    /// <summary>
    /// Shared handle returned by LoadCursor with no instance. It is read through GetIconInfo and
    /// rendering but never destroyed here, and a zero value makes ApplyIBeamColor return false.
    /// </summary>
    private IntPtr _originalIBeam; // 备份IBEAM原始句柄
    /// <summary>
    /// Set once and never cleared. Later backups return early, and RestoreSystemCursor refuses to
    /// run until this is true.
    /// </summary>
    private bool _backedUp; // 是否已备份
    private bool _disposed;
    /// <summary>
    /// Null means no colour is in effect, either because none was applied or because it was
    /// restored. ApplyIBeamColor compares against it to skip redundant work.
    /// </summary>
    private Color? _currentColor;
    public Color? CurrentColor => _currentColor;

    // IBEAM原始注册表值备份（写入前的默认值，恢复时回写）
    private string _originalIBeamRegistry = "";
    /// <summary>
    /// Path relative to HKEY_CURRENT_USER, used by every registry read and write in this class.
    /// </summary>
    private static readonly string CursorRegSubkey = "Control Panel\\Cursors";

    public CursorManager() { }

    /// <summary>
    /// 备份系统IBEAM光标句柄与注册表原始值
    /// </summary>
    public void BackupSystemCursor()
    {
        // Without this guard, a second backup made after ApplyIBeamColor would record our own .cur
        // path as the original value.
        if (_backedUp) return;

        // 先做自愈：若上次退出时程序崩了，IBEAM 注册表可能仍指向我们生成的 .cur 文件，污染了"原始值"
        // 检测方法：目标路径与我们生成的文件路径一致
        try
        {
            // Must match the curPath built in ApplyIBeamColor. If either path changes, the
            // leftover-value check stops matching.
            var expectedPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LiveCursor", "ibeam_colored.cur");
            using var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CursorRegSubkey);
            var current = rk?.GetValue("IBeam") as string ?? "";
            if (!string.IsNullOrEmpty(current) && string.Equals(current, expectedPath, StringComparison.OrdinalIgnoreCase))
            {
                // Removes a value that a previous run left pointing at our file. The delete also
                // broadcasts a cursor reload, and its error string is ignored here.
                DeleteCursorRegistry("IBeam");
            }
        }
        catch { }

        _originalIBeam = User32.LoadCursor(IntPtr.Zero, User32.IDC_IBEAM);
        // 记录IBEAM的注册表原始值（通常IBeam的默认值是空，用户自定义文件路径会显示在这里）
        try
        {
            using var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CursorRegSubkey);
            // Read after the possible delete, so a stale path to our own file is not recorded as
            // the original.
            _originalIBeamRegistry = rk?.GetValue("IBeam") as string ?? "";
        }
        catch { _originalIBeamRegistry = ""; }
        _backedUp = true;
    }

    /// <summary>
    /// IBEAM：通过注册表Cursors键指向染色后的 .cur 文件实现染色
    /// </summary>
    public bool ApplyIBeamColor(Color color)
    {
        // Backs up lazily, so a caller may apply a colour without backing up first.
        if (!_backedUp) BackupSystemCursor();
        if (_originalIBeam == IntPtr.Zero) return false;
        // Nullable Color equality compares the channel values. Applying the same colour again
        // returns true without rewriting the file or the registry.
        if (_currentColor == color) return true;

        // Always renders at 32x32 whatever the source size is. The hotspot read below is then
        // scaled to match.
        var renderResult = RenderCursorPixels(_originalIBeam, 32, 32);
        if (renderResult == null) return false;
        var (width, height, bgraPixels) = renderResult.Value;

        var colorized = ColorizePixels(width, height, bgraPixels, color);

        // 诊断统计
        int transparent = 0, colored = 0;
        // Counts pixels by alpha alone. The text is replaced if the registry step fails below.
        for (int i = 0; i < width * height; i++)
            if (colorized[i * 4 + 3] == 0) transparent++; else colored++;
        LastColorizeStats = $"尺寸={width}x{height}, 透明={transparent}, 着色={colored}";

        // 保存为 .cur 文件（32bpp，带透明通道）
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LiveCursor");
        // Has no effect when the folder already exists.
        Directory.CreateDirectory(dir);
        var curPath = Path.Combine(dir, "ibeam_colored.cur");

        // 计算热区：从原光标读取
        int xHot = 0, yHot = 0, srcW = 64, srcH = 64;
        if (User32.GetIconInfo(_originalIBeam, out var info))
        {
            xHot = info.xHotspot;
            yHot = info.yHotspot;
            // 原光标尺寸：彩色位图；单色光标只有掩码，高度是两倍（AND+XOR）
            var sz = GetBitmapSize(info.hbmColor) ?? GetBitmapSize(info.hbmMask);
            // Requiring h > 1 keeps the halved monochrome height at 1 or more, so the scaling
            // below never divides by zero.
            if (sz is { w: > 0, h: > 1 })
                (srcW, srcH) = (sz.Value.w, info.hbmColor == IntPtr.Zero ? sz.Value.h / 2 : sz.Value.h);
            // GetIconInfo hands back new bitmap handles that the caller must delete, and this is
            // done on every successful call in this class.
            if (info.hbmMask != IntPtr.Zero) User32.DeleteObject(info.hbmMask);
            if (info.hbmColor != IntPtr.Zero) User32.DeleteObject(info.hbmColor);
        }

        // 将热区缩放到实际渲染尺寸：按 渲染尺寸/原光标尺寸 等比缩放
        xHot = xHot * width / srcW;
        // The hotspot is in the source cursor's pixels. A 32-pixel I-beam keeps its hotspot; a
        // 64-pixel one at (16,40) becomes (8,20).
        yHot = yHot * height / srcH;

        // The file is written before the registry points at it and is overwritten on each new
        // colour.
        SaveCurFile(curPath, width, height, colorized, xHot, yHot);

        // 修改 HKCU\Control Panel\Cursors\IBeam 指向我们的彩色光标文件
        var regErr = SetCursorRegistry("IBeam", curPath);
        // The registry helpers return an empty string on success and an error message otherwise.
        if (regErr.Length > 0)
        {
            // 注册表失败：文件已写入，但不视为成功
            LastColorizeStats = "注册表方案失败: " + regErr;
            return false;
        }
        // Recorded only after the registry write succeeds, so a failed attempt is retried in full
        // on the next call with the same colour.
        _currentColor = color;
        return true;
    }

    /// <summary>
    /// 恢复系统光标
    /// </summary>
    public bool RestoreSystemCursor()
    {
        // With no backup there is no known original value to put back.
        if (!_backedUp) return false;
        // 恢复注册表中的 IBEAM
        string result;
        // An empty original means there was no custom IBeam, so the value is deleted and the
        // system falls back to its default.
        if (string.IsNullOrEmpty(_originalIBeamRegistry))
            result = DeleteCursorRegistry("IBeam");
        else
            result = SetCursorRegistry("IBeam", _originalIBeamRegistry);

        // Cleared even when the registry step fails, so the next ApplyIBeamColor call redoes all
        // the work.
        _currentColor = null;
        return result.Length == 0;
    }

    /// <summary>
    /// 删除 HKCU\Control Panel\Cursors 下 IBeam 的注册表值，触发系统恢复默认
    /// SetCursorRegistry(IBEAM, path) 的逆操作
    /// </summary>
    private static string DeleteCursorRegistry(string valueName)
    {
        // Reports failure as a message string and never throws to the caller.
        try
        {
            using var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CursorRegSubkey, writable: true);
            if (rk == null) return "OpenSubKey返回null";
            // A value that is already absent counts as success.
            rk.DeleteValue(valueName, throwOnMissingValue: false);
            // SPI_SETCURSORS reloads the system cursors from the registry, and SPIF_SENDCHANGE
            // broadcasts the settings change to other windows.
            bool refreshed = User32.SystemParametersInfo(
                User32.SPI_SETCURSORS, 0, IntPtr.Zero,
                User32.SPIF_SENDCHANGE);
            return refreshed ? "" : "SystemParametersInfo(SPI_SETCURSORS)返回false";
        }
        catch (Exception ex) { return $"异常: {ex.GetType().Name}: {ex.Message}"; }
    }

    /// <summary>
    /// 设置 HKCU\Control Panel\Cursors 下单个光标键的值
    /// </summary>
    private static string SetCursorRegistry(string valueName, string filePath)
    {
        try
        {
            // Same contract as DeleteCursorRegistry: an empty string on success, otherwise the
            // reason for failure.
            using var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CursorRegSubkey, writable: true);
            if (rk == null) return "OpenSubKey返回null(键不存在或权限不足)";
            rk.SetValue(valueName, filePath);
            bool refreshed = User32.SystemParametersInfo(
                User32.SPI_SETCURSORS, 0, IntPtr.Zero,
                User32.SPIF_SENDCHANGE);
            return refreshed ? "" : "SystemParametersInfo(SPI_SETCURSORS)返回false";
        }
        catch (Exception ex) { return $"异常: {ex.GetType().Name}: {ex.Message}"; }
    }

    /// <summary>
    /// 将32bpp BGRA像素按颜色染色，同时将背景(#FF00FF洋红)变为透明
    /// </summary>
    private static byte[] ColorizePixels(int width, int height, byte[] srcBgra, Color color)
    {
        // New arrays are zero-filled, so transparent pixels end up as all-zero BGRA.
        var result = new byte[width * height * 4];
        for (int i = 0; i < width * height; i++)
        {
            int idx = i * 4;
            // BGRA顺序：[0]=B [1]=G [2]=R [3]=A
            byte b = srcBgra[idx], g = srcBgra[idx + 1], r = srcBgra[idx + 2];
            // 背景判断：R>180 && B>180 && G<100（洋红/粉红色）
            if (r > 180 && b > 180 && g < 100)
            {
                // A background pixel (B=255,G=0,R=255) becomes alpha 0. A pixel such as
                // (60,60,60), including anti-aliased edges, becomes fully opaque. The cursor's
                // outline and interior shading are therefore flattened into one colour.
                result[idx + 3] = 0; // 透明
            }
            else
            {
                result[idx + 3] = 255;
                result[idx] = color.B;
                result[idx + 1] = color.G;
                result[idx + 2] = color.R;
            }
        }
        return result;
    }

    #region 辅助方法

    /// <summary>
    /// Renders at the cursor's own bitmap size instead of the 32x32 that ApplyIBeamColor uses, so
    /// the debug output can differ in size.
    /// </summary>
    private (int w, int h, byte[] pixels)? ReadIBeamPixels()
    {
        return RenderCursorPixels(_originalIBeam);
    }

    /// <summary>
    /// 将任意光标句柄渲染为32bpp BGRA位图
    /// 用 DrawIconEx 在洋红背景上绘制
    /// </summary>
    private static (int w, int h, byte[] pixels)? RenderCursorPixels(
        IntPtr hCursor, int? logicalWidth = null, int? logicalHeight = null)
    {
        // A zero handle yields null, as does a failed pixel read.
        if (hCursor == IntPtr.Zero) return null;

        int w, h;
        // The logical size is used only when both dimensions are given. Otherwise the size comes
        // from the colour bitmap alone, so a monochrome cursor keeps the 64x64 default.
        if (logicalWidth.HasValue && logicalHeight.HasValue)
        {
            w = logicalWidth.Value;
            h = logicalHeight.Value;
        }
        else
        {
            w = 64; h = 64; // 取不到位图尺寸时默认64
            if (User32.GetIconInfo(hCursor, out var info))
            {
                var sz = GetBitmapSize(info.hbmColor);
                if (sz != null && sz.Value.w > 0 && sz.Value.h > 0)
                {
                    w = sz.Value.w;
                    h = sz.Value.h;
                }
                // Deletes the bitmap copies that GetIconInfo created.
                if (info.hbmMask != IntPtr.Zero) User32.DeleteObject(info.hbmMask);
                if (info.hbmColor != IntPtr.Zero) User32.DeleteObject(info.hbmColor);
            }
        }

        // 创建兼容DC + 位图（此处背景用洋红，便于后续染色时识别背景）
        var screenDc = User32.GetDC(IntPtr.Zero);
        var memDc = User32.CreateCompatibleDC(screenDc);
        // The bitmap is created from the screen DC because a bitmap made from a fresh memory DC
        // would be monochrome and could not hold the magenta background.
        var bmp = User32.CreateCompatibleBitmap(screenDc, w, h);
        // The previous object is kept so it can be selected back in the finally block, before bmp
        // is deleted.
        var old = User32.SelectObject(memDc, bmp);

        try
        {
            // 用洋红色填充背景（后续着色时识别洋红=背景变透明）
            var magenta = User32.CreateSolidBrush(0x00FF00FF);
            var rect = new RECT { Left = 0, Top = 0, Right = w, Bottom = h };
            User32.FillRect(memDc, ref rect, magenta);
            User32.DeleteObject(magenta);

            // DrawIconEx 绘制光标
            User32.DrawIconEx(memDc, 0, 0, hCursor, w, h, 0, IntPtr.Zero, User32.DI_NORMAL);

            // 读出BGRA像素
            var pixels = ReadBitmapAs32bpp(bmp, w, h);
            // An empty array means GetDIBits failed. The finally block still frees the DCs and the
            // bitmap.
            if (pixels.Length == 0) return null;

            return (w, h, pixels);
        }
        finally
        {
            // The bitmap is deselected before it is deleted.
            User32.SelectObject(memDc, old);
            User32.DeleteObject(bmp);
            User32.DeleteDC(memDc);
            User32.ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    private static (int w, int h)? GetBitmapSize(IntPtr hbmp)
    {
        if (hbmp == IntPtr.Zero) return null;
        // Unmanaged buffer for the BITMAP structure that GetObject fills in. It is freed on every
        // path.
        var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<BitmapInfoStruct>());
        try
        {
            int size = User32.GetObjectBitmap(hbmp, Marshal.SizeOf<BitmapInfoStruct>(), ptr);
            // Zero means GetObject could not describe the handle as a bitmap.
            if (size == 0) return null;
            var bmpInfo = Marshal.PtrToStructure<BitmapInfoStruct>(ptr);
            // For a monochrome cursor's mask, bmHeight is twice the visible height.
            return (bmpInfo.bmWidth, bmpInfo.bmHeight);
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    /// <summary>
    /// 从Bitmap句柄读取为32bpp BGRA像素数组（调用方负责释放hbmp）
    /// </summary>
    private static byte[] ReadBitmapAs32bpp(IntPtr hbmp, int width, int height)
    {
        var bi = new BitmapInfo();
        bi.bmiHeader.biSize = (uint)Marshal.SizeOf<BitmapInfoHeader>();
        bi.bmiHeader.biWidth = width;
        // Top-down order puts row 0 first, which matches the i*4 indexing used by the colouring
        // and PNG code. SaveCurFile flips the rows itself.
        bi.bmiHeader.biHeight = -height; // 负=top-down
        bi.bmiHeader.biPlanes = 1;
        bi.bmiHeader.biBitCount = 32;
        bi.bmiHeader.biCompression = 0; // BI_RGB

        // Rows of 32 bits per pixel are already DWORD-aligned, so width*4 bytes per row needs no
        // padding.
        var buffer = new byte[width * height * 4];
        var screenDc = User32.GetDC(IntPtr.Zero);
        int lines;
        try
        {
            lines = User32.GetDIBits(screenDc, hbmp, 0, (uint)height, buffer, ref bi, User32.DIB_RGB_COLORS);
            if (lines == 0) return Array.Empty<byte>(); // 失败返回空
        }
        finally { User32.ReleaseDC(IntPtr.Zero, screenDc); }

        return buffer;
    }

    /// <summary>
    /// 从32bpp BGRA像素创建光标，热区沿用源光标
    /// </summary>
    private static IntPtr CreateCursorFromPixels(int width, int height, byte[] pixels, IntPtr sourceCursor)
    {
        // The source cursor supplies only its hotspot. Its bitmaps are deleted in the finally
        // block.
        if (!User32.GetIconInfo(sourceCursor, out var info)) return IntPtr.Zero;
        try
        {
            var bi = new BitmapInfo();
            bi.bmiHeader.biSize = (uint)Marshal.SizeOf<BitmapInfoHeader>();
            bi.bmiHeader.biWidth = width;
            bi.bmiHeader.biHeight = -height;
            bi.bmiHeader.biPlanes = 1;
            bi.bmiHeader.biBitCount = 32;
            bi.bmiHeader.biCompression = 0;

            // The DIB section is top-down like the pixel array, so the bytes are copied straight
            // into bits with no row flip.
            var hbmColor = User32.CreateDIBSection(IntPtr.Zero, ref bi, User32.DIB_RGB_COLORS, out var bits, IntPtr.Zero, 0);
            if (hbmColor == IntPtr.Zero) return IntPtr.Zero;

            Marshal.Copy(pixels, 0, bits, pixels.Length);

            // 创建单色掩码（透明度由像素本身的Alpha控制）
            var hbmMask = User32.CreateBitmap(width, height, 1, 1, IntPtr.Zero);
            if (hbmMask == IntPtr.Zero)
            {
                User32.DeleteObject(hbmColor);
                return IntPtr.Zero;
            }

            var newInfo = new IconInfo
            {
                fIcon = false, // 光标格式
                xHotspot = info.xHotspot, // 直接复用原光标的热区
                yHotspot = info.yHotspot,
                hbmMask = hbmMask,
                hbmColor = hbmColor
            };

            // CreateIconIndirect copies the bitmaps, so both can be deleted right after the cursor
            // is created.
            var cursor = User32.CreateIconIndirect(ref newInfo);
            User32.DeleteObject(hbmMask);
            User32.DeleteObject(hbmColor);
            return cursor;
        }
        finally
        {
            if (info.hbmMask != IntPtr.Zero) User32.DeleteObject(info.hbmMask);
            if (info.hbmColor != IntPtr.Zero) User32.DeleteObject(info.hbmColor);
        }
    }

    private static void RefreshSystemCursors()
    {
        User32.SystemParametersInfo(
            User32.SPI_SETCURSORS, 0, IntPtr.Zero,
            User32.SPIF_SENDCHANGE);
    }

    #endregion

    /// <summary>
    /// Repeat calls do nothing, so the registry is restored at most once through Dispose.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        RestoreSystemCursor();
    }

    /// <summary>
    /// 调试：导出IBEAM原图 + 染色结果到PNG文件
    /// </summary>
    public static void SaveDebugCursors()
    {
        // Debug files go next to the executable, or to the current directory when the process path
        // is unknown.
        var dir = Path.GetDirectoryName(Environment.ProcessPath) ?? ".";
        var cm = new CursorManager();
        // Backing up can also delete a leftover IBeam value that points at our file.
        cm.BackupSystemCursor();

        var pixels = cm.ReadIBeamPixels();
        if (pixels == null)
        {
            File.WriteAllText(Path.Combine(dir, "debug_ibeam_error.txt"), "读取系统IBEAM像素失败");
            return;
        }
        var (w, h, bgra) = pixels.Value;

        // ① 洋红背景替换为白色（方便看光标本身）
        var preview = new byte[w * h * 4];
        // Uses the same magenta test as ColorizePixels, but paints the background white so the
        // cursor shape is visible. The two tests must change together.
        for (int i = 0; i < w * h; i++)
        {
            int idx = i * 4;
            byte b = bgra[idx], g = bgra[idx + 1], r = bgra[idx + 2];
            if (r > 180 && b > 180 && g < 100)
            {
                preview[idx + 3] = 255; preview[idx] = 255; preview[idx + 1] = 255; preview[idx + 2] = 255;
            }
            else
            {
                preview[idx + 3] = 255; preview[idx] = b; preview[idx + 1] = g; preview[idx + 2] = r;
            }
        }
        SavePng(Path.Combine(dir, "debug_ibeam_original.png"), w, h, preview);

        // ② 着色为蓝色
        var blue = Color.FromRgb(0x00, 0xA0, 0xFF);
        var colorized = new byte[w * h * 4];
        int transparentCount = 0, coloredCount = 0;
        // Repeats the colouring logic of ColorizePixels inline so the transparent and coloured
        // pixels can be counted separately.
        for (int i = 0; i < w * h; i++)
        {
            int idx = i * 4;
            byte b = bgra[idx], g = bgra[idx + 1], r = bgra[idx + 2];
            if (r > 180 && b > 180 && g < 100)
            {
                colorized[idx + 3] = 0; transparentCount++;
            }
            else
            {
                colorized[idx + 3] = 255;
                colorized[idx] = blue.B;
                colorized[idx + 1] = blue.G;
                colorized[idx + 2] = blue.R;
                coloredCount++;
            }
        }
        SavePng(Path.Combine(dir, "debug_ibeam_colored_blue.png"), w, h, colorized);

        // ③ 文本统计
        var stats = $"尺寸={w}x{h}\n透明(洋红)={transparentCount}\n着色={coloredCount}\n";
        // Logs the unscaled hotspot of the original cursor, not the one written to the .cur file.
        if (User32.GetIconInfo(cm._originalIBeam, out var info))
        {
            stats += $"热区=({info.xHotspot},{info.yHotspot})\n";
            if (info.hbmMask != IntPtr.Zero) User32.DeleteObject(info.hbmMask);
            if (info.hbmColor != IntPtr.Zero) User32.DeleteObject(info.hbmColor);
        }
        File.WriteAllText(Path.Combine(dir, "debug_ibeam_stats.txt"), stats);
    }

    private static void SavePng(string path, int width, int height, byte[] bgraPixels)
    {
        // Bgra32 with a stride of width*4 expects the top-down BGRA layout that the render path
        // produces.
        var src = System.Windows.Media.Imaging.BitmapSource.Create(
            width, height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, bgraPixels, width * 4);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    /// <summary>
    /// 保存32bpp BGRA像素数组为 .cur 文件（32bpp带Alpha，AND掩码全0）
    /// </summary>
    private static void SaveCurFile(string path, int width, int height, byte[] bgra, int xHot, int yHot)
    {
        // Each AND-mask row is padded to 32 bits. For 32x32 that gives 4 bytes a row and 128 bytes
        // in all, so bmpSize = 40 + 4096 + 128 = 4264.
        int andRowBytes = ((width + 31) / 32) * 4;
        int andSize = andRowBytes * height;
        int bmpSize = 40 + (width * height * 4) + andSize;

        using var fs = File.Create(path);
        using var bw = new BinaryWriter(fs);
        // 文件头
        bw.Write((ushort)0); bw.Write((ushort)2); bw.Write((ushort)1);
        // 目录条目
        bw.Write((byte)(width >= 256 ? 0 : width));
        bw.Write((byte)(height >= 256 ? 0 : height));
        bw.Write((byte)0); bw.Write((byte)0);
        // In a .cur directory entry these two fields hold the hotspot instead of planes and bit
        // count.
        bw.Write((ushort)xHot); bw.Write((ushort)yHot);
        bw.Write((uint)bmpSize);
        // The image data starts at byte 22, after the 6-byte header and the 16-byte directory
        // entry.
        bw.Write((uint)22);
        // BITMAPINFOHEADER
        bw.Write((uint)40);
        bw.Write(width);
        // The height is doubled because the image holds the XOR colour data followed by the AND
        // mask.
        bw.Write(height * 2);
        bw.Write((ushort)1);
        bw.Write((ushort)32);
        // BI_RGB with no compression, followed by the size of the colour data only.
        bw.Write((uint)0);
        bw.Write((uint)(width * height * 4));
        // Resolution and palette counts are all zero.
        bw.Write(0); bw.Write(0); bw.Write((uint)0); bw.Write((uint)0);
        // XOR数据（BGRA, 自下而上）
        for (int row = height - 1; row >= 0; row--)
            bw.Write(bgra, row * width * 4, width * 4);
        // AND掩码（全0）
        for (int i = 0; i < andSize; i++) bw.Write((byte)0);
    }

    /// <summary>
    /// 应用内调试诊断：
    /// 排查IBEAM染色及恢复默认是否生效。
    /// </summary>
    public static void DebugApply()
    {
        // Changes the live IBeam and arrow cursors, then blocks the calling thread for about 60
        // seconds before restoring them.
        var dir = Path.GetDirectoryName(Environment.ProcessPath) ?? ".";
        var logPath = Path.Combine(dir, "debug_apply_log.txt");

        void Log(string line) => File.AppendAllText(logPath, line + Environment.NewLine);

        // Starts a new log file on each run; later entries are appended to it.
        File.WriteAllText(logPath, $"=== {DateTime.Now:HH:mm:ss.fff} ==={Environment.NewLine}");

        // 1. 诊断当前系统DPI与进程DPI感知
        uint dpi = User32.GetDpiForSystem();
        int aware = -1;
        // A zero process handle asks about the current process.
        User32.GetProcessDpiAwareness(IntPtr.Zero, out aware);
        Log($"[0] 系统DPI={dpi}, 进程DPI感知={aware} (0无/1系统/2每监视器)");

        // 2. 备份 IBEAM（保存原句柄）
        var cm = new CursorManager();
        cm.BackupSystemCursor();
        Log($"[1] 备份完成 _originalIBeam=0x{cm._originalIBeam:X}");

        // 3. 应用 IBEAM 蓝
        var blue = Color.FromRgb(0x00, 0xA0, 0xFF);
        var applyOk = cm.ApplyIBeamColor(blue);
        Log($"[2] ApplyIBeamColor(IBEAM蓝) 返回={applyOk}, 统计={cm.LastColorizeStats}");

        // 4. 诊断用：把箭头(Arrow)也染成蓝色
        bool arrowOk = false;
        // The original arrow handle is kept so a copy of it can restore the arrow after the wait.
        var arrowHCursor = User32.LoadCursor(IntPtr.Zero, User32.IDC_ARROW);
        if (arrowHCursor != IntPtr.Zero)
        {
            // 读箭头像素 → 染色 → 创建光标 → 替换箭头
            var arrowPixels = RenderCursorPixels(arrowHCursor);
            if (arrowPixels != null)
            {
                var (w, h, arrowBgra) = arrowPixels.Value;
                var arrowColorized = ColorizePixels(w, h, arrowBgra, blue);
                var arrowTempHCursor = CreateCursorFromPixels(w, h, arrowColorized, arrowHCursor);
                if (arrowTempHCursor != IntPtr.Zero)
                {
                    // SetSystemCursor takes over the handle it is given when it succeeds, so it
                    // receives a copy. The copy is destroyed here only if the call fails.
                    var copy = User32.CopyCursor(arrowTempHCursor);
                    arrowOk = User32.SetSystemCursor(copy, User32.OCR_NORMAL);
                    if (!arrowOk) User32.DestroyCursor(copy);
                    User32.DestroyCursor(arrowTempHCursor);
                }
            }
        }
        Log($"[3] 箭头染色(诊断指示) 返回={arrowOk}");

        // 5. 读回当前系统IBEAM（看染色是否真的替换进去了）
        var readBack = RenderCursorPixels(User32.LoadCursor(IntPtr.Zero, User32.IDC_IBEAM));
        if (readBack != null)
        {
            var (w2, h2, b2) = readBack.Value;
            int t = 0, co = 0;
            for (int i = 0; i < w2 * h2; i++)
                if (b2[i * 4 + 3] == 0) t++; else co++;
            Log($"[4] 读回系统IBEAM: 尺寸={w2}x{h2}, 透明={t}, 着色={co}");
        }

        Log("[5] 保持 60 秒。观测方法：");
        Log("    A. 任意位置移动鼠标 → 应看到【蓝色箭头】(诊断指示)");
        Log("    B. 打开 Win+R 运行框，把鼠标【移入输入框内】→ 应看到【蓝色I形】");

        var start = DateTime.Now;
        // Logs the cursor position and handle every 2 seconds, about 30 entries over the minute.
        while ((DateTime.Now - start).TotalSeconds < 60)
        {
            var cii = new CursorInfo { cbSize = Marshal.SizeOf<CursorInfo>() };
            if (User32.GetCursorInfo(ref cii))
            {
                Log($"  [光标@{cii.ptScreenPos.X},{cii.ptScreenPos.Y}] hCursor=0x{cii.hCursor:X} flags={cii.flags}");
            }
            System.Threading.Thread.Sleep(2000);
        }

        // The IBeam is restored through the registry, while the arrow is restored from a copy of
        // its original handle.
        var restored = cm.RestoreSystemCursor();
        if (arrowOk && arrowHCursor != IntPtr.Zero)
        {
            // 恢复箭头系统光标
            var copy = User32.CopyCursor(arrowHCursor);
            if (User32.SetSystemCursor(copy, User32.OCR_NORMAL))
                Log("[6] 箭头已恢复默认");
        }
        Log($"[6] IBEAM已恢复 返回={restored}");
    }

    /// <summary>
    /// Diagnostic text from the last ApplyIBeamColor call, either pixel counts or a registry error.
    /// </summary>
    public string LastColorizeStats { get; private set; } = "";
}
