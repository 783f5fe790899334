using RawInputMacro.Core;

namespace RawInputMacro.Playback;

/// One recovery macro slot: the compiled graph plus its file stem (for logging). (Pure data.)
public sealed record RecoveryPlan(MacroGraph Macro, string Name, int MaxAttempts);
