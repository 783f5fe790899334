using RawInputMacro.Core;

namespace RawInputMacro.Playback;

/// Playback-time settings chosen by the UI for this run. (Pure data container.)
public readonly record struct PlaybackOptions(int RepeatCount, int DelayBetweenRepeatsMs,
    bool UseScanCodes, IpControl? Ip = null, SecondaryMacroResolver? SecondaryMacros = null, RecoveryPlan? Recovery = null);
