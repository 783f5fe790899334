/*
 * The main window's IP control: one VpnEngine, created at start, drives the VPN tab (vpnPanel),
 * the IP-check nodes the player runs (through the IpControl that CreateIpControl hands it) and
 * the public-IP reading at start and after each IP check. The engine raises Changed on any thread,
 * so every repaint goes through InvokeOnUi. The IP tools need IP control switched on in the
 * settings and an elevated process, which the settings dialog relaunches through RelaunchElevated.
 */
using App;
using Localization;
using RawInputMacro.Core;
using RawInputMacro.Playback;
using RawInputMacro.Vpn;

namespace RawInputMacro.UI;

public partial class MainForm
{
    /// <summary>Creates the engine and hands it to the VPN tab and to the player's IP-check reports.</summary>
    private void InitializeVpn()
    {
        vpnEngine = new VpnEngine();
        vpnEngine.Changed += OnVpnChanged;
        vpnPanel.BlockReasonSource = GetVpnBlockReason;
        vpnPanel.CooldownSource = () => Settings.VpnCooldownMinutes;
        vpnPanel.Engine = vpnEngine;
        macroPlayer.IpCheckFinished += OnIpCheckFinished;
    }

    /// <summary>Why the VPN tab's actions are refused now, or null.</summary>
    private string? GetVpnBlockReason()
    {
        if (!Settings.IpControlEnabled) return UiStrings.VpnBlockedIpControlOff();
        if (!ProcessElevation.IsElevated()) return UiStrings.VpnBlockedNotElevated();
        return CanStartOperation() ? null : UiStrings.VpnBlockedBusy();
    }

    /// <summary>Applies the cooldown and Config-IP settings to the engine and repaints the VPN tab.</summary>
    private void RefreshVpnPanel()
    {
        if (vpnEngine == null) return;
        vpnEngine.CooldownDuration = TimeSpan.FromMinutes(Settings.VpnCooldownMinutes);
        vpnEngine.Load(VpnConfigRoot());
        vpnPanel.RefreshState();
    }

    private void OnVpnChanged(object? sender, EventArgs e) => InvokeOnUi((MethodInvoker)vpnPanel.RefreshState);

    /// <summary>Repaints the VPN tab and puts the engine's activity, or its latest log line, in the status bar.</summary>
    private void ShowVpnStatus(VpnEngine engine)
    {
        vpnPanel.RefreshState();
        SetStatusText(engine.IsBusy ? UiStrings.VpnBusyPrefix() + engine.Activity
            : engine.LogEntries.LastOrDefault()?.Message ?? UiStrings.VpnNotConnected());
    }

    /// <summary>The View menu's check of the profiles the current macro's IP checks use.</summary>
    private void CheckVpnProfiles()
    {
        string report = DescribeVpnProfiles(out bool ready);
        MessageBox.Show(this, report, UiStrings.CheckVpnItem(), MessageBoxButtons.OK, ready ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// What is wrong with Config-IP for the current macro, then, for each config folder its IP
    /// checks use, its server count and each skipped file with its reason.
    /// </summary>
    private string DescribeVpnProfiles(out bool ready)
    {
        string root = VpnConfigRoot();
        string? problem = GetVpnConfigProblem([CurrentMacro()]);
        ready = problem == null;
        var lines = new List<string>();
        if (problem != null) lines.Add(problem);
        foreach (string folder in CurrentMacro().Nodes.OfType<IpCheckNode>().Select(node => node.Check.ConfigFolder).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var (servers, problems) = VpnCatalog.Load(VpnFolders.Resolve(root, folder));
            lines.Add(VpnFolders.Label(folder) + UiStrings.DetailSeparator() + servers.Count + UiStrings.VpnServersSuffix());
            lines.AddRange(problems.Select(skipped => UiStrings.VpnSkippedPrefix() + Path.GetFileName(skipped.File) + UiStrings.DetailSeparator() + skipped.Reason));
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>The settings dialog's relaunch check: null when the elevated relaunch may go ahead, else why not.</summary>
    private string? GetRelaunchBlockReason()
    {
        if (!CanStartOperation()) return UiStrings.BusyStatus();
        return isDirty ? UiStrings.VpnRelaunchUnsaved() : null;
    }

    /// <summary>
    /// The settings dialog's connect button: starts the elevated copy, which waits for this one to
    /// end, and closes; when it could not start, the status bar says why and the window stays.
    /// </summary>
    private void RelaunchElevated()
    {
        var options = launchOptions.Clone();
        options.SetWaitProcessId(Environment.ProcessId);
        if (ProcessElevation.RestartElevated(options) is { } reason) SetStatusText(reason);
        else Close();
    }

    private bool IsIpCheckAvailable() => Settings.IpControlEnabled;

    private string GetIpCheckConfigFolder() => VpnConfigRoot();

    private string VpnConfigRoot() => VpnFolders.RootOf(Settings.VpnConfigRoot);

    private VpnEngine VpnPlatform() => vpnEngine!;

    private static bool HasIpCheckNodes(MacroGraph graph) => graph.Nodes.Any(node => node is IpCheckNode);

    private bool CanRunIpChecks() => Settings.IpControlEnabled && ProcessElevation.IsElevated();

    /// <summary>What IP-check nodes play through: this window's engine and Config-IP root.</summary>
    private IpControl CreateIpControl() => new(VpnPlatform(), VpnConfigRoot());

    private bool IsVpnModeAvailable() => Settings.IpControlEnabled;

    private void RepaintVpnPanel() => vpnPanel.RefreshState();

    /// <summary>Reads the public IP in the background; the VPN tab shows it once the engine has it.</summary>
    private void StartIpMonitoring()
    {
        if (vpnEngine != null && Settings.IpControlEnabled)
            _ = vpnEngine.RefreshPublicIpAsync(CancellationToken.None);
    }

    /// <summary>Raised on the playback thread: keeps the outcome per node, reports it and reads the IP again.</summary>
    private void OnIpCheckFinished(IpCheckOutcome outcome)
    {
        InvokeOnUi((MethodInvoker)delegate
        {
            IpCheckCache[outcome.NodeId] = outcome;
            IpCheckReport report = outcome.Report;
            SetStatusText(report.Success
                ? UiStrings.IpChangePrefix() + report.IpBefore + UiStrings.Arrow() + report.IpAfter + UiStrings.VpnViaPrefix() + report.Server
                : UiStrings.IpCheckFailedTitle() + UiStrings.DetailSeparator() + (report.Error ?? report.Reason ?? report.Code));
            StartIpMonitoring();
        });
    }
}
