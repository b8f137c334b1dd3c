/*
 * Tests HotkeyManager's hotkey text parser and its dispatch of WM_HOTKEY ids to the toggle and
 * settings events. A zero window handle is enough here, because HandleMessage only compares ids.
 */
using LiveCursor.Models;
using LiveCursor.Services;

namespace LiveCursor.Tests;

public class HotkeyManagerTests
{
    [Theory]
    [InlineData("Ctrl+Alt+C", 0x0002u | 0x0001u, 0x43u)]
    [InlineData("shift + win + 7", 0x0004u | 0x0008u, 0x37u)]
    [InlineData("CTRL+f12", 0x0002u, 0x7Bu)]
    public void TryParse_ReadsModifiersAndKey(string spec, uint expectedModifiers, uint expectedVk)
    {
        Assert.True(HotkeyManager.TryParse(spec, out var modifiers, out var vk));
        // 解析结果不含 MOD_NOREPEAT（0x4000），注册时才追加
        Assert.Equal(expectedModifiers, modifiers);
        Assert.Equal(expectedVk, vk);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("C")]
    [InlineData("Ctrl+Meta+C")]
    [InlineData("Ctrl+F13")]
    [InlineData("Ctrl+#")]
    public void TryParse_RejectsBareKeysAndUnknownNames(string? spec)
    {
        Assert.False(HotkeyManager.TryParse(spec, out var modifiers, out var vk));
        // On failure both outputs are zero.
        Assert.Equal(0u, modifiers);
        Assert.Equal(0u, vk);
    }

    [Fact]
    public void HandleMessage_RaisesTheEventOfEachId()
    {
        var hotkeys = new HotkeyManager(nint.Zero, new AppConfig());
        int toggles = 0, settings = 0;
        hotkeys.ToggleRequested += (_, _) => toggles++;
        hotkeys.SettingsRequested += (_, _) => settings++;

        // Each known id raises only its own event and reports the message as handled.
        Assert.True(hotkeys.HandleMessage(HotkeyManager.IdToggle));
        Assert.Equal((1, 0), (toggles, settings));
        Assert.True(hotkeys.HandleMessage(HotkeyManager.IdSettings));
        Assert.Equal((1, 1), (toggles, settings));
        // An unknown id raises nothing and returns false, so the window procedure leaves the
        // message unhandled.
        Assert.False(hotkeys.HandleMessage(3));
        Assert.Equal((1, 1), (toggles, settings));
    }
}
