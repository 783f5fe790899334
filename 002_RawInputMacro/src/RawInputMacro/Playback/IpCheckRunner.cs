/*
 * Turns an IP-check node into a VPN connection request and folds every outcome into an
 * IpCheckReport with elapsed milliseconds and the folder label. Only OperationCanceledException
 * escapes, and Run blocks on the same path.
 */
using System.Diagnostics;
using RawInputMacro.Core;
using RawInputMacro.Vpn;

namespace RawInputMacro.Playback;

/// Runs an <see cref="IpCheckEvent"/> at playback time: connects to the node's chosen VPN config
/// and verifies the public IP changes, reconnecting while retries remain.
public static class IpCheckRunner
{
    /// Synchronous wrapper over <see cref="RunAsync"/>.
    public static IpCheckReport Run(IpCheckEvent check, IpControl control, CancellationToken token)
        => RunAsync(check, control, token).GetAwaiter().GetResult();

    /// Asks the VPN engine for a new IP using the servers of the check's config folder.
    /// Returns the outcome; the caller applies FAIL vs TERMINATE.
    public static async Task<IpCheckReport> RunAsync(IpCheckEvent check, IpControl control, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(check);
        ArgumentNullException.ThrowIfNull(control);

        var stopwatch = Stopwatch.StartNew();
        var label = VpnFolders.Label(check.ConfigFolder);
        // The folder is resolved under the control's config root, and only the server list from
        // the loaded catalog is used.
        var (servers, _) = VpnCatalog.Load(VpnFolders.Resolve(control.ConfigRoot, check.ConfigFolder));
        // Without UseTimeout there is no budget (null); a negative TimeoutMs such as -500 is
        // clamped to a zero budget.
        var timeBudget = check.UseTimeout ? TimeSpan.FromMilliseconds(Math.Max(0, check.TimeoutMs)) : (TimeSpan?)null;
        // A blank label gives plain "connect", while a label of "  EU " gives connect "EU".
        var description = string.IsNullOrWhiteSpace(check.Label) ? "connect" : "connect \"" + check.Label.Trim() + "\"";

        try
        {
            var result = await control.Engine.RequestNewIpAsync(new VpnRequest(servers, timeBudget, description, label), token)
                .ConfigureAwait(false);
            // A cancelled result is reported as unchanged, with no IPs and zero attempts.
            return result.Cancelled
                ? new IpCheckReport(false, null, null, null, null, stopwatch.Elapsed.TotalMilliseconds, null, null, 0, label)
                : new IpCheckReport(result.Changed, result.Code, result.Reason, result.IpBefore, result.IpAfter,
                    stopwatch.Elapsed.TotalMilliseconds, null, result.Server, result.Attempts, label);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception message is kept as the report's error text.
            return new IpCheckReport(false, null, null, null, null, stopwatch.Elapsed.TotalMilliseconds,
                "Connect failed: " + ex.Message, null, 0, label);
        }
    }
}
