/*
 * Records one playback trace and gives out copies of it. Start and Reset clear the trace. Record
 * adds visited nodes and port links while recording is on. Finish ends recording but keeps what
 * was recorded, along with the failure text. Every member takes the same lock, and each change
 * increments version, so Snapshot always returns a consistent copy that callers can tell apart
 * from earlier ones.
 */
using RawInputMacro.Playback;

namespace App;

/// <summary>
/// Records the nodes and port links a playback run passes through, under one lock, and hands out
/// consistent snapshots of what was recorded.
/// </summary>
sealed class PlaybackRecorder
{
    readonly object sync = new();
    readonly HashSet<string> visitedNodes = new(StringComparer.Ordinal);
    readonly List<PortLink> links = new();

    string? startNode;
    string? currentNode;
    string? failure;
    int repetition;
    bool recording;
    /// <summary>
    /// Set together with recording by Start and cleared by Finish and Reset; it is reported in
    /// snapshots.
    /// </summary>
    bool isLocked;
    int version;

    /// <summary>
    /// With record set to false the trace is cleared but every later Record call is ignored.
    /// </summary>
    public void Start(string startNode, bool record)
    {
        lock (sync)
        {
            Clear();
            this.startNode = startNode;
            recording = record;
            isLocked = record;
            version++;
        }
    }

    public void Finish(string failure)
    {
        lock (sync)
        {
            // Finish is ignored unless a recording is in progress, so a second call does not
            // overwrite the first failure.
            if (!recording) return;
            currentNode = null;
            this.failure = failure;
            isLocked = false;
            recording = false;
            version++;
        }
    }

    public void Reset()
    {
        lock (sync)
        {
            Clear();
            recording = false;
            isLocked = false;
            version++;
        }
    }

    public void Record(PlaybackStep step)
    {
        // Steps that carry a macro name are dropped before taking the lock.
        if (step.MacroName is not null) return;
        lock (sync)
        {
            if (!recording) return;
            // A new repetition, or a return to the start node, begins a fresh trace.
            if (step.Repetition != repetition ||
                (step.Kind == PlaybackStepKind.NodeEntered && step.NodeId == startNode && visitedNodes.Count > 0))
            {
                // Clear resets repetition to zero, so the step's repetition is stored again on the
                // next line.
                Clear();
                repetition = step.Repetition;
            }
            if (step.Kind == PlaybackStepKind.NodeEntered)
            {
                currentNode = step.NodeId;
                visitedNodes.Add(step.NodeId);
            }
            else if (step.Port is not null)
            {
                // A link step without a port records nothing, but version still increments.
                links.Add(new PortLink(step.NodeId, step.Port, step.NextNodeId));
            }
            version++;
        }
    }

    public ScanState Snapshot()
    {
        lock (sync)
        {
            // The set and the list are copied, so callers can read them while recording continues.
            return new ScanState(
                currentNode,
                failure,
                new HashSet<string>(visitedNodes, StringComparer.Ordinal),
                links.ToList(),
                isLocked,
                version);
        }
    }

    /// <summary>
    /// Clear leaves the recording, isLocked and version fields alone; each caller sets those
    /// itself.
    /// </summary>
    void Clear()
    {
        visitedNodes.Clear();
        links.Clear();
        currentNode = null;
        failure = null;
        repetition = 0;
    }
}
