using System.Diagnostics;
using RawInputMacro.Core;
using RawInputMacro.Playback;

namespace RawInputMacro.Tests.Playback;

/// <summary>
/// MacroPlayer's rules on graphs whose nodes send no input: empty recordings and macro calls.
/// </summary>
public sealed class PlayerTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "player-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    internal static MacroGraph Chain(params MacroNode[] nodes)
    {
        var graph = new MacroGraph();
        foreach (MacroNode node in nodes) graph.InsertAfter(null, node);
        return graph;
    }

    internal static PlaybackResult Play(MacroGraph graph, PlaybackOptions options, List<PlaybackStep>? steps = null,
        Action<MacroPlayer, PlaybackStep>? onStep = null, Action<MacroPlayer>? afterStart = null)
    {
        using var player = new MacroPlayer();
        var finished = new TaskCompletionSource<PlaybackResult>();
        player.Finished += result => finished.TrySetResult(result);
        player.StepReached += step => { steps?.Add(step); onStep?.Invoke(player, step); };
        player.Start(graph, options);
        afterStart?.Invoke(player);
        Assert.True(finished.Task.Wait(TimeSpan.FromSeconds(20)), "Finished was not raised");
        Assert.False(player.IsPlaying);
        return finished.Task.Result;
    }

    [Fact]
    public void Repeats_the_graph_with_the_delay_between_repeats_only()
    {
        var clock = Stopwatch.StartNew();
        var entered = new List<(int Repetition, long At)>();
        PlaybackResult result = Play(Chain(new RecordingNode()), new PlaybackOptions(3, 300, false),
            onStep: (player, step) => { if (step.Kind == PlaybackStepKind.NodeEntered) entered.Add((step.Repetition, clock.ElapsedMilliseconds)); });
        long end = clock.ElapsedMilliseconds;

        Assert.Equal(PlaybackOutcome.Completed, result.Outcome);
        Assert.Equal(new[] { 1, 2, 3 }, entered.Select(e => e.Repetition));
        Assert.InRange(entered[1].At - entered[0].At, 300, 599);
        Assert.InRange(entered[2].At - entered[1].At, 300, 599);
        Assert.InRange(end - entered[2].At, 0, 299);
    }

    [Fact]
    public void Recovery_runs_its_attempts_then_reports_the_failure_and_unlimited_goes_on_until_stopped()
    {
        var failing = Chain(new MacroCallNode { MacroPath = "missing.json" });
        var resolver = new SecondaryMacroResolver(folder, null);
        var steps = new List<PlaybackStep>();
        PlaybackResult limited = Play(failing, new PlaybackOptions(1, 0, false, null, resolver, new RecoveryPlan(Chain(new RecordingNode()), "Fix", 2)), steps);

        Assert.Equal(PlaybackOutcome.MacroCallFailed, limited.Outcome);
        Assert.Equal(2, limited.RecoveryAttempts);
        Assert.Equal(2, steps.Count(s => s.MacroName == "Fix" && s.Kind == PlaybackStepKind.NodeEntered));
        Assert.Contains("missing.json", limited.MacroCallError);

        int recoveries = 0;
        PlaybackResult unlimited = Play(failing, new PlaybackOptions(1, 0, false, null, resolver, new RecoveryPlan(Chain(new RecordingNode()), "Fix", 0)),
            onStep: (player, step) => { if (step.MacroName == "Fix" && step.Kind == PlaybackStepKind.NodeEntered && ++recoveries == 5) player.Stop(); });

        Assert.Equal(PlaybackOutcome.Cancelled, unlimited.Outcome);
        Assert.Equal(5, unlimited.RecoveryAttempts);
    }

    [Fact]
    public void A_macro_call_plays_the_file_and_a_macro_calling_itself_fails()
    {
        Chain(new RecordingNode { Label = "inner" }).Save(Path.Combine(folder, "sub.json"));
        Chain(new MacroCallNode { MacroPath = "loop.json" }).Save(Path.Combine(folder, "loop.json"));
        var steps = new List<PlaybackStep>();

        PlaybackResult called = Play(Chain(new MacroCallNode { MacroPath = "sub.json" }),
            new PlaybackOptions(1, 0, false, null, new SecondaryMacroResolver(folder, null)), steps);
        PlaybackResult looping = Play(Chain(new MacroCallNode { MacroPath = "loop.json" }),
            new PlaybackOptions(1, 0, false, null, new SecondaryMacroResolver(folder, null)));

        Assert.Equal(PlaybackOutcome.Completed, called.Outcome);
        Assert.Contains(steps, s => s.MacroName == "sub" && s.Title == "inner");
        Assert.Equal(PlaybackOutcome.MacroCallFailed, looping.Outcome);
        Assert.Equal(Localization.UiStrings.MacroRecursion(), looping.MacroCallError);
    }

    [Fact]
    public void Stop_cuts_the_delay_between_repeats_short_and_reports_cancelled()
    {
        var clock = Stopwatch.StartNew();
        PlaybackResult result = Play(Chain(new RecordingNode()), new PlaybackOptions(0, 10000, false),
            onStep: (player, step) => { if (step.Kind == PlaybackStepKind.OutputTaken) player.Stop(); });

        Assert.Equal(PlaybackOutcome.Cancelled, result.Outcome);
        Assert.InRange(clock.ElapsedMilliseconds, 0, 5000);
        // A Stop before the playback thread has begun still ends the run (a few tries, as it is a race).
        for (int i = 0; i < 5; i++)
            Assert.Equal(PlaybackOutcome.Cancelled, Play(Chain(new RecordingNode()), new PlaybackOptions(0, 10000, false), afterStart: player => player.Stop()).Outcome);
    }
}
