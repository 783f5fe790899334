/*
 * The main window's side of the canvas and of the graph edits: the handlers the canvas calls when a
 * node is moved, linked, unlinked, chosen as start or right-clicked; auto-arrange; the templates of
 * the Templates menu; and the small state objects whose Apply methods are the undoable changes that
 * MainForm.Editing hands to the editor. Each Apply runs on the editor's working copy of the graph and
 * returns the id of the node to select afterwards.
 */
using Localization;
using RawInputMacro.Core;

namespace RawInputMacro.UI;

public partial class MainForm
{
    /// <summary>A template starts a new macro with one node of an insertable kind; the recording one arms a recording.</summary>
    private IEnumerable<ItemRef> GetTemplates() => GetInsertableItems();

    /// <summary>
    /// Clears the current macro the way New does (one undoable step, the file is forgotten), then
    /// inserts the template's first node through the same path as the insert menus.
    /// </summary>
    private void ApplyTemplate(ItemRef template)
    {
        OnNewMacroClicked(this, EventArgs.Empty);
        if (CurrentMacro().IsEmpty) RunMenuAction(template, new EditContext(false, null, null));
    }

    /// <summary>Forgets every saved position, so the canvas lays all nodes out again.</summary>
    private void AutoArrangeNodes()
    {
        string? focus = GetSelectedNode()?.Id;
        if (!ExecuteEdit(UiStrings.EO(), graph =>
        {
            foreach (MacroNode node in graph.Nodes) node.Position = null;
            return focus;
        })) return;
        Canvas.FitToView();
    }

    private IReadOnlyDictionary<string, NodePosition> CaptureNodePositions() => Canvas.CaptureLayout();

    /// <summary>Gives each listed node of the graph the position it was drawn at.</summary>
    private static void PinNodePositions(MacroGraph graph, IReadOnlyDictionary<string, NodePosition> positions)
    {
        foreach (MacroNode node in graph.Nodes)
        {
            if (positions.TryGetValue(node.Id, out NodePosition position)) node.Position = position;
        }
    }

    private void OnNodesMoved(IReadOnlyDictionary<string, NodePosition> positions)
    {
        string? focus = GetSelectedNode()?.Id;
        // A refused move puts the dragged node back where the graph has it.
        if (!ExecuteEdit(UiStrings.MoveNodesAction(), graph => { PinNodePositions(graph, positions); return focus; }))
            Canvas.SetGraph(CurrentMacro());
    }

    private void OnNodesLinked(string fromId, string port, string toId)
        => ExecuteEdit(UiStrings.LinkNodesAction(), graph => graph.Link(fromId, port, toId));

    private void OnNodeUnlinked(string fromId, string port)
        => ExecuteEdit(UiStrings.UnlinkNodesAction(), graph => graph.Unlink(fromId, port));

    /// <summary>Shared by the canvas start marker and the Edit menu's set-as-start item.</summary>
    private void OnStartNodeChosen(string nodeId)
    {
        if (nodeId == null || nodeId == CurrentMacro().Start || ReportBlockedEdit()) return;
        ExecuteEdit(UiStrings.En(), graph => graph.SetStart(nodeId));
    }

    /// <summary>A right click selects the node under it, or clears the selection on empty canvas, before the menu opens.</summary>
    private void OnCanvasContextRequested(string? nodeId, NodePosition position) => SelectNode(nodeId);

    private sealed class InsertState
    {
        public EditContext Context = null!;
        public MacroNode Node = null!;
        public Action<MacroGraph>? Then;
        /// <summary>Drawn positions of the other nodes, pinned when the new node gets an explicit place.</summary>
        public IReadOnlyDictionary<string, NodePosition>? Anchor;

        public string? Apply(MacroGraph graph)
        {
            if (Anchor != null) PinNodePositions(graph, Anchor);
            Node.Position = Context.Position;
            string id = Context.Before && Context.AnchorId != null
                ? graph.InsertBefore(Context.AnchorId, Node)
                : graph.InsertAfter(Context.AnchorId, Node);
            Then?.Invoke(graph);
            return id;
        }
    }

    private sealed class AdvancedInsertState
    {
        public AdvancedImageCheckNode Node = null!;

        public void Apply(MacroGraph graph) => AssignBranchMacro(graph, Node);
    }

    private sealed class DeleteState
    {
        public string NodeId = null!;
        public string? FocusId;

        public string? Apply(MacroGraph graph)
        {
            graph.Remove(NodeId);
            return FocusId;
        }
    }

    private sealed class RenameState
    {
        public string NodeId = null!;
        public string NewLabel = null!;

        public string? Apply(MacroGraph graph)
        {
            ((RecordingNode)graph.Find(NodeId)!).Label = NewLabel;
            return NodeId;
        }
    }

    private sealed class DelayState
    {
        public string NodeId = null!;
        public int DelayMs;

        public string? Apply(MacroGraph graph)
        {
            graph.Find(NodeId)!.DelayBeforeMs = DelayMs;
            return NodeId;
        }
    }

    private sealed class EditCheckState
    {
        public string NodeId = null!;
        public Action<MacroGraph>? Change;

        public string? Apply(MacroGraph graph)
        {
            Change!(graph);
            return NodeId;
        }
    }

    private sealed class ImageEditState
    {
        public EditCheckState Owner = null!;
        public ImageCheckEvent Check = null!;

        public void Apply(MacroGraph graph) => ((ImageCheckNode)graph.Find(Owner.NodeId)!).Check = Check;
    }

    private sealed class IpEditState
    {
        public EditCheckState Owner = null!;
        public IpCheckEvent Check = null!;

        public void Apply(MacroGraph graph) => ((IpCheckNode)graph.Find(Owner.NodeId)!).Check = Check;
    }

    private sealed class AdvancedEditState
    {
        public EditCheckState Owner = null!;
        public AdvancedImageCheckEvent Check = null!;
        public BranchBChoice BranchChoice;

        /// <summary>A branch B linked to a node of this macro keeps its link; otherwise the dialog's macro path becomes the branch's call node.</summary>
        public void Apply(MacroGraph graph)
        {
            var node = (AdvancedImageCheckNode)graph.Find(Owner.NodeId)!;
            node.Check = Check;
            if (BranchChoice != BranchBChoice.LinkedInWorkspace) AssignBranchMacro(graph, node);
        }
    }
}
