/*
 * The edit FinishRecording hands to ExecuteEdit: it turns the captured sequence into a recording
 * node and puts it where the target says, on the editor's working copy of the graph.
 */
using RawInputMacro.Core;
using RawInputMacro.Recording;

namespace RawInputMacro.UI;

public partial class MainForm
{
    private sealed class RecordingApplier
    {
        public RecordedSequence Sequence = null!;
        public RecordingTarget Target = null!;
        /// <summary>Canvas point for the new node, or null to let the canvas lay it out.</summary>
        public NodePosition? Position;
        /// <summary>The placed node's id, set by ApplyRecordingNode.</summary>
        public string? NodeId;
        /// <summary>Where the canvas drew the other nodes, pinned so the new one does not move them.</summary>
        public IReadOnlyDictionary<string, NodePosition>? Positions;

        /// <summary>
        /// A replacement keeps the old node's label, place and links; a new node gets the next
        /// recording label. Returns the node's id for the editor to focus.
        /// </summary>
        public string ApplyRecordingNode(MacroGraph graph)
        {
            var replaced = Target.Placement == RecordingPlacement.Replace ? graph.Find(Target.NodeId) as RecordingNode : null;
            var node = new RecordingNode
            {
                Label = replaced?.Label ?? graph.NextRecordingLabel(),
                Events = Sequence.Events,
                DurationMs = Sequence.DurationMs,
                MouseMode = Sequence.MouseMode,
                Position = Position,
            };
            if (Positions != null) PinNodePositions(graph, Positions);
            NodeId = Target.Placement switch
            {
                RecordingPlacement.Replace when replaced is not null => graph.Replace(replaced.Id, node),
                RecordingPlacement.Before when Target.NodeId is not null => graph.InsertBefore(Target.NodeId, node),
                _ => graph.InsertAfter(Target.NodeId, node),
            };
            return NodeId;
        }
    }
}
