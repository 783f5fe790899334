/*
 * Checks a finished take for signs that a program held the cursor in place (ClipCursor or
 * re-centring, as games do): the hook then reports moves that leave the pointer where it was, and
 * an Absolute recording replays none of the real motion.
 */
using RawInputMacro.Core;

namespace RawInputMacro.Recording;

public static class MacroDiagnostics
{
    private const int MinimumMoves = 10;
    private const double GrabbedFraction = 0.5;

    /// <summary>
    /// clampedFraction is the share of mouse moves that did not move the pointer; only Absolute
    /// takes with enough moves are judged.
    /// </summary>
    public static bool LooksLikeGrabbedCursor(RecordedSequence sequence, out double clampedFraction)
    {
        clampedFraction = 0;
        if (sequence.MouseMode != MouseCaptureMode.Absolute) return false;
        var moves = sequence.Events.OfType<MouseMoveAbsoluteEvent>().ToList();
        if (moves.Count < MinimumMoves) return false;
        int clamped = 0;
        for (int i = 1; i < moves.Count; i++)
        {
            if (moves[i].X == moves[i - 1].X && moves[i].Y == moves[i - 1].Y) clamped++;
        }
        clampedFraction = clamped / (double)(moves.Count - 1);
        return clampedFraction >= GrabbedFraction;
    }
}
