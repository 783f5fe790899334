using RawInputMacro.Capture;
using RawInputMacro.Core;
using RawInputMacro.Playback;

namespace RawInputMacro.Tests.Playback;

/// <summary>
/// Image checks against the real (Xvfb) screen: a borderless window shows a pattern the test draws
/// near the screen's bottom-right corner, and the checks look at that spot.
/// </summary>
public sealed class ImageCheckTests : IDisposable
{
    private readonly Bitmap shown = Pattern(Color.Red, Color.Blue);
    private readonly Bitmap other = Pattern(Color.Green, Color.Yellow);
    // The shown pattern with another bar: 450 of its 2400 pixels differ.
    private readonly Bitmap near = Pattern(Color.Red, Color.Yellow);
    private readonly Form window;
    private readonly Rectangle zone;

    public ImageCheckTests()
    {
        Rectangle screen = Screen.PrimaryScreen!.Bounds;
        zone = new Rectangle(screen.Right - 120, screen.Bottom - 100, shown.Width, shown.Height);
        window = new Form
        {
            FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, ShowInTaskbar = false,
            TopMost = true, Location = zone.Location, ClientSize = zone.Size, BackgroundImage = shown,
        };
        window.Show();
        for (int i = 0; i < 10; i++)
        {
            Application.DoEvents();
            Thread.Sleep(30);
        }
    }

    public void Dispose()
    {
        window.Dispose();
        shown.Dispose();
        other.Dispose();
        near.Dispose();
    }

    private static Bitmap Pattern(Color back, Color fore)
    {
        var bitmap = new Bitmap(60, 40);
        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.Clear(back);
        using var brush = new SolidBrush(fore);
        graphics.FillRectangle(brush, 10, 10, 30, 15);
        return bitmap;
    }

    private ImageCheckEvent Check(Bitmap reference, bool expectPresent = true, int timeoutMs = 0) => new()
    {
        X = zone.X, Y = zone.Y, Width = zone.Width, Height = zone.Height, ImagePngBase64 = ScreenCapture.ToPngBase64(reference),
        ExpectPresent = expectPresent, TimeoutMs = timeoutMs, PollIntervalMs = 100,
    };

    private ImageZoneProbe Zone(Bitmap reference) => Check(reference).ToProbe();

    [Fact]
    public void A_played_check_passes_on_a_match_and_fails_at_its_timeout_with_the_best_similarity()
    {
        var missing = new ImageCheckNode { Check = Check(near, timeoutMs: 400) };
        MacroGraph graph = PlayerTests.Chain(new ImageCheckNode { Check = Check(shown) }, missing);

        PlaybackResult result = PlayerTests.Play(graph, new PlaybackOptions(1, 0, false));

        Assert.Equal(PlaybackOutcome.ImageCheckFailed, result.Outcome);
        Assert.Equal(missing.Id, result.FailedNodeId);
        ImageCheckReport report = result.CheckReport!.Value;
        Assert.False(report.Success);
        Assert.InRange(report.WaitedMs, 400, 5000);
        Assert.Equal(1950d / 2400d, report.BestSimilarity, 3);
    }

    [Fact]
    public void An_absent_check_passes_while_another_image_is_shown_and_fails_on_the_shown_one()
    {
        Assert.True(ImageCheckRunner.Run(Check(other, expectPresent: false), CancellationToken.None).Success);

        ImageCheckReport present = ImageCheckRunner.Run(Check(shown, expectPresent: false), CancellationToken.None);
        Assert.False(present.Success);
        Assert.Equal(1d, present.BestSimilarity);
    }

    [Fact]
    public void An_unreadable_reference_fails_with_its_reason()
    {
        ImageCheckEvent check = Check(shown);
        check.ImagePngBase64 = "bm90IGEgcG5n";

        ImageCheckReport report = ImageCheckRunner.Run(check, CancellationToken.None);

        Assert.False(report.Success);
        Assert.Equal(Localization.UiStrings.ReferenceImageUnreadable(), report.Error);
    }

    [Theory]
    [InlineData(true, MacroEvent.KindImageCheck, "after A")]
    [InlineData(false, MacroEvent.KindImageCheckAlt, "after B")]
    public void The_advanced_check_follows_the_branch_of_the_zone_that_matches(bool zoneAShown, string port, string next)
    {
        var advanced = new AdvancedImageCheckNode();
        advanced.Check.BranchA = Zone(zoneAShown ? shown : other);
        advanced.Check.BranchB = Zone(shown);
        MacroGraph graph = PlayerTests.Chain(advanced, new RecordingNode { Label = "after A" });
        graph.Link(advanced.Id, MacroEvent.KindImageCheckAlt, graph.Add(new RecordingNode { Label = "after B" }));
        var steps = new List<PlaybackStep>();

        PlaybackResult result = PlayerTests.Play(graph, new PlaybackOptions(1, 0, false), steps);

        Assert.Equal(PlaybackOutcome.Completed, result.Outcome);
        Assert.Contains(steps, s => s.Kind == PlaybackStepKind.OutputTaken && s.NodeId == advanced.Id && s.Port == port);
        Assert.Equal(next, steps.Last(s => s.Kind == PlaybackStepKind.NodeEntered).Title);
    }
}
