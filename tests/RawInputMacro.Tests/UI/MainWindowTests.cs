using System.Reflection;
using App;
using App.Theming.Controls;
using Localization;
using Microsoft.Win32;
using RawInputMacro.Core;
using RawInputMacro.UI;

namespace RawInputMacro.Tests.UI;

[CollectionDefinition(nameof(MainWindowTests), DisableParallelization = true)]
public sealed class MainWindowCollection { }

/// <summary>
/// Opens the main window as Program.Main does, with its settings.json in a temporary config
/// folder (Mono reads ApplicationData from XDG_CONFIG_HOME), and drives it through its menus.
/// </summary>
[Collection(nameof(MainWindowTests))]
public sealed class MainWindowTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mimic-ui-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string? savedConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public MainWindowTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", savedConfig);
        Directory.Delete(folder, recursive: true);
    }

    private static MainForm Open(params string[] args)
    {
        var form = new MainForm(LaunchOptions.Parse(args));
        form.Show();
        Application.DoEvents();
        return form;
    }

    private static T Field<T>(MainForm form, string name)
        => (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    private static ToolStripMenuItem Menu(MainForm form, string text)
        => form.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == text);

    private string SaveMacro(params string[] labels)
    {
        var graph = new MacroGraph();
        string? last = null;
        foreach (var label in labels)
            last = graph.InsertAfter(last, new RecordingNode { Label = label });
        var path = Path.Combine(folder, "macro.json");
        graph.Save(path);
        return path;
    }

    [Fact]
    public void The_window_opens_with_the_saved_theme_and_layout_and_the_hotkey_result()
    {
        new UserSettings { Layout = InterfaceLayout.Atelier, Palette = ColorScheme.LightTheme.Name }.Save();
        using var form = Open();
        Assert.True(form.MainMenuStrip!.Visible);
        Assert.Same(ColorScheme.LightTheme, ThemeManager.GetTheme());
        Assert.True(form.GetEditor().Macro.IsEmpty);
        // The device stand-in refuses RegisterHotKey, so the status line names both failed keys.
        Assert.Equal(UiStrings.eD() + UiStrings.eC() + UiStrings.ed() + UiStrings.ec() + UiStrings.eE(), Field<ToolStripStatusLabel>(form, "statusLabel").Text);

        // Following the Windows theme, a light/dark switch (a General preference change) repaints it.
        Field<UserSettings>(form, "Settings").FollowWindowsTheme = true;
        ThemeManager.Apply(ColorScheme.DarkTheme);
        typeof(MainForm).GetMethod("OnUserPreferenceChanged", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(form, new object?[] { null, new UserPreferenceChangedEventArgs(UserPreferenceCategory.General) });
        Application.DoEvents();
        Assert.Same(ColorScheme.LightTheme, ThemeManager.GetTheme());
    }

    [Fact]
    public void The_fichier_option_opens_that_macro_and_its_folder_becomes_the_library()
    {
        var path = SaveMacro("Login", "Farm");
        using var form = Open("--fichier", path);
        Assert.Equal(new[] { "Login", "Farm" }, form.GetEditor().Macro.MainPath().Select(node => node.Title));
        Assert.Equal(2, Field<ThemedListView>(form, "EventList").Items.Count);
        Assert.Equal(folder, UserSettings.Load().MacroLibraryFolder);
    }

    [Fact]
    public void A_layout_chosen_in_the_View_menu_is_applied_and_saved()
    {
        new UserSettings { Layout = InterfaceLayout.Atelier }.Save();
        using var form = Open();
        var view = Menu(form, UiStrings.ViewMenu());
        view.ShowDropDown();
        view.DropDownItems.OfType<ToolStripMenuItem>().Single(item => item.Text == MainForm.GetLayoutName(InterfaceLayout.Console)).PerformClick();
        Assert.False(form.MainMenuStrip!.Visible);
        Assert.Equal(InterfaceLayout.Console, UserSettings.Load().Layout);
    }

    [Fact]
    public void Closing_saves_the_window_settings()
    {
        var form = Open();
        Field<CheckInput>(form, "PlaybackOptionCheckBox").Checked = true;
        Field<CheckInput>(form, "unlimitedRecoveryCheckBox").Checked = true;
        form.Close();
        var saved = UserSettings.Load();
        Assert.True(saved.UseScanCodes);
        Assert.Equal(0, saved.RecoveryMaxAttempts);
    }

    [Fact]
    public void New_macro_from_the_file_menu_clears_the_graph_and_undo_from_the_Edit_menu_brings_it_back()
    {
        new UserSettings { Layout = InterfaceLayout.Atelier }.Save();
        using var form = Open("--fichier", SaveMacro("Login"));
        form.CommandMenu.Items[0].PerformClick();
        Assert.True(form.GetEditor().Macro.IsEmpty);
        var edit = Menu(form, UiStrings.EditMenu());
        edit.ShowDropDown();
        edit.DropDownItems[0].PerformClick();
        Assert.Equal("Login", Assert.Single(form.GetEditor().Macro.Nodes).Title);
    }

    [Fact]
    public void Selecting_a_node_in_the_list_selects_it_on_the_canvas_and_shows_its_details()
    {
        using var form = Open("--fichier", SaveMacro("Login", "Farm"));
        var list = Field<ThemedListView>(form, "EventList");
        list.Items[1].Selected = true;
        Application.DoEvents();
        var farm = form.GetEditor().Macro.MainPath()[1];
        Assert.Equal(farm.Id, Field<GraphCanvas>(form, "Canvas").SelectedNodeId);
        Assert.Contains(farm.Describe(), Field<ThemedTextBox>(form, "selectedStepDetails").Text);
    }
}
