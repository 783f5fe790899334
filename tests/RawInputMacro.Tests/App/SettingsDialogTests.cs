using App;
using Localization;
using RawInputMacro.Core;

namespace RawInputMacro.Tests.App;

/// <summary>
/// The settings dialog writes each choice into the settings at once and reports it to its owner.
/// </summary>
public sealed class SettingsDialogTests
{
    [Fact]
    public void Layout_font_and_palette_choices_apply_at_once_within_the_size_cap()
    {
        var settings = new UserSettings();
        var changes = 0;
        using var dialog = new SettingsForm(settings, () => changes++, largestSize: _ => 16);
        dialog.Show();

        dialog.LayoutTileMap[InterfaceLayout.Atelier].PerformClick();
        Assert.Equal((InterfaceLayout.Atelier, 1), (settings.Layout, changes));
        Assert.True(dialog.LayoutTileMap[InterfaceLayout.Atelier].Selected);

        dialog.ShowPage(UiStrings.IR());
        dialog.FontTileMap["Verdana"].PerformClick();
        dialog.FontSizeSlider.Value = 30;
        Assert.Equal(("Verdana", 16f, 16, 3), (settings.FontFamily, settings.FontSize, dialog.FontSizeSlider.Maximum, changes));

        dialog.ShowPage(UiStrings.Ir());
        var light = ColorScheme.LightTheme.Name;
        dialog.PaletteTileMap[light].PerformClick();
        Assert.Equal((light, 4), (settings.Palette, changes));

        dialog.FollowWindowsThemeBox.Checked = true;
        Assert.True(settings.FollowWindowsTheme);
        Assert.All(dialog.PaletteTileMap.Values, tile => Assert.False(tile.Enabled));
        dialog.PaletteTileMap[ColorScheme.DarkTheme.Name].PerformClick();
        Assert.Equal((light, 5), (settings.Palette, changes));
    }
}
