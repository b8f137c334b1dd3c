/*
 * Settings object that ConfigManager serializes to JSON. A fresh instance holds every default, and
 * AppService also reads its two color strings as the fallback when a stored color cannot be
 * parsed.
 */
namespace LiveCursor.Models;

/// <summary>
/// 用户配置，以 JSON 保存在 %APPDATA%\LiveCursor\config.json
/// </summary>
public class AppConfig
{
    // 中文输入时光标变蓝；英文默认保持系统光标
    public string ChineseColorHex { get; set; } = "#00A0FF";
    public string EnglishColorHex { get; set; } = "#FF0000";
    /// <summary>
    /// When false, English input restores the system cursor and EnglishColorHex is kept but not
    /// used.
    /// </summary>
    public bool UseCustomEnglishColor { get; set; }

    public bool AutoStart { get; set; }
    public bool StartMinimized { get; set; } = true;

    public bool EnableHotkeys { get; set; } = true;
    public string HotkeyToggle { get; set; } = "Ctrl+Alt+B";
    public string HotkeySettings { get; set; } = "Ctrl+Alt+C";

    public bool AutoUpdate { get; set; } = true;
    public string UpdateUrl { get; set; } = "https://updates.example/update.json";
    public string LastPromptedVersion { get; set; } = "";
}
