using RawInputMacro.Core;

namespace RawInputMacro.Playback;

public enum PlaybackOutcome { Completed, Cancelled, Failed, ImageCheckFailed, IpCheckFailed, AdvancedCheckFailed, MacroCallFailed, RecoveryFailed }

/// Outcome of a playback run. (Pure data container.)
public sealed record PlaybackResult(
    PlaybackOutcome Outcome,
    Exception? Error = null,
    /// Set when Outcome == Error was a failed image check: which check failed, plus its match detail.
    ImageCheckEvent? FailedCheck = null,
    ImageCheckReport? CheckReport = null,
    /// Set likewise when Outcome == Error was a failed IP-check.
    IpCheckEvent? FailedIpCheck = null,
    IpCheckReport? IpReport = null,
    /// Set likewise when Outcome == Error was a failed advanced image-check.
    AdvancedImageCheckEvent? FailedAdvancedCheck = null,
    AdvancedImageCheckReport? AdvancedReport = null,
    /// For a Macro Call node: the child macro, captured for the report/status.
    string? SecondaryMacroName = null,
    /// Recovery: which macro ran last and how the episode ended.
    int RecoveryAttempts = 0,
    string? RecoveryMacroName = null,
    string? RecoveryError = null,
    /// Set when Outcome == Error was a failed Macro Call.
    string? MacroCallError = null,
    /// The id of the graph node where the error surfaced (for highlighting the guilty node).
    string? FailedNodeId = null);
