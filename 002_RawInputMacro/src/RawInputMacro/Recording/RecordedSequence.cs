/*
 * What one recording captured: its events with times in ms from the start, the mouse mode they were
 * taken in and the length of the take.
 */
using RawInputMacro.Core;

namespace RawInputMacro.Recording;

public sealed class RecordedSequence
{
    public RecordedSequence(List<MacroEvent> events, MouseCaptureMode mouseMode, double durationMs)
    {
        Events = events;
        MouseMode = mouseMode;
        DurationMs = durationMs;
    }

    public List<MacroEvent> Events { get; }

    public MouseCaptureMode MouseMode { get; }

    public double DurationMs { get; }

    public bool IsEmpty => Events.Count == 0;
}
