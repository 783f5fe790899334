using System.Reflection;
using App;
using Localization;
using RawInputMacro.Core;
using RawInputMacro.Tests.UI;
using RawInputMacro.UI;

namespace RawInputMacro.Tests.App;

/// <summary>
/// The settings dialog as the main window opens it: each choice is written into the window's
/// settings, applied to the window at once through its callback, and saved.
/// </summary>
[Collection(nameof(MainWindowTests))]
public sealed class SettingsDialogTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "theme-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string? savedConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public SettingsDialogTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", savedConfig);
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void Layout_font_and_palette_choices_apply_to_the_window_at_once_and_are_saved()
    {
        using var form = new MainForm(LaunchOptions.Empty());
        form.Show();
        const BindingFlags hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        var settings = (UserSettings)typeof(MainForm).GetField("Settings", hidden)!.GetValue(form)!;
        var apply = (Action)Delegate.CreateDelegate(typeof(Action), form, typeof(MainForm).GetMethod("ApplySettingsChanges", hidden)!);
        var largest = (Func<string, int>)Delegate.CreateDelegate(typeof(Func<string, int>), form, typeof(MainForm).GetMethod("ScaleLength", hidden)!);
        using var dialog = new SettingsForm(settings, apply, largestSize: largest);
        dialog.Show();

        dialog.LayoutTileMap[InterfaceLayout.Epuree].PerformClick();
        Assert.Equal(InterfaceLayout.Epuree, UserSettings.Load().Layout);
        Assert.False(form.MainMenuStrip!.Visible);

        dialog.ShowPage(UiStrings.IR());
        dialog.FontTileMap["Verdana"].PerformClick();
        dialog.FontSizeSlider.Value = 30;
        // The slider stops at the largest size that lets the window fit on this screen.
        var cap = largest("Verdana");
        Assert.Equal(cap, dialog.FontSizeSlider.Maximum);
        Assert.Equal(("Verdana", (float)cap), (UserSettings.Load().FontFamily, UserSettings.Load().FontSize));
        Assert.Equal(cap, form.Font.Size);

        dialog.ShowPage(UiStrings.Ir());
        dialog.PaletteTileMap[ColorScheme.LightTheme.Name].PerformClick();
        Assert.Equal(ColorScheme.LightTheme, ThemeManager.GetTheme());
        Assert.Equal(ColorScheme.LightTheme.Name, UserSettings.Load().Palette);

        // Following the Windows theme disables the palette tiles.
        dialog.FollowWindowsThemeBox.Checked = true;
        Assert.True(UserSettings.Load().FollowWindowsTheme);
        // Mono reports no dark-mode preference, so the light scheme follows it.
        Assert.Equal(ColorScheme.LightTheme, ThemeManager.GetTheme());
        Assert.All(dialog.PaletteTileMap.Values, tile => Assert.False(tile.Enabled));
        FontSettings.ApplyFont(FontSettings.DefaultFamily, 9f, 24);
        ThemeManager.Apply(ColorScheme.Default);
    }
}
