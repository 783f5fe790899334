/*
 * Builds a main window around a three-node graph and sizes its private GraphCanvas, taken by
 * reflection, to 900 by 500 so that canvas points can be worked out from graph coordinates. Mouse
 * and key input is raised by invoking Control's protected OnMouse and OnKeyDown handlers on the
 * canvas, and each result is read back from the editor's graph. Screen, Centre and Port turn graph
 * positions into canvas points through the fixed offset the fitted load gives. Each test gets a
 * new window, freed in Dispose.
 */
using System.Reflection;
using App;
using RawInputMacro.Core;
using RawInputMacro.UI;

namespace RawInputMacro.Tests.Canvas;

/// <summary>
/// Drives the main window's canvas with mouse and keys, as a user would, and reads the graph back
/// from the window's editor. On the 900 by 500 canvas, loading fits the three boxes (168 by 56, at
/// x 0, 300 and 600; output port in the middle of the right edge) at full size with graph point
/// (0, 0) drawn at (80, 222).
/// </summary>
public sealed class CanvasTests : IDisposable
{
    /// <summary>
    /// The window is created before the constructor body, which needs it to reach the canvas.
    /// </summary>
    private readonly MainForm form = new();
    private readonly GraphCanvas canvas;
    private readonly RecordingNode a = Recording("A", 0), b = Recording("B", 300), c = Recording("C", 600);

    public CanvasTests()
    {
        canvas = (GraphCanvas)Field("Canvas");
        // Without Dock set to None the docked canvas would keep the window's size and ignore the
        // bounds set next.
        canvas.Dock = DockStyle.None;
        canvas.Bounds = new Rectangle(0, 0, 900, 500);
        var graph = new MacroGraph();
        graph.InsertAfter(null, a);
        graph.InsertAfter(a.Id, b);
        // C is added without a link, so the main path starts as A then B, and C sits apart.
        graph.Add(c);
        form.LoadMacroGraph(graph);
    }

    public void Dispose() => form.Dispose();

    private static RecordingNode Recording(string label, float x) => new() { Label = label, Position = new NodePosition(x, 0) };

    private MacroGraph Graph => form.GetEditor().Macro;

    private object Field(string name) => typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    private object? Call(string name, params object?[] args)
        => typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args);

    private void Mouse(string kind, int x, int y, MouseButtons button = MouseButtons.Left)
        => typeof(Control).GetMethod("OnMouse" + kind, BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(canvas, new object[] { new MouseEventArgs(button, 1, x, y, 0) });

    private void Drag(Point from, Point to)
    {
        Mouse("Down", from.X, from.Y);
        // The halfway move puts motion between press and release, as in a real drag.
        Mouse("Move", (from.X + to.X) / 2, (from.Y + to.Y) / 2);
        Mouse("Move", to.X, to.Y);
        Mouse("Up", to.X, to.Y);
    }

    /// <summary>
    /// Graph point (300, 0) lands at canvas point (380, 222).
    /// </summary>
    private static Point Screen(float x, float y) => new((int)x + 80, (int)y + 222);

    /// <summary>
    /// For the node at x 300, the centre is graph point (384, 28), which lands at (464, 250).
    /// </summary>
    private static Point Centre(float x, float y = 0) => Screen(x + 84, y + 28);

    /// <summary>
    /// For the node at x 300, the output port is graph point (468, 28), which lands at (548, 250).
    /// </summary>
    private static Point Port(float x) => Screen(x + 168, 28);

    [Fact]
    public void DraggingAPortOntoANodeLinksItAndIntoEmptySpaceUnlinksIt()
    {
        // Dropping B's port on C's centre links B to C, so the main path grows to A, B, C.
        Drag(Port(300), Centre(600));
        Assert.Equal(c.Id, Graph.Follow(Graph.Find(b.Id)!, MacroNode.DefaultOutput)?.Id);
        Assert.Equal(new[] { "A", "B", "C" }, Graph.MainPath().Select(n => n.Title));

        // Screen(100, 200) is (180, 422), empty canvas below the row of boxes; dropping there
        // removes A's link but keeps all three nodes.
        Drag(Port(0), Screen(100, 200));
        Assert.Null(Graph.Follow(Graph.Find(a.Id)!, MacroNode.DefaultOutput));
        Assert.Equal(3, Graph.Nodes.Count);
    }

    [Fact]
    public void DeleteKeyOnASelectedMiddleNodeKeepsThePathWhole()
    {
        Drag(Port(300), Centre(600));
        // A press and release on B selects it, so the Delete key below acts on B.
        Mouse("Down", Centre(300).X, Centre(300).Y);
        Mouse("Up", Centre(300).X, Centre(300).Y);
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(canvas, new object[] { new KeyEventArgs(Keys.Delete) });

        // With B gone, A links straight on to C instead of ending the path.
        Assert.Equal(new[] { "A", "C" }, Graph.MainPath().Select(n => n.Title));
        Assert.Null(Graph.Find(b.Id));
    }

    [Fact]
    public void DraggingANodeMovesItAndRefusedWhileLockedLeavesItInPlace()
    {
        // At full size one pixel is one graph unit, so a drag of 50 by 80 pixels moves B from
        // (300, 0) to (350, 80) and leaves A where it was.
        Drag(Centre(300), new Point(Centre(300).X + 50, Centre(300).Y + 80));
        Assert.Equal(new NodePosition(350, 80), Graph.Find(b.Id)!.Position);
        Assert.Equal(new NodePosition(0, 0), Graph.Find(a.Id)!.Position);

        // Any non-null reason from WhyLocked refuses the edit.
        form.GetEditor().WhyLocked = () => "busy";
        // The drag starts from B's new centre, so only the lock can explain why B stays put.
        Drag(Centre(350, 80), new Point(700, 300));
        Assert.Equal(new NodePosition(350, 80), Graph.Find(b.Id)!.Position);
    }

    [Fact]
    public void FitToViewBringsAFarNodeOnScreen()
    {
        // The edit moves C far beyond the 900 by 500 view before fitting.
        form.GetEditor().TryExecute("far", graph => { graph.Find(c.Id)!.Position = new NodePosition(3000, 2000); return null; }, null);
        canvas.FitToView();

        // A right press records the graph point under the cursor, so the two canvas corners give
        // the visible graph area.
        Mouse("Down", 0, 0, MouseButtons.Right);
        NodePosition topLeft = canvas.ContextMenuPosition()!.Value;
        Mouse("Down", 900, 500, MouseButtons.Right);
        NodePosition bottomRight = canvas.ContextMenuPosition()!.Value;
        Assert.All(canvas.CaptureLayout().Values, p =>
        {
            // Each node's whole 168 by 56 box, not only its corner, must lie inside that area.
            Assert.InRange(p.X, topLeft.X, bottomRight.X - 168);
            Assert.InRange(p.Y, topLeft.Y, bottomRight.Y - 56);
        });
    }

    [Fact]
    public void AutoArrangeLaysTheMainPathOutInOneRow()
    {
        Drag(Centre(300), new Point(400, 400));
        // B is dragged out of line first, so the arrange has something to undo.
        Call("AutoArrangeNodes");

        // Arranging clears every stored position in the model; the laid-out points are read from
        // the canvas instead.
        Assert.All(Graph.Nodes, n => Assert.Null(n.Position));
        IReadOnlyDictionary<string, NodePosition> layout = canvas.CaptureLayout();
        Assert.Equal(layout[a.Id].Y, layout[b.Id].Y);
        Assert.True(layout[a.Id].X < layout[b.Id].X);
        // C, off the main path here, is placed below the row of A and B.
        Assert.True(layout[c.Id].Y > layout[a.Id].Y);
    }

    [Fact]
    public void RecordingTemplateStartsANewEmptyMacroWithARecordingArmed()
    {
        // The template empties the macro and sets the window's private recording target.
        Call("ApplyTemplate", ItemRef.Recording);

        Assert.True(Graph.IsEmpty);
        Assert.NotNull(Field("recordingTarget"));
    }

    [Fact]
    public void RenameDialogRefusesABlankName()
    {
        using var dialog = new RenameDialog("Jump");
        TextBox box = dialog.Controls.OfType<TextBox>().Single();
        Button ok = dialog.Controls.OfType<Button>().Single(button => button.DialogResult == DialogResult.OK);
        // A name of spaces only disables OK, and the accepted name is returned trimmed.
        box.Text = "   ";
        Assert.False(ok.Enabled);
        box.Text = " Run ";
        Assert.True(ok.Enabled);
        Assert.Equal("Run", dialog.BlockName);
    }
}
