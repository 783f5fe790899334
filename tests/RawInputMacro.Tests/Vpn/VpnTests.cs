using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using App;
using App.Theming.Controls;
using RawInputMacro.Core;
using RawInputMacro.Playback;
using RawInputMacro.UI;
using RawInputMacro.Vpn;

namespace RawInputMacro.Tests.Vpn;

/// <summary>
/// Runs the IP jobs on the stand-ins of stubs/openvpn: the OpenVPN stand-in "connects" by writing
/// its profile's remote host to a state file, and the echo answers with that host, or with its own
/// home address while no tunnel lives. Each test writes its own Config-IP of a few profiles.
/// </summary>
public sealed class VpnTests : IDisposable
{
    private const string Home = "203.0.113.1";
    private const string Certificate = "-----BEGIN CERTIFICATE-----\nMIIB\n-----END CERTIFICATE-----\n";
    private readonly string root = Path.Combine(Path.GetTempPath(), "vpn-" + Guid.NewGuid().ToString("N"));
    private readonly Process echo;
    private readonly VpnEngine engine = new();

    public VpnTests()
    {
        Directory.CreateDirectory(ConfigIp);
        Environment.SetEnvironmentVariable("MIMIC_VPN_STATE", Path.Combine(root, "tunnel"));
        echo = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs(), "ipecho.py") + "\" 0")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        Environment.SetEnvironmentVariable("MIMIC_OPENVPN", Path.Combine(Stubs(), "openvpn"));
        Environment.SetEnvironmentVariable("MIMIC_IP_ECHO", "http://127.0.0.1:" + echo.StandardOutput.ReadLine() + "/");
    }

    public void Dispose()
    {
        engine.Shutdown(true);
        echo.Kill();
        echo.Dispose();
        Directory.Delete(root, recursive: true);
    }

    private string ConfigIp => Path.Combine(root, "Config-IP");

    private static string Stubs([CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "..", "stubs", "openvpn"));

    private string Profile(string name, string remote, string folder = "", string mode = "client", string ca = Certificate)
    {
        string directory = Path.IsPathRooted(folder) ? folder : Path.Combine(ConfigIp, folder);
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, name + ".ovpn"), $"{mode}\ndev tun\nremote {remote} 1194\n<ca>\n{ca}</ca>\n");
        return directory;
    }

    private VpnServer Server(string name) => engine.Catalog.Single(server => server.Name == name);

    [Fact]
    public async Task PanelShowsServersByCountrySkippedFilesTheActiveServerAndTheLog()
    {
        Profile("vpn-7", "198.51.100.7");
        Profile("tg-fr-2", "198.51.100.2");
        // Saved on Windows (CRLF), with the protocol after the port.
        File.WriteAllText(Path.Combine(ConfigIp, "tg-us-146.ovpn"), $"client\r\ndev tun\r\nremote 198.51.100.146 1194 udp\r\n<ca>\r\n{Certificate}</ca>\r\n");
        Profile("tg-it-3", "198.51.100.3", mode: "server");
        engine.Load(ConfigIp);
        await engine.ConnectToAsync(Server("tg-fr-2"), default);

        using var panel = new VpnPanel { Engine = engine };

        var rows = panel.GetServerList().Items.Cast<ListViewItem>().Select(row => string.Join("|", row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(cell => cell.Text))).ToList();
        Assert.Equal(3, rows.Count);
        Assert.Equal("tg-fr-2|France|now", rows[0]);
        Assert.Equal("tg-us-146|United States|available", rows[1]);
        Assert.Equal("vpn-7|Other|available", rows[2]);
        Assert.Equal("198.51.100.2", engine.PublicIp);
        var log = panel.GetLogList().Items.Cast<ListViewItem>().Select(row => row.Text).ToList();
        Assert.Contains(log, line => line.EndsWith("tg-it-3.ovpn skipped: it is not a client-mode VPN config file."));
        Assert.Contains(log, line => line.EndsWith("Connected to tg-fr-2(France), public IP 198.51.100.2."));
        Assert.True(panel.GetNewIpButton().Enabled);
    }

    [Fact]
    public async Task NewIpSkipsTheActiveAndCoolingServersAndReportsWhenNoneIsLeftUntilReset()
    {
        Profile("tg-de-1", "198.51.100.1");
        Profile("tg-fr-2", "198.51.100.2");
        engine.Load(ConfigIp);

        var first = await engine.RequestNewIpAsync(new VpnRequest(engine.Catalog), default);
        var second = await engine.RequestNewIpAsync(new VpnRequest(engine.Catalog), default);
        var third = await engine.RequestNewIpAsync(new VpnRequest(engine.Catalog), default);

        Assert.Equal((true, Home, "198.51.100.2", "tg-fr-2"), (first.Changed, first.IpBefore, first.IpAfter, first.Server));
        Assert.Equal((true, "198.51.100.2", "198.51.100.1", "tg-de-1"), (second.Changed, second.IpBefore, second.IpAfter, second.Server));
        Assert.Equal((false, "cooldown"), (third.Changed, third.Code));
        Assert.True(engine.Remaining("tg-fr-2") > TimeSpan.FromMinutes(29));
        Assert.Equal(0, engine.AvailableCount(engine.Catalog));

        engine.ResetCooldowns();
        var fourth = await engine.RequestNewIpAsync(new VpnRequest(engine.Catalog), default);
        Assert.Equal((true, "tg-fr-2"), (fourth.Changed, fourth.Server));
        Assert.Equal("no-servers", (await engine.RequestNewIpAsync(new VpnRequest([]), default)).Code);
    }

    [Fact]
    public void SwitchRulesBudgetUnchangedIpAndAFailingProfileSkipped()
    {
        Profile("tg-nl-1", "203.0.113.1", "Home");
        Profile("tg-ch-1", "198.51.100.11", "Mixed", ca: "");
        Profile("tg-ch-2", "198.51.100.12", "Mixed");
        var control = new IpControl(engine, ConfigIp);

        var budget = IpCheckRunner.Run(new IpCheckEvent { ConfigFolder = "Mixed", UseTimeout = true, TimeoutMs = 0 }, control, default);
        var unchanged = IpCheckRunner.Run(new IpCheckEvent { ConfigFolder = "Home" }, control, default);
        var skipped = IpCheckRunner.Run(new IpCheckEvent { ConfigFolder = "Mixed" }, control, default);

        Assert.Equal((false, "budget"), (budget.Success, budget.Code));
        Assert.Equal((false, "unchanged", Home, Home, 1), (unchanged.Success, unchanged.Code, unchanged.IpBefore, unchanged.IpAfter, unchanged.Attempts));
        Assert.Equal((true, "tg-ch-2", 2), (skipped.Success, skipped.Server, skipped.Attempts));
        Assert.Contains(engine.LogEntries, entry => entry.Tone == VpnTone.Error && entry.Message == "tg-ch-1: OpenVPN stopped: Cannot load inline certificate file.");
    }

    [Fact]
    public async Task DisconnectAndShutdownCloseTheTunnelOnlyWhenAsked()
    {
        Profile("tg-de-1", "198.51.100.1");
        engine.Load(ConfigIp);
        await engine.ConnectToAsync(Server("tg-de-1"), default);

        await engine.DisconnectAsync(default);
        Assert.Equal((null, Home), (engine.ActiveServer, engine.PublicIp));

        await engine.ConnectToAsync(Server("tg-de-1"), default);
        Assert.True(engine.Shutdown(false));
        Assert.Equal("198.51.100.1", await engine.RefreshPublicIpAsync(default));
        Assert.True(engine.Shutdown(true));
        Assert.Equal((null, Home), (engine.ActiveServer, await engine.RefreshPublicIpAsync(default)));
    }

    [Fact]
    public void SettingsPagesBoundTheCooldownByTheEngineAndSaveEachChange()
    {
        Profile("tg-de-1", "198.51.100.1");
        var settings = new UserSettings();
        int saved = 0;
        using var form = new SettingsForm(settings, () => saved++, elevated: false, whyCannotRelaunch: () => "busy");

        form.IpControlCheckBox.Checked = true;
        form.CooldownNumeric.Value = form.CooldownNumeric.Maximum;
        form.ApplyVpnConfigRoot(ConfigIp);

        Assert.Equal((1m, 1440m), (form.CooldownNumeric.Minimum, form.CooldownNumeric.Maximum));
        Assert.Equal((true, 1440, ConfigIp, 3), (settings.IpControlEnabled, settings.VpnCooldownMinutes, settings.VpnConfigRoot, saved));
        Assert.StartsWith("1", ((Control)typeof(SettingsForm).GetField("vpnServerSummary", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!).Text);
        Assert.False(form.ConnectButton.Enabled);
    }

    [Fact]
    public void IpCheckNodeEditsAndPlaysWithRelativeAndAbsoluteFoldersAndFailsOrGoesOnAsSet()
    {
        Profile("tg-de-1", "198.51.100.1", "EU");
        string outside = Profile("tg-us-1", "198.51.100.21", Path.Combine(root, "Elsewhere"));
        var check = new IpCheckEvent { ConfigFolder = "EU" };
        using (var dialog = new IpCheckDialog(check, ConfigIp, false))
        {
            dialog.Show();
            dialog.Controls.OfType<CheckBox>().First().Checked = false;
            dialog.Controls.OfType<CheckBox>().Last().Checked = true;
            dialog.Controls.OfType<Button>().Single(button => button.Text == "Save").PerformClick();
        }
        Assert.Equal(("EU", false, true), (check.ConfigFolder, check.UseTimeout, check.ContinueOnFailure));
        var control = new IpControl(engine, ConfigIp);

        var relative = Play(check, control);
        var absolute = Play(new IpCheckEvent { ConfigFolder = outside }, control);
        var goesOn = Play(check, control);
        var fails = Play(new IpCheckEvent { ConfigFolder = "EU" }, control);

        Assert.Equal((PlaybackOutcome.Completed, true, Home, "198.51.100.1", "tg-de-1", "Config-IP/EU"),
            (relative.Result.Outcome, relative.Report.Success, relative.Report.IpBefore, relative.Report.IpAfter, relative.Report.Server, relative.Report.Folder));
        Assert.Equal((true, "198.51.100.21"), (absolute.Report.Success, absolute.Report.IpAfter));
        Assert.Equal((PlaybackOutcome.Completed, "cooldown"), (goesOn.Result.Outcome, goesOn.Report.Code));
        Assert.Equal((PlaybackOutcome.IpCheckFailed, "cooldown"), (fails.Result.Outcome, fails.Result.IpReport?.Code));
    }

    private static (PlaybackResult Result, IpCheckReport Report) Play(IpCheckEvent check, IpControl control)
    {
        var graph = new MacroGraph();
        graph.Add(new IpCheckNode { Check = check });
        using var player = new MacroPlayer();
        using var finished = new ManualResetEventSlim();
        PlaybackResult? result = null;
        IpCheckReport report = default;
        player.IpCheckFinished += outcome => report = outcome.Report;
        player.Finished += done => { result = done; finished.Set(); };
        player.Start(graph, new PlaybackOptions(1, 0, false, control));
        Assert.True(finished.Wait(TimeSpan.FromSeconds(30)));
        return (result!, report);
    }

    [Fact]
    public void MainWindowChecksProfilesMonitorsTheIpAndDisconnectsOnExit()
    {
        Profile("tg-de-1", "198.51.100.1");
        Profile("broken-1", "198.51.100.9", mode: "server");
        using var form = new MainForm();
        var settings = (UserSettings)Field(form, "Settings");
        settings.VpnConfigRoot = ConfigIp;
        settings.IpControlEnabled = true;
        settings.VpnDisconnectOnExit = true;
        var graph = new MacroGraph();
        graph.Add(new IpCheckNode { Check = new IpCheckEvent { ConfigFolder = "EU" } });
        graph.Add(new IpCheckNode { Check = new IpCheckEvent() });
        form.LoadMacroGraph(graph);
        var mainEngine = (VpnEngine)Field(form, "vpnEngine");

        var args = new object?[] { null };
        string report = (string)Call(form, "DescribeVpnProfiles", args)!;
        Call(form, "StartIpMonitoring");
        for (int wait = 0; wait < 100 && mainEngine.PublicIp == null; wait++) Thread.Sleep(50);
        string? monitored = mainEngine.PublicIp;
        Call(form, "RefreshVpnPanel");
        // The window's thread has a message loop nobody pumps here, so the test waits without it.
        mainEngine.ConnectToAsync(mainEngine.Catalog.Single(), default).GetAwaiter().GetResult();

        Assert.False((bool)args[0]!);
        Assert.Contains("No VPN profile in: " + Path.Combine("Config-IP", "EU"), report);
        Assert.Contains("  skipped broken-1.ovpn - it is not a client-mode VPN config file.", report);
        Assert.Equal(Home, monitored);
        Assert.Equal("tg-de-1", mainEngine.ActiveServer);
        Assert.True((bool)Call(form, "CanExitSafely")!);
        Assert.Null(mainEngine.ActiveServer);
    }

    private static object Field(MainForm form, string name)
        => typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    private static object? Call(MainForm form, string name, object?[]? args = null)
        => typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args);
}
