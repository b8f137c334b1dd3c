/*
 * Owns the single live AppConfig and its JSON file under the ApplicationData folder, plus the
 * per-user Run registry value. Load, Import and ResetToDefault each replace Current with a new
 * object rather than editing it, so anyone holding the old reference sees stale values until they
 * read Current again. Read failures become null and fall back to defaults or to the unchanged
 * config. Save and the registry methods swallow errors, while Export lets them throw.
 */
using System.IO;
using System.Text.Json;
using LiveCursor.Models;
using Microsoft.Win32;

namespace LiveCursor.Services;

/// <summary>
/// 配置管理：%APPDATA%\LiveCursor\config.json 的读写、导入导出，以及开机自启注册表项
/// Import 与 ResetToDefault 会换成新的 AppConfig 对象，AppService.ApplyConfig 负责把它交给热键
/// </summary>
public class ConfigManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "LiveCursor";
    /// <summary>
    /// Indented output keeps the saved and exported files readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public AppConfig Current { get; private set; } = new();

    /// <summary>
    /// Recomputed on each access; on Linux ApplicationData follows XDG_CONFIG_HOME, which the tests
    /// rely on.
    /// </summary>
    private static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LiveCursor", "config.json");

    /// <summary>
    /// 文件不存在或无法读取时使用默认值
    /// </summary>
    public void Load() => Current = Read(ConfigPath) ?? new AppConfig();

    public void Save()
    {
        try
        {
            // The folder must exist first, because Export only writes the file.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            Export(ConfigPath);
        }
        catch
        {
            // 保存失败不影响运行，界面上的值保持不变
        }
    }

    /// <summary>
    /// 读不出配置时返回 false，当前配置不变
    /// </summary>
    public bool Import(string path)
    {
        // Read also returns null for a file containing just "null", so such a file is rejected
        // like broken JSON.
        var config = Read(path);
        if (config is null) return false;
        // Current is swapped before Save so that the imported values are what gets written.
        Current = config;
        Save();
        return true;
    }

    /// <summary>
    /// Unlike Save, any IO error here reaches the caller.
    /// </summary>
    public void Export(string path) => File.WriteAllText(path, JsonSerializer.Serialize(Current, JsonOptions));

    public void ResetToDefault()
    {
        Current = new AppConfig();
        Save();
    }

    /// <summary>
    /// 按 Current.AutoStart 写入或删除 HKCU Run 项；失败不抛出
    /// </summary>
    public void ApplyAutoStart()
    {
        try
        {
            // CreateSubKey opens the Run key or creates it if absent, so the write below always
            // has a key.
            using var rk = Registry.CurrentUser.CreateSubKey(RunKey);
            if (Current.AutoStart)
                rk.SetValue(RunValueName, $"\"{Environment.ProcessPath}\"");
            else
                rk.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
        catch { }
    }

    public void SyncAutoStartFromRegistry()
    {
        try
        {
            using var rk = Registry.CurrentUser.OpenSubKey(RunKey);
            // Any value under the name counts as enabled; it is not compared with this
            // executable's path.
            Current.AutoStart = rk?.GetValue(RunValueName) is not null;
        }
        catch { }
    }

    private static AppConfig? Read(string path)
    {
        try
        {
            // Default options: property names match case-sensitively, missing properties keep
            // their initializer defaults, and unknown ones are ignored.
            return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path));
        }
        catch
        {
            return null;
        }
    }
}
