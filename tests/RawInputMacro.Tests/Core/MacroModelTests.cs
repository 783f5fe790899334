/*
 * Exercises the macro model as the main window uses it: saving and loading MacroGraph files,
 * MacroEditor's undo and redo history and its lock, the graph's insert, link, unlink and remove
 * rules, and resolving sub-macro files through SecondaryMacroResolver. Each test gets its own
 * temporary folder for the files it writes, deleted with its contents in Dispose.
 */
using RawInputMacro.Core;

namespace RawInputMacro.Tests.Core;

/// <summary>
/// The macro model as the main window uses it: the file, the editor's history and the graph edits.
/// </summary>
public sealed class MacroModelTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>
    /// Inserting after null each time leaves the nodes on the main path in argument order.
    /// </summary>
    private static MacroGraph Chain(params MacroNode[] nodes)
    {
        var graph = new MacroGraph();
        foreach (MacroNode node in nodes) graph.InsertAfter(null, node);
        return graph;
    }

    [Fact]
    public void A_saved_macro_loads_back_with_every_node_and_event_kind()
    {
        // One node carrying every event kind, with values off their defaults, so a field lost in
        // saving would show.
        var recording = new RecordingNode
        {
            Label = "Login", DurationMs = 1234.5, MouseMode = MouseCaptureMode.RawRelative, DelayBeforeMs = 40,
            Position = new NodePosition(10, 20),
            Events =
            {
                new KeyboardEvent { VirtualKey = 65, ScanCode = 30, IsKeyUp = true, TimeMs = 1.5 },
                new MouseMoveAbsoluteEvent { X = 5, Y = 6, TimeMs = 2 },
                new MouseButtonEvent { X = 5, Y = 6, Button = MouseButtons.Right, IsButtonUp = true },
                new MouseWheelEvent { X = 1, Y = 2, Delta = -120, IsHorizontal = true },
                new RawMouseReportEvent { DeltaX = -3, DeltaY = 4, ButtonFlags = 1, ButtonData = 7 },
            },
        };
        var advanced = new AdvancedImageCheckNode { Check = { BranchB = { X = 7, ImagePngBase64 = "AAAA", Threshold = 0.8, ChannelTolerance = 9 } } };
        var graph = Chain(recording, new ImageCheckNode { Check = { Width = 3, ExpectPresent = false, Label = "Ok" } },
            advanced, new IpCheckNode { Check = { ConfigFolder = "EU", ContinueOnFailure = true } });
        // The advanced check's branch macro is kept by the graph, not by the node, so it is saved
        // and checked separately.
        graph.SetBranchMacro(advanced, "other.json");
        string path = Path.Combine(folder, "m.json");

        graph.Save(path);
        MacroGraph loaded = MacroGraph.Load(path);

        Assert.Equal(graph.Start, loaded.Start);
        Assert.Equal(new[] { typeof(RecordingNode), typeof(ImageCheckNode), typeof(AdvancedImageCheckNode), typeof(IpCheckNode) },
            loaded.MainPath().Select(node => node.GetType()));
        var events = ((RecordingNode)loaded.Nodes[0]).Events;
        Assert.Equal(recording.Events.Select(e => e.GetType()), events.Select(e => e.GetType()));
        Assert.Equal(MouseButtons.Right, ((MouseButtonEvent)events[2]).Button);
        Assert.Equal(-120, ((MouseWheelEvent)events[3]).Delta);
        Assert.Equal(new NodePosition(10, 20), loaded.Nodes[0].Position);
        Assert.Equal("other.json", loaded.BranchMacro((AdvancedImageCheckNode)loaded.Find(advanced.Id)!)!.MacroPath);
        // Saving the loaded graph again must give the same text, so nothing is changed or
        // reordered by a round trip.
        string again = Path.Combine(folder, "again.json");
        loaded.Save(again);
        Assert.Equal(File.ReadAllText(path), File.ReadAllText(again));
    }

    [Fact]
    public void A_damaged_or_foreign_file_is_rejected_as_invalid_data()
    {
        string path = Path.Combine(folder, "bad.json");
        // Text that is not JSON, JSON without nodes, and a node whose output points at a missing
        // id each count as invalid data.
        foreach (string text in new[]
        {
            "not json",
            "{\"mouseMode\":\"absolute\",\"useScanCodes\":false}",
            "{\"nodes\":[{\"kind\":\"macroCall\",\"id\":\"a\",\"outputs\":{\"next\":\"gone\"}}],\"start\":\"a\"}",
        })
        {
            File.WriteAllText(path, text);
            Assert.Throws<InvalidDataException>(() => MacroGraph.Load(path));
        }
        // A missing file keeps its own exception instead of being reported as invalid data.
        Assert.Throws<FileNotFoundException>(() => MacroGraph.Load(Path.Combine(folder, "missing.json")));
    }

    [Fact]
    public void Undo_and_redo_follow_the_edits_with_their_labels()
    {
        var editor = new MacroEditor(null);
        editor.TryExecute("add", graph => graph.InsertAfter(null, new RecordingNode { Label = "one" }), null);
        string id = editor.Macro.Nodes[0].Id;
        int changes = 0;
        // The handler is attached after the first edit, so only later changes are counted.
        editor.Changed += (_, _) => changes++;

        EditOutcome renamed = editor.TryExecute("rename", graph => { ((RecordingNode)graph.Find(id)!).Label = "two"; return id; }, id);
        Assert.True(renamed.Done);
        Assert.Equal("rename", editor.UndoLabel);

        // The undone outcome carries the edit's label and the id passed as its focus.
        EditOutcome undone = editor.TryUndo();
        Assert.Equal(("rename", id), (undone.Label, undone.Focus));
        Assert.Equal("one", ((RecordingNode)editor.Macro.Find(id)!).Label);
        Assert.Equal(("add", "rename"), (editor.UndoLabel, editor.RedoLabel));

        editor.TryRedo();
        Assert.Equal("two", ((RecordingNode)editor.Macro.Find(id)!).Label);
        editor.TryUndo();
        editor.TryUndo();
        Assert.True(editor.Macro.IsEmpty);
        // Undoing past the first edit is refused with the nothing-to-undo text.
        EditOutcome nothing = editor.TryUndo();
        Assert.False(nothing.Done);
        Assert.Equal(Localization.UiStrings.NothingToUndo(), nothing.Refusal);
        // Five changes: rename, undo, redo and two undos; the refused undo raises none.
        Assert.Equal(5, changes);

        // A new edit clears the redo history.
        editor.TryExecute("other", graph => graph.InsertAfter(null, new RecordingNode()), null);
        Assert.Null(editor.RedoLabel);
    }

    [Fact]
    public void Edits_are_refused_while_locked_or_when_they_fail_and_the_macro_stays_as_it_was()
    {
        var editor = new MacroEditor(Chain(new RecordingNode()));
        MacroGraph before = editor.Macro;
        string? reason = "playing";
        // WhyLocked is read on each call, so changing reason below unlocks the editor.
        editor.WhyLocked = () => reason;

        EditOutcome locked = editor.TryExecute("clear", graph => graph.Clear(), null);
        Assert.Equal((false, "playing"), (locked.Done, locked.Refusal));
        // Undo is refused with the same reason.
        Assert.Equal("playing", editor.TryUndo().Refusal);

        reason = null;
        // The edit clears the graph and then fails to link a missing node.
        EditOutcome failed = editor.TryExecute("link", graph => { graph.Clear(); return graph.Link("gone", MacroNode.DefaultOutput, "x"); }, null);
        Assert.False(failed.Done);
        // The failed edit's Clear does not reach the macro: it is the same object, still holds its
        // one node, and no undo entry is added.
        Assert.Same(before, editor.Macro);
        Assert.Single(editor.Macro.Nodes);
        Assert.Null(editor.UndoLabel);
    }

    [Fact]
    public void Inserting_linking_and_deleting_keep_the_graph_whole()
    {
        RecordingNode a = new(), b = new(), c = new();
        var check = new AdvancedImageCheckNode();
        MacroGraph graph = Chain(a, c);
        graph.InsertBefore(c.Id, b);
        graph.InsertAfter(a.Id, check);
        graph.SetBranchMacro(check, "sub.json");
        // Linking C back to A makes a loop, yet the main path still stops after C.
        graph.Link(c.Id, MacroNode.DefaultOutput, a.Id);
        Assert.Equal(new MacroNode[] { a, check, b, c }, graph.MainPath());
        // A recording node refuses the image check's alternate output kind.
        Assert.Throws<InvalidOperationException>(() => graph.Link(a.Id, MacroEvent.KindImageCheckAlt, c.Id));

        // Removing the middle check links A straight on to B.
        graph.Remove(check.Id);
        Assert.Equal(new MacroNode[] { a, b, c }, graph.MainPath());
        Assert.Equal(3, graph.Nodes.Count);

        // Removing the start node makes its successor the start and moves C's loop link onto B.
        graph.Remove(a.Id);
        Assert.Equal(b.Id, graph.Start);
        Assert.Equal(new MacroNode[] { b, c }, graph.MainPath());
        Assert.Equal(b.Id, graph.Follow(c, MacroNode.DefaultOutput)!.Id);

        // Once B's output is removed, C can no longer be reached from the start.
        graph.Unlink(b.Id, MacroNode.DefaultOutput);
        Assert.Equal(new MacroNode[] { b }, graph.MainPath());
        Assert.Equal(new MacroNode[] { b }, graph.Reachable());
        // No output left in any node points at a removed node.
        Assert.All(graph.Nodes.SelectMany(node => node.Outputs.Values), id => Assert.NotNull(graph.Find(id)));
    }

    [Fact]
    public void Sub_macros_resolve_in_the_library_and_a_missing_file_or_a_call_of_itself_is_refused()
    {
        string main = Path.Combine(folder, "main.json");
        var caller = new MacroGraph();
        // The saved macro calls itself and a file that does not exist.
        caller.InsertAfter(null, new MacroCallNode { MacroPath = "main.json" });
        caller.InsertAfter(null, new MacroCallNode { MacroPath = "absent.json" });
        caller.Save(main);

        var resolver = new SecondaryMacroResolver(folder, main);
        // Preparing reports only the missing file; the call of itself is not an error at this
        // step.
        IReadOnlyList<string> errors = resolver.Prepare(caller);

        Assert.Single(errors);
        Assert.Contains("absent", errors[0]);
        Assert.Equal(main, resolver.Resolve("main.json"));
        // Beginning the call of itself gives an entry named after the file without its extension
        // and the recursion error.
        SecondaryMacroEntry entry = resolver.Begin("main.json");
        Assert.Equal(("main", Localization.UiStrings.MacroRecursion()), (entry.Name, entry.Error));
    }
}
