/*
 * Holds the main window's handlers for recording, playback, files and the recovery macro. A
 * recording ends in FinishRecording: the captured sequence goes through an undoable edit and
 * becomes a node in the current graph. Playback starts in TogglePlayback and RunPlayback, which
 * first check that sub-macros, the recovery macro and the VPN settings are ready. The result then
 * comes back through InvokePlaybackResult to HandlePlaybackResult on the UI thread. Saving,
 * opening and picking a recovery file set the library folder in Settings, and later resolutions
 * read it. UpdateControlStates must run after every state change, because it alone sets button
 * labels and enabled states.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App;
using App.Theming.Controls;
using RawInputMacro.Core;
using RawInputMacro.Playback;
using RawInputMacro.Recording;
using ButtonState = App.ButtonState;
using UiStrings = Localization.UiStrings;

namespace RawInputMacro.UI;

/// <summary>The application window: library, playback options, capture, graph editing, and playback.</summary>
public partial class MainForm : Form
{
    /// <summary>
    /// When checked, GetRecoveryAttempts returns 0, the attempts box is disabled, and the recovery
    /// label says recovery runs until stopped.
    /// </summary>
    private CheckInput unlimitedRecoveryCheckBox;

    /// <summary>
    /// Stops capture and turns the captured sequence into a recording node through an undoable
    /// edit. If the sequence looks like the cursor was held in place, it then offers to switch to
    /// raw capture.
    /// </summary>
    private void FinishRecording()
    {
        var recording = new RecordingApplier();
        recording.Sequence = Recorder.Stop();
        // The timer is stopped here so status updates stop even when nothing was captured and the
        // method returns early.
        StatusTimer.Stop();
        if (recording.Sequence.IsEmpty)
        {
            UpdateControlStates();
            SetStatusText(UiStrings.NoInputCaptured());
            return;
        }
        // This is checked before the edit, but the warning is shown only after the node exists,
        // because the prompt names the node's title.
        var looksLikeGrab = MacroDiagnostics.LooksLikeGrabbedCursor(recording.Sequence, out var clampedFraction);

        recording.Target = ResolveRecordingTarget(out recording.Position);
        var isReplace = recording.Target.Placement == RecordingPlacement.Replace;
        // The id is cleared before the edit, so the lookup after a successful edit only finds the
        // node the applier has just placed.
        recording.NodeId = null;

        var title = isReplace
            ? UiStrings.ReplaceRecordingTitlePrefix() + CurrentMacro().Find(recording.Target.NodeId).Title + UiStrings.NameSuffix()
            : UiStrings.RecordingTitlePrefix() + CurrentMacro().NextRecordingLabel() + UiStrings.NameSuffix();
        // Positions are captured only for a new node with an explicit position. A replacement
        // keeps the old node's place, so it needs none.
        recording.Positions = recording.Position is null || isReplace ? null : CaptureNodePositions();
        // If the edit is refused, nothing is added, and the buttons are refreshed so they no
        // longer show the recording state.
        if (!ExecuteEdit(title, recording.ApplyRecordingNode)) { UpdateControlStates(); return; }

        var node = (RecordingNode)CurrentMacro().Find(recording.NodeId);
        // Converts milliseconds to seconds for display, for example 2500 ms gives 2.5, formatted
        // in the user's culture.
        var seconds = (node.DurationMs / 1000.0).ToString(UiStrings.SecondsFormat(), CultureInfo.CurrentCulture);
        var outcomeMessage = isReplace
            ? UiStrings.RecordingStatusPrefix() + node.Title + UiStrings.ReplacedStatusEvents() + node.Events.Count
                + UiStrings.RecordingStatusEvents() + seconds + UiStrings.ReplacedStatusEnd() + UiStrings.ReplacedStatusNote()
            : UiStrings.RecordingStatusPrefix() + node.Title + UiStrings.RecordingStatusPosition() + GetPositionLabel(node.Id)
                + UiStrings.Separator() + node.Events.Count + UiStrings.RecordingStatusEvents() + seconds + UiStrings.RecordingStatusEnd();

        SetStatusText(outcomeMessage);
        if (looksLikeGrab) ConfirmRecording(node, clampedFraction, isReplace);
    }

    /// <summary>
    /// Picks where the new recording goes and consumes the pending target and position, so the next
    /// recording starts with neither.
    /// </summary>
    private RecordingTarget ResolveRecordingTarget(out NodePosition? position)
    {
        var capturedTarget = recordingTarget;
        // With no explicit target, the recording goes after the selected node, or after nothing
        // when no node is selected.
        var requestedTarget = capturedTarget
            ?? RecordingTarget.After(GetSelectedNode()?.Id);

        // A pending position is used only with an explicit target. For the default target it is
        // discarded.
        position = capturedTarget is null ? null : PendingPosition;
        recordingTarget = null;
        PendingPosition = null;

        var target = CurrentMacro().Find(requestedTarget.NodeId);
        // && binds tighter than ||. A target is usable when it names no node, or when its node
        // still exists and, for Replace, is a recording node. Replacing a deleted node or a
        // non-recording node falls back to After(null).
        var usableTarget = requestedTarget.NodeId is null || target is not null
            && (requestedTarget.Placement != RecordingPlacement.Replace || target is RecordingNode);
        return usableTarget ? requestedTarget : RecordingTarget.After(null);
    }

    /// <summary>
    /// Warns that the share of clamped samples suggests a held cursor. On Yes it switches to raw
    /// relative capture for the next take and does not touch the node just recorded.
    /// </summary>
    private void ConfirmRecording(RecordingNode node, double clampedFraction, bool isReplace)
    {
        SetStatusText(UiStrings.ClipCursorStatusPrefix() + node.Title + UiStrings.ClipCursorStatusSuffix());
        var result = MessageBox.Show(
            this,
            UiStrings.ClipCursorIntro() + clampedFraction.ToString(UiStrings.ClampedFractionFormat()) + UiStrings.ClipCursorFractionText() + node.Title + UiStrings.ClipCursorTitleText()
                + Environment.NewLine + Environment.NewLine + UiStrings.ClipCursorExplanation()
                + Environment.NewLine + Environment.NewLine + UiStrings.ClipCursorWorkaround()
                + Environment.NewLine + Environment.NewLine + (isReplace ? UiStrings.ClipCursorReplaceAdvice() : UiStrings.ClipCursorNewAdvice()),
            UiStrings.ClipCursorTitle(),
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);
        if (result == DialogResult.Yes)
        {
            SelectCaptureMode(MouseCaptureMode.RawRelative);
            SetStatusText(isReplace
                ? UiStrings.RawModeReplacePrefix() + node.Title + UiStrings.RawModeReplaceSuffix()
                : UiStrings.RawModeNewPrefix() + node.Title + UiStrings.RawModeNewSuffix());
        }
    }

    /// <summary>
    /// The checks run in a fixed order: an active recording blocks playback, a running playback is
    /// stopped, and a blocked reason stops the start. The editor is synced before the empty check,
    /// so unsaved edits count as content.
    /// </summary>
    private void TogglePlayback()
    {
        if (Recorder.IsRecording) { SetStatusText(UiStrings.StopRecordingFirst()); return; }
        if (macroPlayer.IsPlaying) { macroPlayer.Stop(); SetStatusText(UiStrings.PlaybackStopping()); return; }
        if (GetBlockedReason() is { } blockedReason) { SetStatusText(UiStrings.CannotPlayPrefix() + blockedReason + UiStrings.SentenceEnd()); return; }
        SyncGraphFromEditor();
        if (CurrentMacro().IsEmpty) { SetStatusText(UiStrings.NothingToPlay()); return; }
        // These flags lock the playback options while RunPlayback prepares. The finally block
        // clears them even after an early return or an exception.
        IsStartingPlayback = true;
        IsPlaybackPending = true;
        UpdateControlStates();
        try { RunPlayback(); }
        finally { IsStartingPlayback = false; IsPlaybackPending = false; UpdateControlStates(); }
    }

    /// <summary>
    /// Validates everything playback needs before touching input. A failure at any stage returns
    /// before TraceRecorder.Start, so no trace is started for a run that never starts.
    /// </summary>
    private void RunPlayback()
    {
        var graph = CurrentMacro();
        // The resolver is built from the library folder and the current file. The same instance
        // later prepares the recovery macro and is passed into the options.
        var macros = new SecondaryMacroResolver(Settings.MacroLibraryFolder, CurrentFilePath);
        var preparationErrors = macros.Prepare(graph);
        if (preparationErrors.Count > 0)
        {
            SetStatusText(UiStrings.MacroNodesNotReady());
            MessageBox.Show(this,
                UiStrings.MacroNodesNotReadyIntro() + string.Join(UiStrings.ListSeparator(), preparationErrors) + UiStrings.MacroNodesNotReadyOutro(),
                UiStrings.MacroNodesNotReadyTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // declined means the user was told why the recovery macro cannot be used. A null plan with
        // declined false just means no recovery macro is configured.
        var recovery = ResolveRecoveryPlan(macros, out var declined);
        if (declined) return;
        // The current graph goes first, followed by every macro the resolver loaded. The IP control
        // and VPN checks then cover sub-macros too, not only the open graph.
        var availableMacros = macros.LoadedMacros.Prepend(graph).ToList();
        var needsRun = availableMacros.Any(HasIpCheckNodes);
        if (needsRun && !CanRunIpChecks())
        {
            SetStatusText(UiStrings.MacroNodesUnavailable());
            return;
        }
        // The VPN configuration is checked only when some macro has IP-check nodes. Without them no
        // IP control is created and the check is skipped.
        if (needsRun)
        {
            var vpnProblem = GetVpnConfigProblem(availableMacros);
            if (vpnProblem is not null)
            {
                SetStatusText(UiStrings.VpnCheckUnavailable());
                MessageBox.Show(this,
                    UiStrings.VpnProblemIntro() + vpnProblem + UiStrings.VpnProblemOutro(),
                    UiStrings.VpnProblemTitle(),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
        }
        var options = new PlaybackOptions(
            (int)RepeatNumeric.Value,
            (int)RepeatIntervalNumeric.Value,
            PlaybackOptionCheckBox.Checked,
            needsRun ? CreateIpControl() : null,
            macros,
            recovery);
        // The order matters: the trace starts first, the canvas sees the new state, then the player
        // starts and the timer begins.
        TraceRecorder.Start(graph.Start, true);
        Canvas.RefreshState();
        macroPlayer.Start(graph, options);
        StatusTimer.Start();
    }

    /// <summary>
    /// Can be called off the UI thread. It posts the result to the form's message loop instead of
    /// handling it directly.
    /// </summary>
    private void InvokePlaybackResult(PlaybackResult result)
    {
        var shower = new PlaybackResultShower();
        shower.Owner = this;
        shower.Result = result;
        // The handle check covers the usual case. The catches handle the form being closed between
        // the check and BeginInvoke, when the result is simply dropped.
        if (!IsHandleCreated || IsDisposed) return;
        try { BeginInvoke(new Action(shower.ShowResult)); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Restores the idle UI first and finishes the trace. It then reports the outcome, or
    /// defers it while IsResultDeferred is set.
    /// </summary>
    private void HandlePlaybackResult(PlaybackResult result)
    {
        StatusTimer.Stop();
        UpdateControlStates();
        // A failed node id is passed only when no secondary macro name is set, so only nodes of
        // the open graph are marked. The same rule gates SelectNode below.
        TraceRecorder.Finish(result.SecondaryMacroName is null ? result.FailedNodeId : null);
        Canvas.RefreshState();
        // A deferred result is stored and handed to ResultTimer. No node selection or dialog
        // happens now.
        if (IsResultDeferred) { DeferredResult = result; SetStatusText(UiStrings.PlaybackResultDeferred()); ResultTimer.Start(); return; }
        if (result.FailedNodeId is not null && result.SecondaryMacroName is null) SelectNode(result.FailedNodeId);
        // When a recovery macro name is set, the failure dialogs are skipped. RecoveryFailed
        // always shows its dialog.
        var recovered = result.RecoveryMacroName is not null;
        // The attempts text appears only after at least one attempt, for example 2 attempts with
        // macro R gives prefix, 2, the "from" text and R.
        var attempted = result.RecoveryAttempts > 0
            ? UiStrings.RecoveryAttemptsPrefix() + result.RecoveryAttempts + UiStrings.RecoveryAttemptsFrom() + result.RecoveryMacroName + UiStrings.NameSuffix()
            : string.Empty;
        switch (result.Outcome)
        {
            case PlaybackOutcome.Completed:
                SetStatusText(UiStrings.PlaybackCompleted() + attempted + UiStrings.SentenceEnd());
                break;
            case PlaybackOutcome.Cancelled:
                SetStatusText(UiStrings.PlaybackCancelled() + attempted + UiStrings.SentenceEnd());
                break;
            case PlaybackOutcome.Failed:
                SetStatusText(UiStrings.PlaybackFailed() + attempted + UiStrings.Separator() + (result.Error?.Message ?? UiStrings.PlaybackEndedUnexpectedly()) + UiStrings.SentenceEnd());
                if (!recovered)
                    MessageBox.Show(this, result.Error?.Message ?? UiStrings.UnknownPlaybackFailure(), UiStrings.PlaybackFailedTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                break;
            case PlaybackOutcome.ImageCheckFailed:
                SetStatusText(UiStrings.PlaybackStoppedByCheck() + attempted + UiStrings.Separator() + BuildFailureMessage(result));
                if (!recovered)
                    MessageBox.Show(this, BuildImageCheckReport(result), UiStrings.ImageCheckFailedTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                break;
            case PlaybackOutcome.IpCheckFailed:
                SetStatusText(UiStrings.PlaybackStoppedByCheck() + attempted + UiStrings.Separator() + BuildFailureMessage(result));
                if (!recovered)
                    MessageBox.Show(this, BuildIpCheckReport(result), UiStrings.IpCheckFailedTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                break;
            case PlaybackOutcome.AdvancedCheckFailed:
                SetStatusText(UiStrings.PlaybackStoppedByCheck() + attempted + UiStrings.Separator() + BuildFailureMessage(result));
                if (!recovered)
                    MessageBox.Show(this, BuildAdvancedCheckReport(result), UiStrings.AdvancedCheckFailedTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                break;
            case PlaybackOutcome.MacroCallFailed:
                SetStatusText(UiStrings.PlaybackStoppedByCheck() + attempted + UiStrings.Separator() + BuildFailureMessage(result));
                if (!recovered)
                    MessageBox.Show(this, BuildSummaryText(result), UiStrings.MacroCallFailedTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                break;
            case PlaybackOutcome.RecoveryFailed:
                SetStatusText(UiStrings.RecoveryFailedPrefix() + result.RecoveryMacroName + UiStrings.RecoveryFailedSuffix());
                MessageBox.Show(this, BuildRecoveryReport(result), UiStrings.RecoveryFailedTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                break;
        }
    }

    // ---------- file operations ----------

    private void SaveMacroFile(object? sender, EventArgs e)
    {
        // Saving is refused while recording or playing. After syncing, an empty macro returns
        // without any message.
        if (!CanStartOperation()) { SetStatusText(UiStrings.SaveWhenIdle()); return; }
        SyncGraphFromEditor();
        if (CurrentMacro().IsEmpty) return;
        using var dialog = new SaveFileDialog
        {
            Title = UiStrings.SaveDialogTitle(),
            Filter = UiStrings.MacroFileFilter(),
            DefaultExt = UiStrings.MacroFileExtension(),
            FileName = UiStrings.DefaultFileNamePrefix() + DateTime.Now.ToString(UiStrings.DefaultFileNameDateFormat()) + UiStrings.DefaultFileNameSuffix(),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            CurrentMacro().Save(dialog.FileName);
            // The current file changes only after Save succeeds. Because this also moves the
            // library folder, sub-macro resolution follows the saved file's folder.
            SetCurrentFile(dialog.FileName);
            SetStatusText(UiStrings.SavedPrefix() + Path.GetFileName(dialog.FileName) + UiStrings.SentenceEnd());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, UiStrings.SaveFailedTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenMacroFile(object? sender, EventArgs e)
    {
        if (!CanStartOperation()) { SetStatusText(UiStrings.OpenWhenIdle()); return; }
        using var dialog = new OpenFileDialog
        {
            Title = UiStrings.OpenDialogTitle(),
            Filter = UiStrings.MacroFileFilter(),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The file is loaded before the current path changes, so a failed load leaves the
            // previous file and graph in place.
            var graph = MacroGraph.Load(dialog.FileName);
            SetCurrentFile(dialog.FileName);
            LoadMacroGraph(graph);
            var recordings = CurrentMacro().Nodes.OfType<RecordingNode>().ToList();
            // The status line reports the editor's row count, the number of recording nodes and
            // their total events, for example 3 recordings with 40 and 60 events report 100.
            SetStatusText(Path.GetFileName(dialog.FileName) + UiStrings.LoadedRowsPrefix() + EventList.Items.Count + UiStrings.LoadedRowsSuffix()
                + UiStrings.LoadedRecordingsPrefix() + recordings.Count + UiStrings.LoadedRecordingsSuffix()
                + recordings.Sum(static n => n.Events.Count) + UiStrings.LoadedEventsSuffix());
            // Runs after SetCurrentFile, so sub-macro names resolve against the newly opened file
            // and its folder.
            ShowUnresolvedMacros();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, ex.Message, UiStrings.OpenFailedTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Clears the pending recording target, label and IP check cache before the reset, so none of
    /// them carry over into the new graph.
    /// </summary>
    internal void LoadMacroGraph(MacroGraph graph)
    {
        recordingTarget = null;
        selectedNodeId = null;
        IpCheckCache.Clear();
        Editor.Reset(graph);
        Canvas.ResetView();
    }

    internal MacroEditor GetEditor() => Editor;

    /// <summary>
    /// The folder of the chosen file becomes the library folder and is saved to Settings. A path
    /// with no directory part leaves the settings and recovery list unchanged.
    /// </summary>
    private void SetCurrentFile(string path)
    {
        CurrentFilePath = path;
        RefreshFileLabel();
        var folder = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(folder)) return;
        Settings.MacroLibraryFolder = folder;
        Settings.Save();
        RefreshRecoveryList();
    }

    /// <summary>
    /// Returns null with declined false when no recovery macro is set. Every other failure sets
    /// declined, and the caller then stops playback.
    /// </summary>
    private RecoveryPlan? ResolveRecoveryPlan(SecondaryMacroResolver macros, out bool declined)
    {
        declined = false;
        if (string.IsNullOrWhiteSpace(Settings.RecoveryMacroPath)) return null;
        var recovery = macros.Peek(Settings.RecoveryMacroPath);
        if (recovery.Error is not null)
        {
            declined = true;
            ShowMessage(UiStrings.RecoveryMacroUnavailable(), recovery.Error);
            return null;
        }
        var selectedTarget = macros.Resolve(Settings.RecoveryMacroPath);
        // Full paths are compared case-insensitively, so the open macro cannot serve as its own
        // recovery even when reached by a different relative path.
        if (CurrentFilePath is not null && selectedTarget is not null && string.Equals(
            Path.GetFullPath(selectedTarget), Path.GetFullPath(CurrentFilePath), StringComparison.OrdinalIgnoreCase))
        {
            declined = true;
            ShowMessage(UiStrings.RecoveryIsCurrentMacro(), UiStrings.RecoveryIsCurrentPrefix() + recovery.Name + UiStrings.RecoveryIsCurrentSuffix());
            return null;
        }
        // The recovery macro's own sub-macros must resolve as well, through the same resolver used
        // for the main graph.
        var preparationErrors = macros.Prepare(recovery.Macro);
        if (preparationErrors.Count > 0)
        {
            declined = true;
            ShowMessage(UiStrings.RecoveryNotReadyPrefix() + recovery.Name + UiStrings.RecoveryNotReadySuffix(), string.Join(UiStrings.ListSeparator(), preparationErrors));
            return null;
        }
        // The repeat count goes into the plan, where 0 stands for repeating indefinitely.
        return new RecoveryPlan(recovery.Macro, recovery.Name, GetRecoveryAttempts());
    }

    private void ShowMessage(string why, string details)
    {
        SetStatusText(UiStrings.RecoverySetAside());
        MessageBox.Show(this,
            why + UiStrings.ListSeparator() + details + UiStrings.RecoverySetAsideDetail(),
            UiStrings.RecoverySetAsideTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private string? LibraryFolder
    {
        // A blank folder setting becomes null, so the combo and the browse dialog treat it as no
        // library folder.
        get => string.IsNullOrWhiteSpace(Settings.MacroLibraryFolder) ? null : Settings.MacroLibraryFolder;
    }

    private void RefreshRecoveryList() => FileComboPopulator.PopulateFileCombo(
        RecoveryMacroCombo, LibraryFolder, Settings.RecoveryMacroPath, UiStrings.NoRecoveryMacroOption());

    /// <summary>
    /// Checked gives 0, unchecked with 5 in the box gives 5.
    /// </summary>
    private int GetRecoveryAttempts() => !unlimitedRecoveryCheckBox.Checked ? (int)RecoveryAttemptsNumeric.Value : 0;

    private void OnRecoveryToggled(object? sender, EventArgs e)
    {
        UpdateRecoveryLabel();
        UpdateControlStates();
    }
    private void OnRecoveryMacroSelected(object? sender, EventArgs e)
    {
        // Only MacroFileItem selections change the stored path. Any other item leaves it as it
        // was.
        var selection = RecoveryMacroCombo.SelectedItem as MacroFileItem;
        if (selection is not null) Settings.RecoveryMacroPath = selection.Value;
        UpdateRecoveryLabel();
    }
    private void OnBrowseRecoveryClicked(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Title = UiStrings.ChooseRecoveryTitle(),
            Filter = UiStrings.MacroFileFilter(),
        };
        var folder = LibraryFolder;
        // The dialog opens in the library folder only when that folder still exists on disk.
        if (folder is not null && Directory.Exists(folder)) dialog.InitialDirectory = folder;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // The path is stored in the form GetDisplayName gives for the library folder. The list is
        // then rebuilt so the choice can appear in it.
        Settings.RecoveryMacroPath = FileComboPopulator.GetDisplayName(dialog.FileName, LibraryFolder);
        RefreshRecoveryList();
        UpdateRecoveryLabel();
    }
    private void UpdateRecoveryLabel()
    {
        if (string.IsNullOrWhiteSpace(Settings.RecoveryMacroPath))
        {
            RecoveryStatusLabel.Text = UiStrings.NoRecoveryMacro();
            return;
        }
        RecoveryStatusLabel.Text = unlimitedRecoveryCheckBox.Checked
            ? UiStrings.RecoveryUntilStopped()
            : UiStrings.RecoveryLimited();
    }

    /// <summary>
    /// Uses a fresh resolver to list sub-macros the loaded graph cannot resolve. It only warns and
    /// does not stop the load.
    /// </summary>
    private void ShowUnresolvedMacros()
    {
        var macros = new SecondaryMacroResolver(Settings.MacroLibraryFolder, CurrentFilePath);
        var preparationErrors = macros.Prepare(CurrentMacro());
        if (preparationErrors.Count == 0) return;
        MessageBox.Show(this,
            UiStrings.UnresolvedMacrosIntro() + string.Join(UiStrings.ListSeparator(), preparationErrors) + UiStrings.UnresolvedMacrosOutro(),
            UiStrings.UnresolvedMacrosTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void OnRecordClicked(object? sender, EventArgs e) => ToggleRecording();

    private static string? ClearMacroGraph(MacroGraph graph) => graph.Clear();

    /// <summary>Redraws the list and the canvas from the editor's graph.</summary>
    private void SyncGraphFromEditor() => RefreshNodeList();

    private void OnPlayClicked(object? sender, EventArgs e) => TogglePlayback();

    private void OnNewMacroClicked(object? sender, EventArgs e)
    {
        // Does nothing while busy or when the macro is already empty. The clear runs through
        // ExecuteEdit, so it can be undone.
        if (!CanStartOperation() || CurrentMacro().IsEmpty) return;
        if (!ExecuteEdit(UiStrings.NewMacroEditLabel(), static graph => ClearMacroGraph(graph))) return;
        // The file path is cleared only if the edit went through, so a refused clear keeps the
        // current file.
        CurrentFilePath = null;
        RefreshFileLabel();
        SetStatusText(UiStrings.NewMacroStatus());
    }

    private void UpdateStatusText(object? sender, EventArgs e)
    {
        if (Recorder.IsRecording)
        {
            var target = recordingTarget;
            // While recording, the live event count is shown, preceded by a description of the
            // target when one is pending.
            var status = target is null
                ? UiStrings.RecordingEventsPrefix() + Recorder.EventCount + UiStrings.RecordingEventsSuffix()
                : DescribeRecordingTarget(target) + UiStrings.RecordingTargetEvents() + Recorder.EventCount + UiStrings.RecordingTargetEventsSuffix();
            SetStatusText(status);
            return;
        }
        if (macroPlayer.IsPlaying)
        {
            // A total of 0 means endless repetition, so the text shows the current pass alone, for
            // example 3 instead of 3 of 10.
            var repetition = macroPlayer.TotalRepetitions != 0
                ? UiStrings.RepetitionPrefix() + macroPlayer.CurrentRepetition + UiStrings.OfSeparator() + macroPlayer.TotalRepetitions
                : UiStrings.RepetitionPrefix() + macroPlayer.CurrentRepetition + UiStrings.EndlessRepetitionSuffix();
            var wait = macroPlayer.CurrentWaitDescription;
            var nodeTitle = macroPlayer.CurrentNodeTitle;
            string status;
            // A wait description takes priority over the node title. With neither, only the
            // repetition is shown.
            if (wait is not null)
                status = wait + UiStrings.DetailSeparator() + repetition + UiStrings.PlayingSuffix();
            else if (nodeTitle is null)
                status = UiStrings.PlayingPrefix() + repetition + UiStrings.PlayingPlainSuffix();
            else
                status = UiStrings.PlayingNodePrefix() + nodeTitle + UiStrings.DetailSeparator() + repetition + UiStrings.PlayingSuffix();
            SetStatusText(status);
        }
    }

    /// <summary>
    /// Derives every button label, tooltip and enabled state from the recording and playback state,
    /// the edit permission and whether the macro has content.
    /// </summary>
    private void UpdateControlStates()
    {
        var recording = Recorder.IsRecording;
        var playing = macroPlayer.IsPlaying;
        var canEdit = CanStartOperation();
        var hasContent = !CurrentMacro().IsEmpty;
        var optionsLocked = playing || IsStartingPlayback;

        // With no pending target, the label depends on content: an empty macro shows the plain
        // record text, otherwise the append text.
        RecordButton.Text = recording
            ? UiStrings.StopRecordingText()
            : recordingTarget?.Placement switch
            {
                RecordingPlacement.Replace => UiStrings.RecordReplaceText(),
                RecordingPlacement.Before => UiStrings.RecordBeforeText(),
                RecordingPlacement.After => UiStrings.RecordAfterText(),
                _ => hasContent ? UiStrings.RecordAppendText() : UiStrings.RecordText(),
            };
        PlayButton.Text = playing ? UiStrings.StopPlaybackText() : UiStrings.PlayText();
        RecordButton.State = recording ? ButtonState.StopRecording : ButtonState.Record;
        RecordButton.Kind = recording ? ButtonKind.Danger : ButtonKind.Accent;
        PlayButton.State = playing ? ButtonState.StopPlayback : ButtonState.Play;
        PlayButton.Kind = playing ? ButtonKind.Danger : ButtonKind.Primary;
        ToolTips.SetToolTip(RecordButton, RecordButton.Text);
        ToolTips.SetToolTip(PlayButton, PlayButton.Text);
        // Record stays enabled while recording and Play while playing, so the same button can stop
        // the action. && binds tighter than ||, so Play otherwise needs editing allowed and
        // content.
        RecordButton.Enabled = recording || canEdit;
        PlayButton.Enabled = playing || canEdit && hasContent;
        InsertRecordingButton.Enabled = canEdit;
        InsertImageCheckButton.Enabled = canEdit;
        InsertIpCheckButton.Enabled = canEdit;
        InsertAdvancedImageCheckButton.Enabled = canEdit;
        var undoLabel = Editor.UndoLabel;
        var redoLabel = Editor.RedoLabel;
        UndoButton.Enabled = canEdit && undoLabel is not null;
        RedoButton.Enabled = canEdit && redoLabel is not null;
        ToolTips.SetToolTip(UndoButton, undoLabel is not null ? UiStrings.UndoPrefix() + undoLabel : UiStrings.NothingToUndo());
        ToolTips.SetToolTip(RedoButton, redoLabel is not null ? UiStrings.RedoPrefix() + redoLabel : UiStrings.NothingToRedo());
        Canvas.ReadOnly = !canEdit;
        // Open menus are closed when editing becomes disallowed, so their items cannot act on a
        // locked graph.
        if (!canEdit) CloseDropDowns();
        DeleteButton.Enabled = canEdit && GetSelectedNode() is not null;
        UpdateMenuState();
        CaptureModeCombo.Enabled = canEdit;
        // The options stay locked during the start phase as well as during playback, so they
        // cannot change while options are being built.
        RepeatNumeric.Enabled = !optionsLocked;
        RepeatIntervalNumeric.Enabled = !optionsLocked;
        PlaybackOptionCheckBox.Enabled = !optionsLocked;
        RecoveryMacroCombo.Enabled = !optionsLocked;
        BrowseRecoveryButton.Enabled = !optionsLocked;
        unlimitedRecoveryCheckBox.Enabled = !optionsLocked;
        // The count box is also disabled when repeating indefinitely, because GetRecoveryAttempts
        // ignores it then.
        RecoveryAttemptsNumeric.Enabled = !optionsLocked && !unlimitedRecoveryCheckBox.Checked;
    }

    /// <summary>
    /// Closes the context menus, every open top-level menu drop-down and the floating panel, if
    /// there is one.
    /// </summary>
    private void CloseDropDowns()
    {
        if (NodeContextMenu.Visible) NodeContextMenu.Close();
        if (EditorContextMenu.Visible) EditorContextMenu.Close();
        foreach (var item in MainMenu.Items.OfType<ToolStripMenuItem>())
        {
            if (item.DropDown.Visible) item.DropDown.Close();
        }
        FloatingPanel?.Close();
    }
}
