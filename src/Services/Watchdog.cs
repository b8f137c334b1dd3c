/*
 * Restores the cursor after the main process dies. The main process launches a second, windowless
 * copy of itself with "--watchdog" and its own process id. That copy blocks until the process
 * exits, then runs a fresh CursorManager's BackupSystemCursor to undo a leftover I-beam registry
 * value.
 */
using System.Diagnostics;

namespace LiveCursor.Services;

/// <summary>
/// 守护进程：主进程被外部结束时（崩溃处理不会运行），把 IBEAM 注册表恢复为系统光标
/// </summary>
public static class Watchdog
{
    /// <summary>
    /// Guards against a second watchdog being launched from the same process.
    /// </summary>
    private static bool _started;

    /// <summary>
    /// 以 --watchdog 当前PID 启动自身（每个进程一次，无窗口）
    /// </summary>
    public static void StartIfNeeded()
    {
        // Nothing is launched when the executable path is unknown.
        if (_started || Environment.ProcessPath is not { } exe) return;
        _started = true;
        // Disposing the Process object only releases its handle; the child keeps running.
        using var _ = Process.Start(new ProcessStartInfo(exe, $"--watchdog {Environment.ProcessId}")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }

    /// <summary>
    /// 等待主进程退出；若 IBeam 仍指向我们的 .cur 文件，BackupSystemCursor 的自愈会删除该值并刷新光标
    /// </summary>
    public static void Run(string[] args)
    {
        // args[1] is expected to be the parent's process id; a non-numeric value ends the watchdog
        // at once.
        if (!int.TryParse(args[1], out var pid)) return;
        try
        {
            // GetProcessById throws ArgumentException when no process has that id.
            using var parent = Process.GetProcessById(pid);
            parent.WaitForExit();
        }
        catch (ArgumentException)
        {
            // 主进程已不存在
            return;
        }

        // A new instance is used only for BackupSystemCursor's repair side effect.
        new CursorManager().BackupSystemCursor();
    }
}
