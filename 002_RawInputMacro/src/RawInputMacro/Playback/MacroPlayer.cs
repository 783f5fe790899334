/*
 * Replays a macro graph on its own long-running thread, walking nodes from the graph's start and
 * sending their input through one shared sender at scheduled times on a stopwatch. Start snapshots
 * the graph and launches Run. Run repeats the whole graph through PlayGraph and, when a run fails,
 * plays an optional recovery macro and starts over. PlayPass dispatches each node to a handler
 * that returns a StepOutcome and an output name; the output name picks the next edge. Nested macro
 * calls re-enter PlayPass on the same thread. Progress goes out through volatile status fields and
 * events, and the final PlaybackResult is raised once through Finished.
 */
using System.Diagnostics;
using App;
using RawInputMacro.Core;

namespace RawInputMacro.Playback;

/// <summary>
/// Plays a macro graph back on a dedicated, above-normal-priority thread. Nodes are walked in
/// graph order, each one after its own delay.
/// </summary>
public sealed class MacroPlayer : IDisposable
{
    /// <summary>
    /// One sender serves the main run, recovery and nested calls, so every path that stops or
    /// switches macros calls ReleaseAllPressedInputs or ResetMotionState on it.
    /// </summary>
    private readonly InputSender _sender = new();

    /// <summary>
    /// Replaced on every accepted Start and disposed by Dispose; Stop only cancels it.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Kept so Dispose can wait a bounded time for the playback thread.
    /// </summary>
    private Task? _task;
    private bool _isDisposed;

    // Written by the playback thread and read by the UI for its status display.
    private volatile string? _currentWaitDescription;
    /// <summary>
    /// Set whenever a node is entered, prefixed with the nested or recovery macro name when there
    /// is one, and cleared in Run's finally.
    /// </summary>
    private volatile string? _currentNodeTitle;

    /// <summary>Raised once per playback. Runs on the playback thread, never the dispatcher.</summary>
    public event Action<PlaybackResult>? Finished;

    /// <summary>
    /// Raised on the playback thread when a node is entered and again when its output edge is
    /// taken. An exception from a handler is caught and ignored.
    /// </summary>
    public event Action<PlaybackStep>? StepReached;

    /// <summary>
    /// Raised on the playback thread each time an <see cref="IpCheckNode"/> finishes, whether the
    /// check passed, failed or could not run because no IP control was configured. It fires before
    /// the node's <c>ContinueOnFailure</c> setting decides whether the run stops, so a failed check
    /// is always reported. It is not raised when the run was cancelled during the check.
    /// </summary>
    public event Action<IpCheckOutcome>? IpCheckFinished;

    /// <summary>
    /// Set true by Start on the caller's thread and false by Run's finally on the playback thread,
    /// just before Finished is raised.
    /// </summary>
    public bool IsPlaying { get; private set; }
    /// <summary>
    /// One-based during a pass. It is zero before the first pass and goes back to zero after a
    /// recovery macro succeeds.
    /// </summary>
    public int CurrentRepetition { get; private set; }
    /// <summary>
    /// Zero means repeat until stopped, because a RepeatCount of zero or less is clamped to zero
    /// here.
    /// </summary>
    public int TotalRepetitions { get; private set; }

    /// <summary>
    /// What the player is waiting on right now (an image or IP check, or a recovery macro),
    /// or null when it is not waiting on anything.
    /// </summary>
    public string? CurrentWaitDescription => _currentWaitDescription;

    /// <summary>
    /// The title of the node the player is on right now, or null once playback has stopped.
    /// </summary>
    public string? CurrentNodeTitle => _currentNodeTitle;

    /// <summary>
    /// Returns at once. The run continues on the playback thread and ends by raising Finished.
    /// </summary>
    public void Start(MacroGraph macro, PlaybackOptions options)
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
        ArgumentNullException.ThrowIfNull(macro);

        // Ignored silently while a run is active or when the graph is empty, and no Finished event
        // is raised in that case.
        if (IsPlaying || macro.IsEmpty)
        {
            return;
        }

        // The player owns its own copy, so editing the canvas while a macro replays is harmless.
        MacroGraph snapshot = macro.Clone();
        // The previous source is dropped only after IsPlaying has gone false, so a new run never
        // shares a token with an old one.
        _cancellation?.Dispose();
        _cancellation = new CancellationTokenSource();

        CancellationToken cancellationToken = _cancellation.Token;
        TotalRepetitions = Math.Max(options.RepeatCount, 0);
        CurrentRepetition = 0;
        IsPlaying = true;

        // A dedicated thread, not the thread pool: input timing must not fight for a pool thread.
        _task = Task.Factory.StartNew(
            () => Run(snapshot, options, cancellationToken),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Only requests cancellation. The playback thread sees it at its next wait or check, and
    /// Finished then reports Cancelled.
    /// </summary>
    public void Stop()
    {
        _cancellation?.Cancel();
    }

    /// <summary>
    /// Runs one or more full plays of the graph. A failed play is followed by the recovery macro
    /// and then a fresh play, until a play succeeds, the run is cancelled, recovery is missing or
    /// exhausted, or recovery itself fails.
    /// </summary>
    private void Run(MacroGraph macro, PlaybackOptions options, CancellationToken cancellationToken)
    {
        // Pin the clock for the whole run.
        using IDisposable? timerResolution = TimerResolution.BeginHighResolution();

        // Above normal for the life of the run; restored in the finally below.
        Thread thread = Thread.CurrentThread;
        thread.Priority = ThreadPriority.AboveNormal;

        // These survive the loop, so the result reflects the last main play, the number of
        // recovery attempts and any recovery error.
        PlaybackResult result;
        StepOutcome outcome = StepOutcome.Proceed;
        Exception? failure = null;
        int attempt = 0;
        string? recoveryError = null;

        try
        {
            while (true)
            {
                // Cleared on each turn so an exception from an earlier play does not carry into
                // the result of a retry.
                failure = null;
                outcome = StepOutcome.Proceed;
                try
                {
                    outcome = PlayGraph(macro, options, cancellationToken);
                }
                catch (Exception exception)
                {
                    failure = exception;
                    // An exception is treated like a stopping outcome, so it triggers recovery in
                    // the same way as a failed check.
                    outcome = new StepOutcome(true);
                }

                bool needsRecovery = failure is not null || outcome.ShouldStop;
                // Cancellation is tested first, because a cancelled play also returns ShouldStop
                // and must not start recovery.
                if (cancellationToken.IsCancellationRequested || !needsRecovery)
                {
                    break;
                }

                RecoveryPlan? recovery = options.Recovery;
                if (recovery is null)
                {
                    break;
                }

                // With MaxAttempts 3, recovery runs after the first three failed plays. After the
                // fourth failure, attempt is 3, the loop breaks and that failure is reported.
                bool unlimited = recovery.MaxAttempts <= 0;
                if (!unlimited && attempt >= recovery.MaxAttempts)
                {
                    break;
                }

                attempt++;
                // Keys or buttons held down by the aborted play are let go before the recovery
                // macro sends its own input.
                _sender.ReleaseAllPressedInputs();
                _currentWaitDescription = "Recovery: " + recovery.Name + (unlimited
                    ? $" (attempt {attempt}, until success)"
                    : $" (attempt {attempt}/{recovery.MaxAttempts})");

                StepOutcome recoveryResult;
                try
                {
                    // The recovery macro plays as one pass with no repeats. Its name is passed in,
                    // so step events and node titles show it as the macro in use.
                    recoveryResult = PlayPass(recovery.Macro, recovery.Name, options, cancellationToken);
                }
                catch (Exception recoveryException)
                {
                    // A throwing recovery macro ends the loop. The main play's failure is still
                    // reported, with this text as the recovery error.
                    recoveryError = "Recovery macro threw: " + recoveryException.Message;
                    break;
                }
                finally
                {
                    _currentWaitDescription = null;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                if (recoveryResult.ShouldStop)
                {
                    // A recovery pass that stops, including one cancelled mid-way, is turned into
                    // readable text. The cancellation check above runs first, so a cancelled
                    // recovery does not reach this line.
                    recoveryError = DescribeResult(recoveryResult);
                    break;
                }

                // The recovery macro worked; resume the main loop for a clean run.
                _sender.ReleaseAllPressedInputs();
                // PlayGraph restarts from repetition 1, so after recovery the full repeat count
                // runs again.
                CurrentRepetition = 0;
            }

            result = BuildResult(outcome, failure, options, cancellationToken, attempt, recoveryError);
        }
        catch (Exception threadFailure)
        {
            // Covers exceptions that escape the guarded play and recovery calls, such as one from
            // releasing inputs or building the result.
            result = new PlaybackResult(
                PlaybackOutcome.Failed,
                threadFailure,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                attempt,
                null,
                null,
                null,
                null);
        }
        finally
        {
            // Runs on every exit path, including cancellation, so no key or button stays held
            // after playback.
            _sender.ReleaseAllPressedInputs();
            _currentWaitDescription = null;
            _currentNodeTitle = null;
            thread.Priority = ThreadPriority.Normal;
            // Cleared before Finished is raised, so a Finished handler already sees IsPlaying as
            // false.
            IsPlaying = false;
        }

        // Raised after the finally block, once all status fields are cleared and thread priority
        // is restored.
        Action<PlaybackResult>? finished = Finished;
        if (finished is not null)
        {
            finished(result);
        }
    }

    /// <summary>
    /// Replays the whole graph for each configured repeat (forever when the count is zero or
    /// less), stopping at the first pass that asks to stop.
    /// </summary>
    private StepOutcome PlayGraph(MacroGraph macro, PlaybackOptions options, CancellationToken cancellationToken)
    {
        // A RepeatCount of zero or less loops until a pass stops or the run is cancelled.
        bool infinite = options.RepeatCount <= 0;
        for (int repetition = 1; infinite || repetition <= options.RepeatCount; repetition++)
        {
            // A stop with no failure data. Run's cancellation check turns it into Cancelled.
            if (cancellationToken.IsCancellationRequested)
            {
                return new StepOutcome(true);
            }

            CurrentRepetition = repetition;
            StepOutcome pass = PlayPass(macro, null, options, cancellationToken);
            if (pass.ShouldStop)
            {
                return pass;
            }

            // No delay after the last repeat. With RepeatCount 3 and a 500 ms delay, the player
            // waits only after passes 1 and 2.
            bool lastRepeat = !infinite && repetition == options.RepeatCount;
            if (!lastRepeat && options.DelayBetweenRepeatsMs > 0)
            {
                // Waiting on the token's handle lets Stop end the delay early, instead of sleeping
                // through it.
                cancellationToken.WaitHandle.WaitOne(options.DelayBetweenRepeatsMs);
            }
        }

        return StepOutcome.Proceed;
    }

    /// <summary>
    /// Picks exactly one outcome, in this order: cancelled, recovery failed, exception, image
    /// check, IP check, advanced check, macro call, and finally completed. Only the recovery-failed
    /// result carries both the main play's failure data and the recovery error.
    /// </summary>
    private static PlaybackResult BuildResult(
        StepOutcome outcome,
        Exception? failure,
        PlaybackOptions options,
        CancellationToken cancellationToken,
        int attempt,
        string? recoveryError)
    {
        string? recoveryName = options.Recovery?.Name;
        // Cancellation wins even when the last play also failed or threw.
        if (cancellationToken.IsCancellationRequested)
        {
            return new PlaybackResult(
                PlaybackOutcome.Cancelled,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                attempt,
                recoveryName,
                null,
                null,
                null);
        }

        if (recoveryError is not null)
        {
            return new PlaybackResult(
                PlaybackOutcome.RecoveryFailed,
                failure,
                outcome.ImageCheckFailure,
                outcome.ImageCheckReport,
                outcome.IpCheckFailure,
                outcome.IpCheckReport,
                outcome.AdvancedCheckFailure,
                outcome.AdvancedCheckReport,
                outcome.ErrorText,
                attempt,
                recoveryName,
                recoveryError,
                outcome.ErrorDetail,
                outcome.FailedNodeId);
        }

        // An exception in the main play with recovery not configured, exhausted or cancelled is
        // reported alone, without check details.
        if (failure is not null)
        {
            return new PlaybackResult(
                PlaybackOutcome.Failed,
                failure,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                attempt,
                recoveryName,
                null,
                null,
                null);
        }

        if (outcome.ImageCheckFailure is not null)
        {
            return new PlaybackResult(
                PlaybackOutcome.ImageCheckFailed,
                null,
                outcome.ImageCheckFailure,
                outcome.ImageCheckReport,
                null,
                null,
                null,
                null,
                outcome.ErrorText,
                attempt,
                recoveryName,
                null,
                null,
                outcome.FailedNodeId);
        }

        if (outcome.IpCheckFailure is not null)
        {
            return new PlaybackResult(
                PlaybackOutcome.IpCheckFailed,
                null,
                null,
                null,
                outcome.IpCheckFailure,
                outcome.IpCheckReport,
                null,
                null,
                outcome.ErrorText,
                attempt,
                recoveryName,
                null,
                null,
                outcome.FailedNodeId);
        }

        if (outcome.AdvancedCheckFailure is not null)
        {
            return new PlaybackResult(
                PlaybackOutcome.AdvancedCheckFailed,
                null,
                null,
                null,
                null,
                null,
                outcome.AdvancedCheckFailure,
                outcome.AdvancedCheckReport,
                outcome.ErrorText,
                attempt,
                recoveryName,
                null,
                null,
                outcome.FailedNodeId);
        }

        // In the code shown, ErrorDetail is set only by macro-call failures.
        if (outcome.ErrorDetail is not null)
        {
            return new PlaybackResult(
                PlaybackOutcome.MacroCallFailed,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                outcome.ErrorText,
                attempt,
                recoveryName,
                null,
                outcome.ErrorDetail,
                outcome.FailedNodeId);
        }

        // A stop with no failure data attached is reported as Cancelled.
        return new PlaybackResult(
            outcome.ShouldStop ? PlaybackOutcome.Cancelled : PlaybackOutcome.Completed,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            attempt,
            recoveryName,
            null,
            null,
            null);
    }

    /// <summary>
    /// Walks one traversal of the graph. Node delays and event timestamps share a single stopwatch.
    /// A failing node stops the pass; its id is attached to the outcome unless a nested pass
    /// already named the node that failed.
    /// </summary>
    private StepOutcome PlayPass(MacroGraph macro, string? macroName, PlaybackOptions options, CancellationToken cancellationToken)
    {
        // Each pass, nested and recovery passes included, has its own clock starting at zero.
        // Delays inside a called macro are therefore measured from the start of that call.
        Stopwatch clock = Stopwatch.StartNew();
        // Relative mouse motion starts fresh for every pass.
        _sender.ResetMotionState();

        // Time at which the previous node finished: the end of a recording's own duration, or the
        // clock reading after any other node ran.
        double eventCursorMs = 0;

        // If the start node cannot be found, the loop never runs and the pass counts as a success.
        MacroNode? current = macro.Find(macro.Start);
        while (current is not null)
        {
            RecordStep(PlaybackStepKind.NodeEntered, current, null, null, macroName);

            // Example: a recording that started at 1000 ms with DurationMs 2500 leaves the cursor
            // at 3500. A DelayBeforeMs of 200 then schedules this node at 3700 on the pass clock.
            double startMs = eventCursorMs + current.DelayBeforeMs;
            TimerResolution.WaitUntil(clock, startMs, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return new StepOutcome(true);
            }

            (StepOutcome here, string kind) nodeResult;
            // Each handler returns an outcome and an output name, and the output name chooses the
            // outgoing edge. Only the advanced image check can return something other than the
            // default output.
            switch (current)
            {
                case RecordingNode recording:
                    nodeResult = (PlayRecording(recording, clock, startMs, options, cancellationToken), MacroNode.DefaultOutput);
                    break;

                case ImageCheckNode imageCheckNode:
                    nodeResult = (PlayImageCheck(imageCheckNode.Check, cancellationToken), MacroNode.DefaultOutput);
                    break;

                case IpCheckNode ipCheckNode:
                    nodeResult = (PlayIpCheck(ipCheckNode, macroName, options, cancellationToken), MacroNode.DefaultOutput);
                    break;

                case AdvancedImageCheckNode advanced:
                    nodeResult = PlayAdvancedImageCheck(advanced.Check, cancellationToken);
                    break;

                case MacroCallNode callNode:
                    nodeResult = (PlayMacroCall(callNode, options, cancellationToken), MacroNode.DefaultOutput);
                    break;

                // Node types with no handler do nothing and follow the default output.
                default:
                    nodeResult = (StepOutcome.Proceed, MacroNode.DefaultOutput);
                    break;
            }
            (StepOutcome here, string kind) = nodeResult;

            // After a recording, the cursor moves to the recording's scheduled end rather than the
            // current clock reading. After any other node, it moves to the real time that node
            // finished, so a slow check shifts the nodes that follow it.
            eventCursorMs = current is RecordingNode ran ? startMs + ran.DurationMs : clock.Elapsed.TotalMilliseconds;

            if (here.ShouldStop)
            {
                // Stops with no failure data, such as cancellation, pass through unchanged. A
                // failure already stamped by a nested pass keeps the innermost node's id. For
                // example, call node X runs a macro whose image check Y fails; the result names Y,
                // not X.
                if (!here.HasFailureEvent || here.FailedNodeId is not null)
                {
                    return here;
                }

                return here with { FailedNodeId = current.Id };
            }

            // A null result means no edge leaves on this output, which ends the pass as a success
            // once the step below is reported.
            MacroNode? next = macro.Follow(current, kind);
            RecordStep(PlaybackStepKind.OutputTaken, current, kind, next?.Id, macroName);
            current = next;
        }
        return StepOutcome.Proceed;
    }

    /// <summary>
    /// Event times are offsets from origin, the node's scheduled start on the pass clock. For
    /// example, origin 3700 and TimeMs 150 fire at 3850.
    /// </summary>
    private StepOutcome PlayRecording(RecordingNode node, Stopwatch clock, double origin, PlaybackOptions options, CancellationToken cancellationToken)
    {
        // In absolute mode, button and wheel events first move the pointer to their recorded
        // coordinates. A click then lands where it was recorded even if no move event came before
        // it.
        bool absoluteMouse = node.MouseMode == MouseCaptureMode.Absolute;

        foreach (MacroEvent macroEvent in node.Events)
        {
            TimerResolution.WaitUntil(clock, origin + macroEvent.TimeMs, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return new StepOutcome(true);
            }

            // Event types not listed here are skipped without any effect.
            switch (macroEvent)
            {
                case KeyboardEvent keyboardEvent:
                    _sender.SendKeyboardEvent(keyboardEvent, options.UseScanCodes);
                    break;

                case MouseMoveAbsoluteEvent moveEvent:
                    _sender.SendMouseMoveAbsolute(moveEvent.X, moveEvent.Y);
                    break;

                case RawMouseReportEvent rawReportEvent:
                    _sender.SendRawMouseReport(rawReportEvent);
                    break;

                case MouseButtonEvent buttonEvent:
                    if (absoluteMouse)
                    {
                        _sender.SendMouseMoveAbsolute(buttonEvent.X, buttonEvent.Y);
                    }
                    _sender.SendMouseButton(buttonEvent.Button, buttonEvent.IsButtonUp);
                    break;

                case MouseWheelEvent wheelEvent:
                    if (absoluteMouse)
                    {
                        _sender.SendMouseMoveAbsolute(wheelEvent.X, wheelEvent.Y);
                    }
                    _sender.SendMouseWheel(wheelEvent.Delta, wheelEvent.IsHorizontal);
                    break;
            }
        }

        return StepOutcome.Proceed;
    }

    /// <summary>
    /// Captures the region and compares it against the template.
    /// </summary>
    private StepOutcome PlayImageCheck(ImageCheckEvent check, CancellationToken cancellationToken)
    {
        // Shown to the interface while the image check runs, and cleared in the finally block even
        // if the runner throws. An exception continues up to Run and counts as a failed play.
        _currentWaitDescription = check.ExpectPresent
            ? $"Checking {check.Width}×{check.Height} image at {check.X},{check.Y}…"
            : $"Expecting no image in {check.Width}×{check.Height} region at {check.X},{check.Y}…";
        ImageCheckReport report;
        try
        {
            report = ImageCheckRunner.Run(check, cancellationToken);
        }
        finally
        {
            _currentWaitDescription = null;
        }

        // Cancellation takes priority over the report, so a check cut short is never reported as a
        // failure.
        if (cancellationToken.IsCancellationRequested)
        {
            return new StepOutcome(true);
        }

        // The failing check and its report travel in the outcome. PlayPass adds the node id, and
        // the check and report later go into the result or the recovery error text.
        return report.Success
            ? StepOutcome.Proceed
            : new StepOutcome(true, check, report);
    }

    /// <summary>
    /// Runs an IP-state check through the host's <see cref="PlaybackOptions.Ip"/> control. Without
    /// a control the check fails. A failed check stops the run unless the node continues on failure.
    /// </summary>
    private StepOutcome PlayIpCheck(IpCheckNode node, string? macroName, PlaybackOptions options, CancellationToken cancellationToken)
    {
        IpCheckEvent check = node.Check;
        _currentWaitDescription = check.UseTimeout
            ? $"Checking IP (timeout {check.TimeoutMs} ms)…"
            : "Checking IP…";

        IpCheckReport report;
        try
        {
            IpControl? control = options.Ip;
            // With no control configured, the check gets a failed report carrying a fixed message,
            // so the event below still fires and the node fails unless it continues on failure.
            report = control is not null
                ? IpCheckRunner.Run(check, control, cancellationToken)
                : new IpCheckReport(false, null, null, null, null, 0d, "No IP control is configured for playback.", null, 0, null);
        }
        finally
        {
            _currentWaitDescription = null;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return new StepOutcome(true);
        }

        // Fires for pass and fail, before the ContinueOnFailure check below decides whether the
        // run stops.
        Action<IpCheckOutcome>? observer = IpCheckFinished;
        if (observer is not null)
        {
            try
            {
                observer(new IpCheckOutcome(node.Id, macroName, report, DateTimeOffset.Now));
            }
            catch (Exception)
            {
                // An observer throwing must never derail playback.
            }
        }

        // When ContinueOnFailure is set, a failed check records nothing in the outcome. The
        // failure is visible only through IpCheckFinished.
        return report.Success || check.ContinueOnFailure
            ? StepOutcome.Proceed
            : new StepOutcome(true, IpCheckFailure: check, IpCheckReport: report);
    }

    /// <summary>
    /// Branch A follows the image-check output and branch B follows the alternate output. Any other
    /// branch stops the run with the check and its report attached.
    /// </summary>
    private (StepOutcome result, string branch) PlayAdvancedImageCheck(AdvancedImageCheckEvent check, CancellationToken cancellationToken)
    {
        _currentWaitDescription =
            $"Comparing two images: {check.BranchA.Width}×{check.BranchA.Height} at {check.BranchA.X},{check.BranchA.Y} / " +
            $"{check.BranchB.Width}×{check.BranchB.Height} at {check.BranchB.X},{check.BranchB.Y}…";
        AdvancedImageCheckReport report;
        try
        {
            report = AdvancedImageCheckRunner.Run(check, cancellationToken);
        }
        finally
        {
            _currentWaitDescription = null;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            // The output name here is never followed, because the stop flag ends the pass first.
            return (new StepOutcome(true), MacroEvent.KindImageCheck);
        }

        switch (report.Branch)
        {
            case AdvancedCheckBranch.A:
                return (StepOutcome.Proceed, MacroEvent.KindImageCheck);
            case AdvancedCheckBranch.B:
                return (StepOutcome.Proceed, MacroEvent.KindImageCheckAlt);
            default:
                return (new StepOutcome(true, AdvancedCheckFailure: check, AdvancedCheckReport: report), MacroEvent.KindImageCheck);
        }
    }

    /// <summary>
    /// Runs another macro as a call, on this same thread. Relative mouse motion is reset once the
    /// callee finishes (see <see cref="InputSender.ResetMotionState"/>).
    /// </summary>
    private StepOutcome PlayMacroCall(MacroCallNode node, PlaybackOptions options, CancellationToken cancellationToken)
    {
        SecondaryMacroResolver? resolver = options.SecondaryMacros;
        if (resolver is null)
        {
            // No resolver wired up at all — fail clearly rather than silently skipping the node.
            return new StepOutcome(
                true,
                ErrorText: string.IsNullOrWhiteSpace(node.MacroPath) ? null : System.IO.Path.GetFileName(node.MacroPath.Trim()),
                ErrorDetail: "This player has no way to resolve nested macros.");
        }

        // End is called only for a Begin whose entry has no error. An entry with an error returns
        // before the try block.
        SecondaryMacroEntry entry = resolver.Begin(node.MacroPath);
        if (entry.Error is not null)
        {
            return new StepOutcome(true, ErrorText: entry.Name, ErrorDetail: entry.Error);
        }

        try
        {
            // The callee plays as one pass on its own clock and reports steps under its entry
            // name. CurrentRepetition stays as the caller's value.
            StepOutcome inner = PlayPass(entry.Macro!, entry.Name, options, cancellationToken);
            // A stopping callee passes its failure up. ErrorText keeps the callee's own text if it
            // has one and otherwise becomes the callee's name, and the inner FailedNodeId is kept.
            return !inner.ShouldStop
                ? StepOutcome.Proceed
                : inner with { ErrorText = inner.ErrorText ?? entry.Name };
        }
        finally
        {
            resolver.End();
            // Stops the caller's later relative moves from continuing the callee's motion state.
            _sender.ResetMotionState();
        }
    }

    private void RecordStep(PlaybackStepKind kind, MacroNode node, string? output, string? nextNodeId, string? macroName)
    {
        string title = node.Title;
        if (kind == PlaybackStepKind.NodeEntered)
        {
            // Example: macroName "Setup" and node title "Wait" give "Setup › Wait". Top-level
            // passes pass null and show only the title.
            _currentNodeTitle = macroName is null ? title : $"{macroName} › {title}";
        }

        Action<PlaybackStep>? observer = StepReached;
        if (observer is null)
        {
            return;
        }

        try
        {
            observer(new PlaybackStep(kind, node.Id, title, output, nextNodeId, macroName, CurrentRepetition));
        }
        catch (Exception)
        {
            // An observer throwing must never derail playback.
        }
    }

    /// <summary>
    /// Describes why a recovery macro stopped, for the result of the main run.
    /// </summary>
    private static string DescribeResult(StepOutcome outcome)
    {
        // Checks are tried in the same order as in BuildResult, and the first failure found
        // becomes the text.
        ImageCheckEvent? failedCheck = outcome.ImageCheckFailure;
        if (failedCheck is not null)
        {
            ImageCheckReport? report = outcome.ImageCheckReport;
            // BestSimilarity is scaled by 100 and rounded to a whole number: 0.873 becomes "87". A
            // report error replaces this text when one is present.
            string pct = ((report?.BestSimilarity ?? 0d) * 100d).ToString("F0", System.Globalization.CultureInfo.CurrentCulture);
            string best = report?.Error ?? "best match " + pct + "%";
            return $"Recovery image check failed ({failedCheck.Width}×{failedCheck.Height} at {failedCheck.X},{failedCheck.Y}) — {best}.";
        }

        if (outcome.IpCheckFailure is not null)
        {
            // Uses the report's Error, then its Reason, then its Code, then a fixed fallback.
            return $"Recovery IP check failed — {outcome.IpCheckReport?.Error ?? outcome.IpCheckReport?.Reason ?? outcome.IpCheckReport?.Code ?? "no detail"}.";
        }

        if (outcome.AdvancedCheckFailure is not null)
        {
            return $"Recovery advanced image check failed — {outcome.AdvancedCheckReport?.Error ?? "no detail"}.";
        }

        if (outcome.ErrorDetail is not null)
        {
            return $"Recovery macro call failed: {outcome.ErrorText} — {outcome.ErrorDetail}.";
        }

        // Reached when the recovery pass stopped without any failure data.
        return "Recovery macro did not finish.";
    }

    /// <summary>
    /// Calling it again does nothing. After disposal, Start throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        try
        {
            _cancellation?.Cancel();
            // The wait is bounded, so Dispose can return while the playback thread is still
            // finishing. Waiting on a task that was cancelled before it started throws
            // AggregateException, which is caught below.
            _task?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
            // The task observing cancellation is expected; nothing to do with it.
        }
        finally
        {
            _cancellation?.Dispose();
            _cancellation = null;
        }
    }

    /// <summary>
    /// The result of one node or pass. ShouldStop ends the pass. At most one kind of failure data
    /// is filled in by the handlers, and PlayPass fills FailedNodeId.
    /// </summary>
    private readonly record struct StepOutcome(
        bool ShouldStop,
        ImageCheckEvent? ImageCheckFailure = null,
        ImageCheckReport? ImageCheckReport = null,
        IpCheckEvent? IpCheckFailure = null,
        IpCheckReport? IpCheckReport = null,
        AdvancedImageCheckEvent? AdvancedCheckFailure = null,
        AdvancedImageCheckReport? AdvancedCheckReport = null,
        string? ErrorText = null,
        string? ErrorDetail = null,
        string? FailedNodeId = null)
    {
        /// <summary>
        /// A fresh value each time, with no failure data.
        /// </summary>
        public static StepOutcome Proceed => new(false);

        /// <summary>
        /// Separates a real failure from a plain stop such as cancellation. PlayPass stamps a node
        /// id only when this is true.
        /// </summary>
        public bool HasFailureEvent =>
            ImageCheckFailure is not null || IpCheckFailure is not null || AdvancedCheckFailure is not null || ErrorDetail is not null;
    }
}
