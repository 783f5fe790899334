using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Localization;
using RawInputMacro.Core;
using RawInputMacro.Playback;
using RawInputMacro.Recording;
using RawInputMacro.Tests.Playback;
using RawInputMacro.UI;

namespace RawInputMacro.Tests.Input;

/// <summary>The stand-in's input file and log are process-wide, so these tests run alone.</summary>
[CollectionDefinition(nameof(User32StandIn), DisableParallelization = true)]
public sealed class User32StandIn
{
}

/// <summary>
/// Recording, playback and hotkeys on the user32 stand-in (stubs/user32): scripted input goes to
/// the recorder's hooks, and what SendInput receives is read back from the stand-in's log.
/// </summary>
[Collection(nameof(User32StandIn))]
public sealed class InputTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "input-" + Guid.NewGuid().ToString("N"))).FullName;
    private string Script => Path.Combine(folder, "input.txt");
    private string Log => Path.Combine(folder, "sent.log");

    public InputTests()
    {
        Environment.SetEnvironmentVariable("MIMIC_USER32_INPUT", Script);
        Environment.SetEnvironmentVariable("MIMIC_USER32_LOG", Log);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("MIMIC_USER32_INPUT", null);
        Environment.SetEnvironmentVariable("MIMIC_USER32_LOG", null);
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void The_window_records_scripted_input_into_a_node_without_the_F6_and_F7_hotkeys()
    {
        File.WriteAllText(Script, "50 key down 0x41 30\n70 key up 0x41 30\n90 key down 117 64\n100 key up 117 64\n"
            + "110 key down 118 65\n120 key up 118 65\n150 move 10 20\n170 button left down 10 20\n190 button left up 10 20\n210 wheel -120 10 20\n");
        using MainForm form = ShownForm();

        Call(form, "ToggleRecording");
        Pump(500);
        Call(form, "ToggleRecording");

        var node = Assert.IsType<RecordingNode>(Assert.Single(((MacroEditor)Field(form, "Editor")).Macro.Nodes));
        Assert.Equal(new[] { "key 65 down", "key 65 up", "move 10 20", "button Left down 10 20", "button Left up 10 20", "wheel -120 10 20" },
            node.Events.Select(Describe));
        Assert.InRange(node.Events[0].TimeMs, 49, 200);
        Assert.InRange(node.Events[5].TimeMs - node.Events[0].TimeMs, 150, 260);
        Assert.InRange(node.DurationMs, 450, 2000);
    }

    [Fact]
    public void An_armed_target_puts_the_recording_before_its_node_and_Replace_keeps_the_node_in_place()
    {
        var graph = new MacroGraph();
        string anchor = graph.Add(new RecordingNode { Label = "A" });
        using MainForm form = ShownForm();
        Call(form, "LoadMacroGraph", graph);
        var editor = (MacroEditor)Field(form, "Editor");
        void RecordInto(RecordingTarget target, string script)
        {
            File.WriteAllText(Script, script);
            Call(form, "StartRecording", target, null!);
            Call(form, "ToggleRecording");
            Pump(300);
            Call(form, "ToggleRecording");
        }

        RecordInto(RecordingTarget.Before(anchor), "50 key down 0x41 30\n");
        MacroNode added = editor.Macro.MainPath()[0];
        RecordInto(RecordingTarget.Replace(added.Id), "50 key down 0x42 48\n60 key up 0x42 48\n");

        Assert.Equal(new[] { added.Id, anchor }, editor.Macro.MainPath().Select(node => node.Id));
        var replaced = Assert.IsType<RecordingNode>(editor.Macro.Find(added.Id));
        Assert.Equal(added.Title, replaced.Title);
        Assert.Equal(new[] { "key 66 down", "key 66 up" }, replaced.Events.Select(Describe));
    }

    [Fact]
    public void The_window_plays_a_recording_back_as_the_same_input_in_order_and_in_time()
    {
        var graph = new MacroGraph();
        graph.Add(new RecordingNode
        {
            Label = "R", DurationMs = 150, MouseMode = MouseCaptureMode.Absolute,
            Events =
            {
                new KeyboardEvent { VirtualKey = 65, ScanCode = 30, TimeMs = 10 },
                new MouseMoveAbsoluteEvent { X = 10, Y = 20, TimeMs = 30 },
                new MouseButtonEvent { Button = MouseButtons.Left, X = 10, Y = 20, TimeMs = 50 },
                new MouseButtonEvent { Button = MouseButtons.Left, IsButtonUp = true, X = 10, Y = 20, TimeMs = 70 },
                new MouseWheelEvent { Delta = -120, X = 10, Y = 20, TimeMs = 90 },
                new KeyboardEvent { VirtualKey = 65, ScanCode = 30, IsKeyUp = true, TimeMs = 120 },
            },
        });
        using MainForm form = ShownForm();
        Call(form, "LoadMacroGraph", graph);
        ((UserSettings)Field(form, "Settings")).RecoveryMacroPath = string.Empty;

        Call(form, "TogglePlayback");
        var player = (MacroPlayer)Field(form, "macroPlayer");
        PumpUntil(() => !player.IsPlaying && ((ToolStripStatusLabel)Field(form, "statusLabel")).Text.StartsWith(UiStrings.PlaybackCompleted()));

        var sent = ReadLog();
        Assert.Equal(new[] { "key 65 30 0x0", "mouse 0xc001", "mouse 0xc001", "mouse 0x2", "mouse 0xc001", "mouse 0x4", "mouse 0xc001", "mouse -120 0x800", "key 65 30 0x2" },
            sent.Select(line => line.Input));
        Rectangle desktop = SystemInformation.VirtualScreen;
        string[] move = sent[1].Fields;
        Assert.InRange(int.Parse(move[2]) * (desktop.Width - 1) / 65535.0 + desktop.Left, 9.5, 10.5);
        Assert.InRange(int.Parse(move[3]) * (desktop.Height - 1) / 65535.0 + desktop.Top, 19.5, 20.5);
        Assert.InRange(sent[8].Ms - sent[0].Ms, 105, 180);
    }

    [Fact]
    public void The_scan_code_option_sends_keys_by_scan_code_alone()
    {
        var node = new RecordingNode { Events = { new KeyboardEvent { VirtualKey = 65, ScanCode = 30, IsExtended = true }, new KeyboardEvent { VirtualKey = 65, ScanCode = 30, IsExtended = true, IsKeyUp = true } } };

        PlayerTests.Play(PlayerTests.Chain(node), new PlaybackOptions(1, 0, true));

        Assert.Equal(new[] { "key 0 30 0x9", "key 0 30 0xb" }, ReadLog().Select(line => line.Input));
    }

    [Fact]
    public void Stopping_a_playback_lets_go_of_the_keys_and_buttons_it_holds()
    {
        var node = new RecordingNode
        {
            Events =
            {
                new KeyboardEvent { VirtualKey = 16, ScanCode = 42 },
                new MouseButtonEvent { Button = MouseButtons.Right, TimeMs = 1 },
                new KeyboardEvent { VirtualKey = 16, ScanCode = 42, IsKeyUp = true, TimeMs = 10000 },
            },
            DurationMs = 10000,
        };

        PlaybackResult result = PlayerTests.Play(PlayerTests.Chain(node), new PlaybackOptions(1, 0, false),
            afterStart: player => { Thread.Sleep(300); player.Stop(); });

        Assert.Equal(PlaybackOutcome.Cancelled, result.Outcome);
        Assert.Equal(new[] { "key 16 42 0x0", "mouse 0xc001", "mouse 0x8", "key 16 42 0x2", "mouse 0x10" }, ReadLog().Select(line => line.Input));
    }

    [Fact]
    public void Hotkeys_that_Windows_refuses_are_named_in_the_status_line()
    {
        using MainForm form = ShownForm();

        string status = ((ToolStripStatusLabel)Field(form, "statusLabel")).Text;

        Assert.Equal(UiStrings.eD() + UiStrings.eC() + UiStrings.ed() + UiStrings.ec() + UiStrings.eE(), status);
    }

    [Fact]
    public void A_refused_raw_input_registration_fails_the_start_and_leaves_nothing_recording()
    {
        File.WriteAllText(Script, "50 key down 0x41 30\n");
        using var recorder = new MacroRecorder { MouseMode = MouseCaptureMode.RawRelative };

        Assert.Throws<Win32Exception>(recorder.Start);
        Pump(200);

        Assert.False(recorder.IsRecording);
        Assert.Equal(0, recorder.EventCount);
    }

    [Fact]
    public void A_take_whose_moves_keep_the_pointer_in_place_looks_like_a_grabbed_cursor()
    {
        static RecordedSequence Moves(MouseCaptureMode mode, Func<int, int> x) => new(
            Enumerable.Range(0, 12).Select(i => (MacroEvent)new MouseMoveAbsoluteEvent { X = x(i), Y = 5 }).ToList(), mode, 1000);

        Assert.True(MacroDiagnostics.LooksLikeGrabbedCursor(Moves(MouseCaptureMode.Absolute, i => i < 4 ? i : 4), out double held));
        Assert.Equal(7 / 11.0, held, 3);
        Assert.False(MacroDiagnostics.LooksLikeGrabbedCursor(Moves(MouseCaptureMode.Absolute, i => i), out double moving));
        Assert.Equal(0, moving);
        Assert.False(MacroDiagnostics.LooksLikeGrabbedCursor(Moves(MouseCaptureMode.RawRelative, i => 4), out _));
    }

    private static string Describe(MacroEvent macroEvent) => macroEvent switch
    {
        KeyboardEvent key => $"key {key.VirtualKey} {(key.IsKeyUp ? "up" : "down")}",
        MouseMoveAbsoluteEvent move => $"move {move.X} {move.Y}",
        MouseButtonEvent button => $"button {button.Button} {(button.IsButtonUp ? "up" : "down")} {button.X} {button.Y}",
        MouseWheelEvent wheel => $"wheel {wheel.Delta} {wheel.X} {wheel.Y}",
        _ => macroEvent.GetType().Name,
    };

    /// <summary>Log lines as "key vk scan flags" or "mouse [data] flags" (moves and clicks without their numbers).</summary>
    private List<(double Ms, string Input, string[] Fields)> ReadLog() => File.ReadAllLines(Log).Select(line =>
    {
        string[] fields = line.Split(' ');
        string input = fields[1] == "key" ? string.Join(" ", fields.Skip(1))
            : fields[4] == "0" ? "mouse " + fields[5] : "mouse " + fields[4] + " " + fields[5];
        return (double.Parse(fields[0], CultureInfo.InvariantCulture), input, fields);
    }).ToList();

    private static MainForm ShownForm()
    {
        var form = new MainForm();
        form.Show();
        Pump(200);
        return form;
    }

    private static void Pump(int ms)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static void PumpUntil(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.ElapsedMilliseconds < 10000, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static object Field(MainForm form, string name)
        => typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    private static void Call(MainForm form, string name, params object[] args)
        => typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args);
}
