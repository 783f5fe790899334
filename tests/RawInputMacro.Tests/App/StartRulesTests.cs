/*
 * Checks the pieces the app's start relies on: parsing launch arguments and writing them back as a
 * command line, saving and loading UserSettings under a redirected XDG_CONFIG_HOME, and fitting
 * and resolving the interface font. The class shares the MainWindowTests collection, so xUnit does
 * not run it alongside the window tests; the settings folder variable and the current font are
 * process-wide and would otherwise clash.
 */
using App;
using RawInputMacro.Core;
using RawInputMacro.Tests.UI;

namespace RawInputMacro.Tests.App;

/// <summary>
/// The rules the start rests on: the launch options, the saved settings and the fitted font.
/// </summary>
[Collection(nameof(MainWindowTests))]
public sealed class StartRulesTests
{
    [Fact]
    public void Launch_options_parse_every_flag_and_skip_what_they_cannot_read()
    {
        // "it" is the wait flag's placeholder text (UiStrings.it()), shared by Parse and ToCommandLine.
        var options = LaunchOptions.Parse(["it", "12", "--fichier", "a.json", "--eleve", "Ana", "--apres", "--reprendre", "--inconnu"]);
        // The wait flag takes the following number as the process id, the file and student flags
        // take the next argument, the two bare flags set the resume and restart states, and the
        // unknown flag is ignored without an error.
        Assert.Equal((12, "a.json", "Ana", true, true),
            (options.GetWaitProcessId(), options.FilePath, options.StudentName, options.IsResume(), options.IsRestart()));

        // A negative process id, a blank file path and a file flag with nothing after it are each
        // dropped, leaving options equal to Empty.
        var skipped = LaunchOptions.Parse(["it", "-3", "--fichier", " ", "--fichier"]);
        Assert.Equal(LaunchOptions.Empty(), skipped);
        Assert.Null(skipped.GetWaitProcessId());
    }

    [Fact]
    public void Launch_options_written_as_a_command_line_parse_back_equal()
    {
        // Parsing and then writing back gives the same arguments, joined by single spaces, so
        // splitting on spaces parses to equal options.
        var options = LaunchOptions.Parse(["it", "4021", "--apres"]);
        var line = options.ToCommandLine();
        Assert.Equal("it 4021 --apres", line);
        Assert.Equal(options, LaunchOptions.Parse(line.Split(' ')));
    }

    [Fact]
    public void Settings_save_and_load_back_and_a_broken_file_gives_the_defaults()
    {
        // The old value is kept so the finally block can restore it for the other tests.
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "theme-" + Guid.NewGuid().ToString("N"))).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        try
        {
            // The settings path follows the redirected variable, so the test never touches the
            // real settings file.
            Assert.StartsWith(folder, UserSettings.FilePath);
            new UserSettings { Layout = InterfaceLayout.Epuree, FontFamily = "Verdana", FontSize = 11.5f, FollowWindowsTheme = true }.Save();
            var loaded = UserSettings.Load();
            Assert.Equal((InterfaceLayout.Epuree, "Verdana", 11.5f, true), (loaded.Layout, loaded.FontFamily, loaded.FontSize, loaded.FollowWindowsTheme));

            // A file that is not valid JSON makes Load return the defaults instead of throwing.
            File.WriteAllText(UserSettings.FilePath, "{ not json");
            var fallback = UserSettings.Load();
            Assert.Equal((InterfaceLayout.Console, FontSettings.DefaultFamily, 9f, ColorScheme.Default.Name),
                (fallback.Layout, fallback.FontFamily, fallback.FontSize, fallback.Palette));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void The_font_fits_the_screen_within_its_bounds_and_resolves_to_a_known_family()
    {
        // At 96 dpi a 1920 by 1040 screen fits a size between 9 and 24, a screen twice as large
        // fits a larger one, a tiny screen gets the floor of 6 and a huge one the ceiling of 24.
        var roomy = FontSettings.FitFontSize("Segoe UI", new Rectangle(0, 0, 1920, 1040), 96f);
        Assert.InRange(roomy, 9, 24);
        Assert.True(FontSettings.FitFontSize("Segoe UI", new Rectangle(0, 0, 3840, 2080), 96f) > roomy);
        Assert.Equal(6, FontSettings.FitFontSize("Segoe UI", new Rectangle(0, 0, 200, 100), 96f));
        Assert.Equal(24, FontSettings.FitFontSize("Segoe UI", new Rectangle(0, 0, 40000, 40000), 96f));

        // Family names match without regard to case and come back in their proper case; the size
        // is capped at the given maximum (20 to 12), and an unknown family falls back to the
        // default with the size raised to 6.
        Assert.Equal(("Verdana", 12f), FontSettings.ResolveFont("verdana", 20f, 12));
        Assert.Equal((FontSettings.DefaultFamily, 6f), FontSettings.ResolveFont("No Such Font", 2f, 12));

        // ApplyFont reports true when the font changes, here with 30 capped to 14, and false when
        // the same family and size are applied again.
        Assert.True(FontSettings.ApplyFont("tahoma", 30f, 14));
        Assert.False(FontSettings.ApplyFont("Tahoma", 14f, 14));
        Assert.Equal(14f, FontSettings.GetCurrentFont().Size);
        // Restores the default font for the following tests.
        FontSettings.ApplyFont(FontSettings.DefaultFamily, 9f, 24);
    }
}
