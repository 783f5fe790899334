/*
 * Two immutable positional records with init-only properties and no logic of their own, neither
 * referring to the other.
 */
namespace RawInputMacro.Playback;

public enum PlaybackStepKind { NodeEntered, OutputTaken }

public sealed record PlaybackStep(
    PlaybackStepKind Kind,
    string NodeId,
    string Title,
    string Port,
    string NextNodeId,
    string MacroName,
    int Repetition);

/// <summary>
/// At is a DateTimeOffset, so each outcome's time keeps its UTC offset.
/// </summary>
public sealed record IpCheckOutcome(
    string NodeId,
    string MacroName,
    IpCheckReport Report,
    DateTimeOffset At);
