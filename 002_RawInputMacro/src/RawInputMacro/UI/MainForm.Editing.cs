/*
 * Lets the user edit the macro graph from the main form and turns playback results into readable
 * text. RefreshNodeList rebuilds the event list from CurrentMacro(): main-path rows come first,
 * then the remaining nodes, and the canvas is redrawn after. Insert, delete, edit, rename, delay,
 * undo and redo all pass through ExecuteEdit or the Editor's undo/redo. Each one then selects the
 * focus node the Editor returns and writes a status line. The isDirty flag is raised while the
 * list or its selection is changed in code, so OnSelectionChanged does not read selectedNodeId
 * back from a half-built list. The Build*Report methods format a PlaybackResult, and each one uses
 * DescribeFailedNode to say where playback stopped.
 */
namespace RawInputMacro.UI;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using App;
using App.Theming.Controls;
using Localization;
using RawInputMacro.Capture;
using RawInputMacro.Core;
using RawInputMacro.Playback;
using RawInputMacro.Recording;

public partial class MainForm : Form
{
    private void RefreshNodeList()
    {
        // Keeps OnSelectionChanged from overwriting selectedNodeId while the items are cleared and
        // re-added.
        isDirty = true;
        EventList.BeginUpdate();
        EventList.Items.Clear();
        // Main-path rows are numbered from 1, matching the 1-based index FindMainPathIndex
        // returns.
        IReadOnlyList<MacroNode> mainPath = CurrentMacro().MainPath();
        var listed = new HashSet<MacroNode>(mainPath);
        for (int i = 0; i < mainPath.Count; i++)
        {
            EventList.Items.Add(CreateNodeItem(mainPath[i], (i + 1).ToString(CultureInfo.CurrentCulture), NodeRowKind.Idle));
            // The branch macro of an advanced check counts as listed, so it gets no separate
            // off-path row.
            if (mainPath[i] is AdvancedImageCheckNode advanced)
            {
                MacroCallNode branch = CurrentMacro().BranchMacro(advanced);
                if (branch != null) listed.Add(branch);
            }
        }
        // Every node not yet listed gets an off-path row: Active when Reachable() contains it,
        // Paused otherwise.
        var reachable = new HashSet<MacroNode>(CurrentMacro().Reachable());
        foreach (MacroNode node in CurrentMacro().Nodes)
        {
            if (!listed.Contains(node))
                EventList.Items.Add(CreateNodeItem(node, UiStrings.OffPathLabel(), reachable.Contains(node) ? NodeRowKind.Active : NodeRowKind.Paused));
        }
        EventList.EndUpdate();
        // The flag is cleared before HighlightSelectedItem, which raises and clears it again
        // itself.
        isDirty = false;
        HighlightSelectedItem();
        Canvas.RecordingNodeId = recordingTarget?.NodeId;
        Canvas.SetGraph(CurrentMacro());
    }

    private ListViewItem CreateNodeItem(MacroNode node, string number, NodeRowKind kind)
    {
        // The node id in Tag is the key HighlightSelectedItem and OnSelectionChanged use to map
        // rows back to nodes.
        var item = new ListViewItem(number) { Tag = node.Id };
        item.SubItems.Add(node.DelayBeforeMs.ToString(UiStrings.DelayFormat(), CultureInfo.CurrentCulture));
        item.SubItems.Add(GetNodeKindLabel(node));
        string text;
        switch (kind)
        {
            case NodeRowKind.Active:
                // Active rows are reachable off-path nodes and get the branch prefix; Paused rows
                // get the unreachable prefix; main-path rows have none.
                text = UiStrings.BranchPrefix() + BuildNodeText(node);
                break;
            case NodeRowKind.Paused:
                text = UiStrings.UnreachablePrefix() + BuildNodeText(node);
                break;
            default:
                text = BuildNodeText(node);
                break;
        }
        item.SubItems.Add(text);
        ColorScheme theme = ThemeManager.GetTheme();
        // Only the three check node types are tinted with their canvas colour; every other node
        // uses the theme border colour.
        item.BackColor = node is ImageCheckNode || node is IpCheckNode || node is AdvancedImageCheckNode
            ? theme.Tint(GraphCanvas.GetNodeColor(node))
            : theme.Border;
        item.ForeColor = kind == NodeRowKind.Paused ? theme.SelectionText : theme.Selection;
        // The row of the node currently targeted for recording is shown in bold.
        if (recordingTarget?.NodeId == node.Id)
        {
            item.Font = BoldListFont();
        }
        return item;
    }

    private string BuildNodeText(MacroNode node)
    {
        string text = node.Describe();
        // For an advanced check, the node linked on its branch B port is named after the
        // description, or NoBranchTarget is added when that port has no link.
        if (node is AdvancedImageCheckNode advanced)
        {
            MacroNode target = CurrentMacro().Follow(advanced, UiStrings.BranchBPort());
            text += target != null ? UiStrings.BranchTargetSeparator() + target.Title : UiStrings.NoBranchTarget();
        }
        return text;
    }

    private MacroNode GetSelectedNode() => CurrentMacro().Find(selectedNodeId);

    private void SelectNode(string nodeId)
    {
        selectedNodeId = nodeId;
        HighlightSelectedItem();
        UpdateControlStates();
    }

    /// <summary>
    /// Selects only the first row whose Tag matches selectedNodeId, scrolls it into view, then
    /// syncs the canvas and details box; no row is selected when the id is absent or null.
    /// </summary>
    private void HighlightSelectedItem()
    {
        isDirty = true;
        // The finally block makes sure isDirty is cleared even if clearing or selecting rows
        // throws.
        try
        {
            EventList.SelectedItems.Clear();
            foreach (ListViewItem item in EventList.Items)
            {
                if (item.Tag is string id && id == selectedNodeId)
                {
                    item.Selected = true;
                    item.EnsureVisible();
                    break;
                }
            }
        }
        finally
        {
            isDirty = false;
        }
        Canvas.SelectedNodeId = selectedNodeId;
        UpdateSelectionDetails();
    }

    private string GetPositionLabel(string nodeId)
    {
        int index = FindMainPathIndex(nodeId);
        // A zero index means the node is not on the main path; for example, the third main-path
        // node yields StepPrefix followed by 3.
        if (index <= 0) return UiStrings.NotOnMainPath();
        return UiStrings.StepPrefix() + index;
    }

    /// <summary>
    /// Returns the 1-based position on the main path, or 0 when no node there has this id.
    /// </summary>
    private int FindMainPathIndex(string nodeId)
    {
        IReadOnlyList<MacroNode> mainPath = CurrentMacro().MainPath();
        for (int i = 0; i < mainPath.Count; i++)
        {
            if (mainPath[i].Id == nodeId) return i + 1;
        }
        return 0;
    }

    private static string GetNodeKindLabel(MacroNode node)
    {
        switch (node)
        {
            case RecordingNode _: return UiStrings.KindRecording();
            case ImageCheckNode _: return UiStrings.KindImageCheck();
            case IpCheckNode _: return UiStrings.KindIpCheck();
            case AdvancedImageCheckNode _: return UiStrings.KindAdvancedImageCheck();
            case MacroCallNode _: return UiStrings.KindMacroCall();
            // Any node type not matched above is labelled KindUnknown.
            default: return UiStrings.KindUnknown();
        }
    }

    /// <summary>
    /// Converts milliseconds to seconds before formatting, so 2500 becomes 2.5 in SecondsFormat
    /// followed by SecondsSuffix.
    /// </summary>
    private static string FormatSeconds(double milliseconds)
        => (milliseconds / 1000d).ToString(UiStrings.SecondsFormat(), CultureInfo.CurrentCulture) + UiStrings.SecondsSuffix();

    private void SetStatusText(string text)
    {
        // Both status labels carry the same text; the Epuree one also repeats it as a tooltip.
        statusLabel.Text = text;
        epureeStatusLabel.Text = text;
        ToolTips.SetToolTip(epureeStatusLabel, text);
        // In the Epuree layout the canvas boxes are rearranged after every status change.
        if (currentLayout == InterfaceLayout.Epuree)
        {
            ArrangeCanvasBoxes();
        }
    }

    private void OnInsertImageCheckClick(object sender, EventArgs e) => InsertImageCheck(CreateEditContext());

    private void InsertImageCheck(EditContext context)
    {
        // Nothing is captured while another operation runs.
        if (!CanStartOperation())
        {
            SetStatusText(UiStrings.BusyStatus());
            return;
        }
        ScreenSnipper.RegionSelection selection;
        try
        {
            selection = CaptureRegionSelection();
        }
        catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is OutOfMemoryException)
        {
            MessageBox.Show(this, UiStrings.CaptureErrorPrefix() + ex.Message, UiStrings.CaptureErrorTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // A null selection means the user dismissed the snipper.
        if (selection == null)
        {
            SetStatusText(UiStrings.CaptureCancelled());
            return;
        }
        ImageCheckEvent check;
        // Bounds and the PNG-encoded image are copied into the check before the selection is
        // disposed, so the check keeps no reference to the disposed image.
        using (selection)
        {
            check = new ImageCheckEvent
            {
                X = selection.Bounds.X,
                Y = selection.Bounds.Y,
                Width = selection.Bounds.Width,
                Height = selection.Bounds.Height,
                ImagePngBase64 = ScreenCapture.ToPngBase64(selection.Image)
            };
        }
        // The dialog edits check in place, and the node is inserted only when the dialog returns
        // OK.
        using (var dialog = new ImageCheckDialog(check, true))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                SetStatusText(UiStrings.ImageCheckCancelled());
                return;
            }
            ApplyNodeEdit(new ImageCheckNode { Check = check }, UiStrings.InsertImageCheckAction(), context);
        }
    }

    private void OnInsertAdvancedImageCheckClick(object sender, EventArgs e) => InsertAdvancedImageCheck(CreateEditContext());

    private void InsertAdvancedImageCheck(EditContext context)
    {
        // The state is built before the busy check, but it is used only once the dialog is
        // confirmed.
        var state = new AdvancedInsertState();
        if (!CanStartOperation())
        {
            SetStatusText(UiStrings.BusyStatus());
            return;
        }
        var check = new AdvancedImageCheckEvent();
        // On insert, the dialog is opened with BranchBChoice.MacroRequired and no linked target
        // title.
        using (var dialog = new AdvancedImageCheckDialog(check, Settings, true, BranchBChoice.MacroRequired, null))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                SetStatusText(UiStrings.AdvancedCheckCancelled());
                return;
            }
            state.Node = new AdvancedImageCheckNode { Check = check };
            // state.Apply is passed as the then callback, so ApplyNodeEdit carries it into the
            // insert state along with the new node.
            ApplyNodeEdit(state.Node, UiStrings.InsertAdvancedCheckAction(), context, state.Apply);
        }
    }

    private void OnInsertIpCheckClick(object sender, EventArgs e) => InsertIpCheck(CreateEditContext());

    private void InsertIpCheck(EditContext context)
    {
        if (!CanStartOperation())
        {
            SetStatusText(UiStrings.BusyStatus());
            return;
        }
        if (!IsIpCheckAvailable())
        {
            SetStatusText(UiStrings.IpCheckUnavailable());
            return;
        }
        // IsStartingPlayback stays set while the dialog is open, and the finally block resets it
        // and refreshes controls on OK, cancel or exception alike.
        IsStartingPlayback = true;
        UpdateControlStates();
        try
        {
            var check = new IpCheckEvent();
            using (var dialog = new IpCheckDialog(check, GetIpCheckConfigFolder(), true))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    SetStatusText(UiStrings.IpCheckCancelled());
                    return;
                }
                ApplyNodeEdit(new IpCheckNode { Check = check }, UiStrings.InsertIpCheckAction(), context);
            }
        }
        finally
        {
            IsStartingPlayback = false;
            UpdateControlStates();
        }
    }

    private ScreenSnipper.RegionSelection CaptureRegionSelection()
    {
        // The form is hidden before snipping. Four rounds of message pumping with 50 ms sleeps,
        // about 200 ms in total, let the window disappear from the screen first.
        Hide();
        try
        {
            for (int i = 0; i < 4; i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return ScreenSnipper.SelectRegionWithImage();
        }
        finally
        {
            Show();
            Activate();
        }
    }

    private void ApplyNodeEdit(MacroNode node, string label, EditContext context, Action<MacroGraph> then = null)
    {
        var state = new InsertState();
        state.Context = context;
        state.Node = node;
        state.Then = then;
        // Node positions are captured as an anchor only when the context carries a position;
        // CreateEditContext always passes null, so menu inserts skip the capture.
        state.Anchor = state.Context.Position == null ? null : CaptureNodePositions();
        if (ExecuteEdit(label, state.Apply))
        {
            // The status is built only after a successful edit, from the node's new position label
            // and text, for example "Insert … : step 4 – description".
            SetStatusText(CapitalizeFirst(label) + UiStrings.LabelSeparator() + GetPositionLabel(state.Node.Id)
                + UiStrings.DetailSeparator() + BuildNodeText(state.Node));
        }
    }

    private static void AssignBranchMacro(MacroGraph graph, AdvancedImageCheckNode node)
    {
        // The secondary macro path is moved from the check into the graph's branch macro and then
        // cleared on the check, so afterwards only the graph holds it.
        graph.SetBranchMacro(node, node.Check.SecondaryMacroPath);
        node.Check.SecondaryMacroPath = string.Empty;
    }

    private void OnDeleteClick(object sender, EventArgs e)
    {
        MacroNode node = GetSelectedNode();
        if (node != null)
        {
            DeleteNode(node.Id);
        }
    }

    private void DeleteNode(string nodeId)
    {
        var state = new DeleteState();
        state.NodeId = nodeId;
        // The edit is refused when the macro is locked or an operation is running.
        if (ReportBlockedEdit()) return;
        MacroNode node = CurrentMacro().Find(state.NodeId);
        if (node == null) return;
        // The title is read before the delete, because the node can no longer be found afterwards.
        string title = node.Title;
        int index = FindMainPathIndex(state.NodeId);
        // The index is 1-based, so index - 2 is the zero-based slot of the previous step: deleting
        // step 3 focuses MainPath()[1], step 2. Step 1 and off-path nodes get no focus id.
        state.FocusId = index > 1 ? CurrentMacro().MainPath()[index - 2].Id : null;
        if (!ExecuteEdit(UiStrings.DeleteActionPrefix() + title + UiStrings.ClosingQuote(), state.Apply)) return;
        SetStatusText(state.FocusId != null
            ? UiStrings.OpeningQuote() + title + UiStrings.DeletedSelectPrevious()
            : UiStrings.OpeningQuote() + title + UiStrings.Deleted());
    }

    private void OnEditSelectedClick(object sender, EventArgs e)
    {
        if (!CanStartOperation()) return;
        MacroNode node = GetSelectedNode();
        if (node == null) return;
        // Recording nodes can only be renamed; every other node type goes through EditCheckNode.
        if (node is RecordingNode)
        {
            RenameRecordingNode(node.Id);
            return;
        }
        EditCheckNode(node.Id);
    }

    private void EditCheckNode(string nodeId)
    {
        var state = new EditCheckState();
        state.NodeId = nodeId;
        if (ReportBlockedEdit()) return;
        MacroNode node = CurrentMacro().Find(state.NodeId);
        if (node == null) return;
        // Change stays null unless one of the three dialogs below returns OK, so cancels and other
        // node types leave without an edit.
        state.Change = null;
        if (node is ImageCheckNode imageNode)
        {
            var edit = new ImageEditState();
            edit.Owner = state;
            // The dialog edits a clone, so a cancelled dialog leaves the node's check untouched.
            edit.Check = ObjectCloner.Clone(imageNode.Check);
            if (ShowModalAndDispose(new ImageCheckDialog(edit.Check, false)))
                edit.Owner.Change = edit.Apply;
        }
        else if (node is IpCheckNode ipNode)
        {
            var edit = new IpEditState();
            edit.Owner = state;
            edit.Check = ObjectCloner.Clone(ipNode.Check);
            if (ShowModalAndDispose(new IpCheckDialog(edit.Check, GetIpCheckConfigFolder(), false)))
                edit.Owner.Change = edit.Apply;
        }
        else if (node is AdvancedImageCheckNode advancedNode)
        {
            var edit = new AdvancedEditState();
            edit.Owner = state;
            edit.Check = ObjectCloner.Clone(advancedNode.Check);
            MacroNode branchTarget = CurrentMacro().Follow(advancedNode, UiStrings.BranchBPort());
            // A MacroCallNode on port B means a macro is required; an empty port makes the macro
            // optional; any other linked node means the branch is linked inside the workspace.
            BranchBChoice choice;
            if (branchTarget is MacroCallNode) choice = BranchBChoice.MacroRequired;
            else if (branchTarget == null) choice = BranchBChoice.MacroOptional;
            else choice = BranchBChoice.LinkedInWorkspace;
            edit.BranchChoice = choice;
            // The dialog is preloaded with the path of the current branch macro, or an empty
            // string when there is none.
            edit.Check.SecondaryMacroPath = CurrentMacro().BranchMacro(advancedNode)?.MacroPath ?? string.Empty;
            if (ShowModalAndDispose(new AdvancedImageCheckDialog(edit.Check, Settings, false, edit.BranchChoice, branchTarget?.Title)))
                edit.Owner.Change = edit.Apply;
        }
        if (state.Change == null) return;
        if (ExecuteEdit(UiStrings.EditCheckActionPrefix() + node.Title + UiStrings.ClosingQuote(), state.Apply))
        {
            // The node is looked up again after the edit, so the status shows its updated text.
            SetStatusText(UiStrings.CheckUpdatedPrefix() + BuildNodeText(CurrentMacro().Find(state.NodeId)));
        }
    }

    private void RenameRecordingNode(string nodeId)
    {
        var state = new RenameState();
        state.NodeId = nodeId;
        if (ReportBlockedEdit()) return;
        if (!(CurrentMacro().Find(state.NodeId) is RecordingNode node)) return;
        // The old title is kept for the undo label and status text, since renaming can change it.
        string title = node.Title;
        using (var dialog = new RenameDialog(node.Label))
        {
            // A cancelled dialog, or one that returns the unchanged label, records no edit.
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.BlockName == node.Label) return;
            state.NewLabel = dialog.BlockName;
            if (ExecuteEdit(UiStrings.RenameActionPrefix() + title + UiStrings.ClosingQuote(), state.Apply))
            {
                SetStatusText(UiStrings.OpeningQuote() + title + UiStrings.RenamedTo() + state.NewLabel + UiStrings.ClosingSuffix());
            }
        }
    }

    private void EditDelay(string nodeId)
    {
        var state = new DelayState();
        state.NodeId = nodeId;
        if (ReportBlockedEdit()) return;
        MacroNode node = CurrentMacro().Find(state.NodeId);
        if (node == null) return;
        string title = node.Title;
        using (var dialog = new DelayDialog(title, node.DelayBeforeMs))
        {
            // A cancelled dialog, or an unchanged delay, records no edit.
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.DelayMs == node.DelayBeforeMs) return;
            state.DelayMs = dialog.DelayMs;
            if (ExecuteEdit(UiStrings.EditDelayActionPrefix() + title + UiStrings.ClosingQuote(), state.Apply))
            {
                SetStatusText(UiStrings.DelayStatusPrefix() + title + UiStrings.DelaySetTo()
                    + state.DelayMs.ToString(UiStrings.DelayFormat(), CultureInfo.CurrentCulture) + UiStrings.MillisecondsSuffix());
            }
        }
    }

    private bool ShowModalAndDispose(Form form)
    {
        // The form is disposed whether or not the user confirmed it.
        using (form)
        {
            return form.ShowDialog(this) == DialogResult.OK;
        }
    }

    private bool ReportBlockedEdit()
    {
        // A lock reason takes precedence; otherwise a running operation blocks the edit with
        // OperationInProgress. Returns true only when the edit is blocked and a status has been
        // shown.
        string reason = GetLockReason() ?? (CanStartOperation() ? null : UiStrings.OperationInProgress());
        if (reason == null) return false;
        SetStatusText(UiStrings.RefusedPrefix() + reason + UiStrings.SentenceEnd());
        return true;
    }

    private EditContext CreateEditContext() => new EditContext(false, GetSelectedNode()?.Id, null);

    private bool ExecuteEdit(string label, Func<MacroGraph, string> change)
    {
        // The current selection is passed to the Editor, and on success the returned Focus id
        // becomes the new selection.
        EditOutcome outcome = Editor.TryExecute(label, change, GetSelectedNode()?.Id);
        if (!outcome.Done)
        {
            SetStatusText(UiStrings.RefusedPrefix() + outcome.Refusal + UiStrings.SentenceEnd());
            return false;
        }
        SelectNode(outcome.Focus);
        return true;
    }

    private void OnRecordingChanged(object sender, EventArgs e)
    {
        RecordingTarget target = recordingTarget;
        if (target != null)
        {
            string nodeId = target.NodeId;
            if (nodeId != null)
            {
                MacroNode node = CurrentMacro().Find(nodeId);
                // The recording target is dropped when its node no longer exists, or when a
                // Replace target now points at a node that is not a RecordingNode.
                if (node == null || target.Placement == RecordingPlacement.Replace && !(node is RecordingNode))
                {
                    recordingTarget = null;
                    PendingPosition = null;
                }
            }
        }
        // After any recording change, the trace is reset and the highlights, list and control
        // states are refreshed in this order.
        TraceRecorder.Reset();
        Canvas.RefreshHighlights();
        RefreshNodeList();
        UpdateControlStates();
    }

    private void OnUndoClick(object sender, EventArgs e) => UndoOrRedo(true);

    private void OnRedoClick(object sender, EventArgs e) => UndoOrRedo(false);

    private void UndoOrRedo(bool undo)
    {
        if (!CanStartOperation())
        {
            SetStatusText(UiStrings.UndoUnavailable());
            return;
        }
        // On refusal the status names the action that failed and gives the Editor's reason; on
        // success the restored focus node is selected first.
        EditOutcome outcome = undo ? Editor.TryUndo() : Editor.TryRedo();
        if (!outcome.Done)
        {
            SetStatusText((undo ? UiStrings.UndoWord() : UiStrings.RedoWord()) + UiStrings.ImpossibleSeparator() + outcome.Refusal + UiStrings.SentenceEnd());
            return;
        }
        SelectNode(outcome.Focus);
        SetStatusText(undo
            ? UiStrings.UndonePrefix() + outcome.Label + UiStrings.UndoneSuffix()
            : UiStrings.RedonePrefix() + outcome.Label + UiStrings.SentenceEnd());
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Undo is Ctrl+Z; redo is Ctrl+Y or Ctrl+Shift+Z.
        bool undo = keyData == (Keys.Control | Keys.Z);
        bool redo = keyData == (Keys.Control | Keys.Y) || keyData == (Keys.Control | Keys.Shift | Keys.Z);
        bool handled = undo | redo;
        if (handled)
        {
            Control active = ActiveControl;
            // Inside a text box or up-down control these keys are not taken, so they reach that
            // control through base.ProcessCmdKey.
            handled = !(active is TextBoxBase || active is UpDownBase);
        }
        if (handled)
        {
            UndoOrRedo(undo);
            return true;
        }
        // Escape cancels a pending recording target only while the recorder is not actively
        // recording.
        if (keyData == Keys.Escape && recordingTarget != null && !Recorder.IsRecording)
        {
            CancelRecording();
            return true;
        }
        if (keyData == (Keys.Control | Keys.S))
        {
            SaveMacroFile(this, EventArgs.Empty);
            return true;
        }
        if (keyData == (Keys.Control | Keys.O))
        {
            OpenMacroFile(this, EventArgs.Empty);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private static string CapitalizeFirst(string text)
    {
        // An empty string is returned unchanged; otherwise only the first character is
        // upper-cased, using the current culture.
        if (text.Length == 0) return text;
        return char.ToUpper(text[0], CultureInfo.CurrentCulture) + text.Substring(1);
    }

    private void OnSelectionChanged(object sender, EventArgs e)
    {
        // Selection events raised while the list is rebuilt in code are ignored, but control
        // states are still updated.
        if (!isDirty)
        {
            // The first selected row's Tag becomes the selection, or null when no row is selected.
            selectedNodeId = EventList.SelectedItems.Count > 0 ? EventList.SelectedItems[0].Tag as string : null;
            Canvas.SelectedNodeId = selectedNodeId;
            UpdateSelectionDetails();
        }
        UpdateControlStates();
    }

    private string DescribeFailedNode(PlaybackResult result)
    {
        string secondaryMacro = result.SecondaryMacroName;
        // A failure inside a secondary macro is reported with the macro name and the raw failed
        // node id, because main-path step numbers do not apply there.
        if (secondaryMacro != null)
        {
            string failedId = result.FailedNodeId;
            return UiStrings.SecondaryMacroPrefix() + secondaryMacro + UiStrings.ClosingQuote()
                + (failedId != null ? UiStrings.FailedNodePrefix() + failedId + UiStrings.ClosingSuffix() : UiStrings.SentenceEnd());
        }
        // For a failure in this macro, FindMainPathIndex returns the 1-based step, or 0, which is
        // reported as an unknown node.
        int index = FindMainPathIndex(result.FailedNodeId);
        if (index <= 0) return UiStrings.FailedNodeUnknown();
        return UiStrings.FailedStepPrefix() + index + UiStrings.SentenceEnd();
    }

    private void UpdateSelectionDetails()
    {
        MacroNode node = GetSelectedNode();
        // The details box shows the kind and position on one line and the node text below, and is
        // empty when nothing is selected.
        selectedStepDetails.Text = node == null ? string.Empty
            : GetNodeKindLabel(node) + UiStrings.LabelSeparator() + GetPositionLabel(node.Id) + Environment.NewLine + BuildNodeText(node);
    }

    private string BuildFailureMessage(PlaybackResult result)
    {
        // A macro-call error is preferred over the exception message; when neither exists, only
        // the location is returned.
        string reason = result.MacroCallError ?? result.Error?.Message;
        return reason != null ? reason + UiStrings.Separator() + DescribeFailedNode(result) : DescribeFailedNode(result);
    }

    private string BuildSummaryText(PlaybackResult result)
        => DescribeFailedNode(result) + Environment.NewLine + Environment.NewLine
            + (result.MacroCallError ?? result.Error?.Message ?? UiStrings.UnknownPlaybackFailure());

    private string BuildRecoveryReport(PlaybackResult result)
    {
        var sb = new StringBuilder();
        sb.AppendLine(UiStrings.RecoveryFailedPrefix() + result.RecoveryMacroName + UiStrings.RecoveryFailedSuffix());
        sb.AppendLine();
        // The attempts line appears only when at least one recovery attempt was made.
        if (result.RecoveryAttempts > 0)
        {
            sb.AppendLine(UiStrings.RecoveryAttemptsPrefix() + result.RecoveryAttempts + UiStrings.RecoveryAttemptsFrom() + result.RecoveryMacroName + UiStrings.NameSuffix());
        }
        sb.AppendLine(DescribeFailedNode(result));
        // The recovery error is preferred, then the playback exception message, then the generic
        // text.
        sb.Append(result.RecoveryError ?? result.Error?.Message ?? UiStrings.UnknownPlaybackFailure());
        return sb.ToString();
    }

    /// <summary>
    /// Similarity and threshold are fractions shown as percentages, so 0.873 becomes 87.3 in
    /// SimilarityFormat.
    /// </summary>
    private static string DescribeBranchResult(string label, ImageZoneProbe probe, double bestSimilarity)
        => string.Format(CultureInfo.CurrentCulture, UiStrings.BranchResultFormat(), label,
            (bestSimilarity * 100d).ToString(UiStrings.SimilarityFormat(), CultureInfo.CurrentCulture),
            (probe.Threshold * 100d).ToString(UiStrings.ThresholdFormat(), CultureInfo.CurrentCulture));

    private string BuildIpCheckReport(PlaybackResult result)
    {
        IpCheckEvent check = result.FailedIpCheck;
        // Without a failed IP check there is nothing to detail, and a fixed message is returned.
        if (check == null) return UiStrings.NoIpCheckDetails();
        var sb = new StringBuilder();
        sb.AppendLine(UiStrings.IpCheckFailedHeader());
        sb.AppendLine();
        sb.AppendLine(UiStrings.CheckPrefix() + check.Describe());
        sb.AppendLine(DescribeFailedNode(result));
        IpCheckReport? ipReport = result.IpReport;
        if (ipReport.HasValue)
        {
            IpCheckReport report = ipReport.GetValueOrDefault();
            sb.AppendLine(UiStrings.WaitedPrefix() + FormatSeconds(report.WaitedMs));
            if (report.Folder != null)
            {
                // The attempt count is added to the folder line only when it is positive.
                sb.AppendLine(report.Attempts <= 0
                    ? UiStrings.FolderPrefix() + report.Folder
                    : UiStrings.FolderPrefix() + report.Folder + UiStrings.DetailSeparator() + report.Attempts + UiStrings.AttemptsSuffix());
            }
            sb.AppendLine();
            // A report error replaces the code, reason and IP lines.
            if (report.Error != null)
            {
                sb.AppendLine(report.Error);
            }
            else
            {
                sb.AppendLine(UiStrings.CodePrefix() + report.Code + UiStrings.ClosingQuote());
                if (!string.IsNullOrWhiteSpace(report.Reason))
                {
                    sb.AppendLine(report.Reason);
                }
                // When an address after the check exists, the line shows the change from before to
                // after; otherwise it shows only the address before.
                if (report.IpBefore != null)
                {
                    sb.AppendLine();
                    sb.AppendLine(report.IpAfter == null
                        ? UiStrings.IpBeforePrefix() + report.IpBefore
                        : UiStrings.IpChangePrefix() + report.IpBefore + UiStrings.Arrow() + report.IpAfter);
                }
            }
        }
        sb.AppendLine();
        sb.Append(UiStrings.IpCheckFooter());
        return sb.ToString();
    }

    private string BuildImageCheckReport(PlaybackResult result)
    {
        ImageCheckEvent check = result.FailedCheck;
        if (check == null) return UiStrings.NoImageCheckDetails();
        var sb = new StringBuilder();
        sb.AppendLine(UiStrings.ImageCheckFailedHeader());
        sb.AppendLine();
        sb.AppendLine(UiStrings.CheckPrefix() + check.Describe());
        sb.AppendLine(DescribeFailedNode(result));
        ImageCheckReport? checkReport = result.CheckReport;
        if (checkReport.HasValue)
        {
            ImageCheckReport report = checkReport.GetValueOrDefault();
            sb.AppendLine(UiStrings.WaitedPrefix() + FormatSeconds(report.WaitedMs));
            sb.AppendLine();
            if (report.Error != null)
            {
                sb.AppendLine(report.Error);
            }
            else
            {
                // The similarity comes from the report but the threshold from the check itself,
                // both scaled to percent.
                string similarity = (report.BestSimilarity * 100d).ToString(UiStrings.SimilarityFormat(), CultureInfo.CurrentCulture);
                string threshold = (check.Threshold * 100d).ToString(UiStrings.ThresholdFormat(), CultureInfo.CurrentCulture);
                // The wording depends on whether the image was expected to be present or absent.
                sb.AppendLine(!check.ExpectPresent
                    ? UiStrings.AbsentSimilarityPrefix() + similarity + UiStrings.AbsentThresholdPrefix() + threshold + UiStrings.PercentSuffix()
                    : UiStrings.PresentSimilarityPrefix() + similarity + UiStrings.PresentThresholdPrefix() + threshold + UiStrings.PercentSuffix());
            }
        }
        sb.AppendLine();
        sb.Append(UiStrings.ImageCheckFooter());
        return sb.ToString();
    }

    private string BuildAdvancedCheckReport(PlaybackResult result)
    {
        AdvancedImageCheckEvent check = result.FailedAdvancedCheck;
        if (check == null) return UiStrings.NoAdvancedCheckDetails();
        var sb = new StringBuilder();
        sb.AppendLine(UiStrings.AdvancedCheckFailedHeader());
        sb.AppendLine();
        // This report does not include a description line for the check; it goes straight from the
        // header to the failure location.
        sb.AppendLine(DescribeFailedNode(result));
        sb.AppendLine();
        AdvancedImageCheckReport? advancedReport = result.AdvancedReport;
        if (advancedReport.HasValue)
        {
            AdvancedImageCheckReport report = advancedReport.GetValueOrDefault();
            if (report.Error != null)
            {
                sb.AppendLine(report.Error);
            }
            else
            {
                // The wait time and the number of cycles share one line, followed by one line for
                // each branch's best similarity against its own probe threshold.
                sb.AppendLine(UiStrings.AdvancedWaitedPrefix() + FormatSeconds(report.WaitedMs) + UiStrings.CyclesSeparator() + report.Cycles + UiStrings.CyclesSuffix());
                sb.AppendLine();
                sb.AppendLine(DescribeBranchResult(UiStrings.BranchALabel(), check.BranchA, report.BestSimilarityA));
                sb.AppendLine(DescribeBranchResult(UiStrings.BranchBLabel(), check.BranchB, report.BestSimilarityB));
            }
        }
        sb.AppendLine();
        sb.Append(UiStrings.AdvancedCheckFooter());
        return sb.ToString();
    }
}
