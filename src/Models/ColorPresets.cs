/*
 * Holds a fixed list of color schemes. Apply only copies a preset's two colors and its
 * English-color switch onto a config object. It saves nothing, and every other setting stays as it
 * was.
 */
namespace LiveCursor.Models;

/// <summary>
/// 颜色预设方案：一次性应用中文颜色、外文颜色与外文单独颜色开关
/// </summary>
public static class ColorPresets
{
    public sealed record PresetOption(string Description, string ChineseColorHex, string EnglishColorHex, bool UseCustomEnglishColor);

    /// <summary>
    /// The first preset turns the switch off, so its English color is stored but English input
    /// keeps the system cursor.
    /// </summary>
    public static IReadOnlyList<PresetOption> All { get; } =
    [
        new("经典蓝（英文系统默认）", "#00A0FF", "#FF0000", false),
        new("红 / 绿", "#E53935", "#43A047", true),
        new("蓝 / 红", "#1E88E5", "#E53935", true),
    ];

    public static void Apply(AppConfig config, PresetOption preset)
    {
        config.ChineseColorHex = preset.ChineseColorHex;
        config.EnglishColorHex = preset.EnglishColorHex;
        config.UseCustomEnglishColor = preset.UseCustomEnglishColor;
    }
}
