/*
 * Tests ConfigManager's save, load, import, export and reset against a real file in a per-test
 * temporary folder, plus ColorPresets.Apply. Configs are compared through their JSON text. Each
 * test first changes every setting, so a property that does not survive a round trip makes the
 * comparison fail.
 */
using System.Text.Json;
using LiveCursor.Models;
using LiveCursor.Services;

namespace LiveCursor.Tests;

/// <summary>
/// 在 Linux 上 ApplicationData 跟随 XDG_CONFIG_HOME，每个测试指向自己的临时目录
/// </summary>
public class ConfigManagerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("livecursor-config-").FullName;

    /// <summary>
    /// ConfigManager computes its path on each access, so setting this before any manager is used
    /// redirects all of them here.
    /// </summary>
    public ConfigManagerTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Mirrors the path ConfigManager builds under the redirected ApplicationData folder.
    /// </summary>
    private string ConfigFile => Path.Combine(_dir, "LiveCursor", "config.json");

    /// <summary>
    /// AppConfig is a class without value equality, so configs are compared as serialized text.
    /// </summary>
    private static string Json(AppConfig config) => JsonSerializer.Serialize(config);

    /// <summary>
    /// Every property gets a non-default value, so a comparison against defaults can only pass if
    /// loading really reset them.
    /// </summary>
    private static void ChangeEveryValue(AppConfig config)
    {
        config.ChineseColorHex = "#112233";
        config.EnglishColorHex = "#445566";
        config.UseCustomEnglishColor = true;
        config.AutoStart = true;
        config.StartMinimized = false;
        config.EnableHotkeys = false;
        config.HotkeyToggle = "Ctrl+Shift+T";
        config.HotkeySettings = "Alt+F5";
        config.AutoUpdate = false;
        config.UpdateUrl = "http://127.0.0.1:1/u.json";
        config.LastPromptedVersion = "9.9.9";
    }

    [Fact]
    public void SaveThenLoad_KeepsEveryValue()
    {
        var saved = new ConfigManager();
        ChangeEveryValue(saved.Current);
        saved.Save();

        var loaded = new ConfigManager();
        loaded.Load();

        Assert.Equal(Json(saved.Current), Json(loaded.Current));
        // Proves the saved values were not just the defaults.
        Assert.NotEqual(Json(new AppConfig()), Json(loaded.Current));
    }

    [Fact]
    public void Load_MissingOrBrokenFile_GivesDefaults()
    {
        var config = new ConfigManager();
        ChangeEveryValue(config.Current);
        // No file exists yet, so Load must fall back to defaults.
        config.Load();
        Assert.Equal(Json(new AppConfig()), Json(config.Current));

        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        // Broken JSON must also give defaults rather than keep the changed values.
        File.WriteAllText(ConfigFile, "{ not json");
        ChangeEveryValue(config.Current);
        config.Load();
        Assert.Equal(Json(new AppConfig()), Json(config.Current));
    }

    [Fact]
    public void ExportThenImport_GivesTheSameSettingsAndSavesThem()
    {
        var source = new ConfigManager();
        ChangeEveryValue(source.Current);
        var file = Path.Combine(_dir, "export.json");
        // Exported to a path other than the config file, so only Import can put the values there.
        source.Export(file);

        var target = new ConfigManager();
        Assert.True(target.Import(file));
        Assert.Equal(Json(source.Current), Json(target.Current));

        var reloaded = new ConfigManager();
        // A fresh load proves Import also saved the values.
        reloaded.Load();
        Assert.Equal(Json(source.Current), Json(reloaded.Current));
    }

    [Fact]
    public void Import_BrokenNullOrMissingFile_ReturnsFalseAndKeepsCurrent()
    {
        var config = new ConfigManager();
        ChangeEveryValue(config.Current);
        var before = Json(config.Current);
        var broken = Path.Combine(_dir, "broken.json");
        var empty = Path.Combine(_dir, "null.json");
        File.WriteAllText(broken, "{ \"ChineseColorHex\": ");
        // A literal null deserializes to null, which Import must reject like broken JSON.
        File.WriteAllText(empty, "null");

        Assert.False(config.Import(broken));
        Assert.False(config.Import(empty));
        Assert.False(config.Import(Path.Combine(_dir, "missing.json")));
        Assert.Equal(before, Json(config.Current));
    }

    [Fact]
    public void ResetToDefault_RestoresAndSavesDefaults()
    {
        var config = new ConfigManager();
        ChangeEveryValue(config.Current);
        // Saved first, so ResetToDefault must overwrite a non-default file.
        config.Save();

        config.ResetToDefault();

        Assert.Equal(Json(new AppConfig()), Json(config.Current));
        var reloaded = new ConfigManager();
        reloaded.Load();
        Assert.Equal(Json(new AppConfig()), Json(reloaded.Current));
    }

    [Fact]
    public void PresetApply_SetsBothColoursAndTheEnglishSwitch()
    {
        var config = new AppConfig();
        // Picks a preset with the switch on, so the assertion that it is true is meaningful.
        var preset = ColorPresets.All.First(p => p.UseCustomEnglishColor);

        ColorPresets.Apply(config, preset);

        Assert.Equal(preset.ChineseColorHex, config.ChineseColorHex);
        Assert.Equal(preset.EnglishColorHex, config.EnglishColorHex);
        Assert.True(config.UseCustomEnglishColor);
    }
}
