/*
 * Draws the macro graph: one box per node, an arrow per link from a node's output port to the node
 * it leads to, and a start marker before the start node. Nodes without a saved position are laid
 * out automatically: the main path in the top row, nodes reached from it in the rows below, the
 * rest underneath. The canvas changes nothing itself: dragging a node, dragging from an output port
 * onto a node (or off into empty space to unlink it), dragging the start marker onto a node, a
 * double click, a key or a right click are handed to the window's handlers, which edit the graph
 * through the editor and then give the canvas the new graph. While a playback runs, the nodes and
 * links the trace recorder has recorded are highlighted.
 */
using System.Drawing.Drawing2D;
using App;
using RawInputMacro.Core;

namespace RawInputMacro.UI;

internal sealed class GraphCanvas : Control
{
    private const float NodeWidth = 168f;
    private const float NodeHeight = 56f;
    private const float ColumnStep = NodeWidth + 64f;
    private const float RowStep = NodeHeight + 48f;
    private const float PortRadius = 6f;
    private const float HitRadius = 10f;
    private const float Margin = 32f;

    private enum DragKind { None, Node, Link, Start, Pan }

    private readonly Dictionary<string, PointF> layout = new(StringComparer.Ordinal);
    private readonly System.Windows.Forms.Timer pollTimer = new() { Interval = 100 };
    private MacroGraph graph = new();
    private PlaybackRecorder? traceRecorder;
    private ScanState scan = ScanState.Empty;
    private float zoom = 1f;
    private PointF pan = new(Margin, Margin);
    private NodePosition? contextPosition;
    private string? selectedNodeId;
    private string? recordingNodeId;
    private bool showsSidebar = true;
    private bool showsStatus = true;
    private bool fitPending;

    private DragKind drag;
    private string? dragNodeId;
    private string? dragPort;
    private PointF dragOffset;
    private Point dragOrigin;
    private PointF dragPoint;
    private bool dragMoved;

    private Action<string?>? selectHandler;
    private Action<string>? activateHandler;
    private Action<string, Keys>? keyHandler;
    private Action<IReadOnlyDictionary<string, NodePosition>>? movedHandler;
    private Action<string, string, string>? linkedHandler;
    private Action<string, string>? unlinkedHandler;
    private Action<string>? startHandler;
    private Action<string?, NodePosition>? contextHandler;

    public GraphCanvas()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        pollTimer.Tick += (_, _) => RefreshState();
    }

    public static Color GetNodeColor(MacroNode node) => ItemFormatter.GetColor(ItemFormatter.KindOf(node), ThemeManager.GetTheme());

    public string? SelectedNodeId
    {
        get => selectedNodeId;
        set { selectedNodeId = value; Invalidate(); }
    }

    public string? RecordingNodeId
    {
        get => recordingNodeId;
        set { recordingNodeId = value; Invalidate(); }
    }

    /// <summary>While set, nodes can still be selected but not moved, linked or made the start.</summary>
    public bool ReadOnly { get; set; }

    /// <summary>Shows the legend of node kinds in the bottom-right corner.</summary>
    public bool ShowsSidebar
    {
        get => showsSidebar;
        set { showsSidebar = value; Invalidate(); }
    }

    /// <summary>Shows the zoom level in the bottom-left corner.</summary>
    public bool ShowsStatus
    {
        get => showsStatus;
        set { showsStatus = value; Invalidate(); }
    }

    public void SetHandler(Action<string?> select) => selectHandler = select;
    public void SetActivateHandler(Action<string> activate) => activateHandler = activate;
    public void SetHandler(Action<string, Keys> key) => keyHandler = key;
    public void SetHandler(Action<IReadOnlyDictionary<string, NodePosition>> moved) => movedHandler = moved;
    public void SetHandler(Action<string, string, string> linked) => linkedHandler = linked;
    public void SetHandler(Action<string, string> unlinked) => unlinkedHandler = unlinked;
    public void SetStartHandler(Action<string> start) => startHandler = start;
    public void SetHandler(Action<string?, NodePosition> contextRequested) => contextHandler = contextRequested;

    public void AttachTraceRecorder(PlaybackRecorder recorder)
    {
        traceRecorder = recorder;
        RefreshHighlights();
    }

    public void SetGraph(MacroGraph macro)
    {
        graph = macro;
        drag = DragKind.None;
        LayoutNodes();
        Invalidate();
    }

    /// <summary>Graph point of the last right click, where the context menu inserts new nodes.</summary>
    public NodePosition? ContextMenuPosition() => contextPosition;

    /// <summary>Every node's position as drawn, automatically laid out ones included.</summary>
    public IReadOnlyDictionary<string, NodePosition> CaptureLayout()
        => layout.ToDictionary(pair => pair.Key, pair => new NodePosition(pair.Value.X, pair.Value.Y), StringComparer.Ordinal);

    public void RefreshFont()
    {
        Font = FontSettings.GetCurrentFont();
        Invalidate();
    }

    /// <summary>Rereads the trace recorder; polls it while a playback is being recorded.</summary>
    public void RefreshState()
    {
        RefreshHighlights();
        pollTimer.Enabled = scan.IsRecording;
    }

    public void RefreshHighlights()
    {
        scan = traceRecorder?.Snapshot() ?? ScanState.Empty;
        Invalidate();
    }

    /// <summary>A newly loaded macro is shown whole, centred and at most at full size.</summary>
    public void ResetView() => FitToView();

    public void FitToView()
    {
        // Before the first layout the size is unknown; the fit then waits for OnResize.
        fitPending = ClientSize.Width <= 0 || ClientSize.Height <= 0;
        if (fitPending) return;
        RectangleF bounds = GetBounds();
        float width = Math.Max(1f, ClientSize.Width - Margin * 2);
        float height = Math.Max(1f, ClientSize.Height - Margin * 2);
        zoom = Math.Clamp(Math.Min(width / bounds.Width, height / bounds.Height), 0.2f, 1f);
        pan = new PointF(
            (ClientSize.Width - bounds.Width * zoom) / 2f - bounds.X * zoom,
            (ClientSize.Height - bounds.Height * zoom) / 2f - bounds.Y * zoom);
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (fitPending) FitToView();
    }

    // ------------------------------------------------------------------ layout

    private RectangleF GetBounds()
    {
        if (layout.Count == 0) return new RectangleF(0, 0, NodeWidth, NodeHeight);
        float left = layout.Values.Min(p => p.X), top = layout.Values.Min(p => p.Y);
        float right = layout.Values.Max(p => p.X) + NodeWidth, bottom = layout.Values.Max(p => p.Y) + NodeHeight;
        return RectangleF.FromLTRB(left - NodeHeight / 2, top, right, bottom);
    }

    /// <summary>
    /// Saved positions are kept; the other nodes get a column and row: the main path in row 0,
    /// nodes first reached from a placed node in the next column below it, and unreached nodes in a
    /// last row.
    /// </summary>
    private void LayoutNodes()
    {
        layout.Clear();
        var cells = new Dictionary<string, (int Column, int Row)>(StringComparer.Ordinal);
        var rowsUsed = new Dictionary<int, int>();
        IReadOnlyList<MacroNode> mainPath = graph.MainPath();
        for (int i = 0; i < mainPath.Count; i++) cells[mainPath[i].Id] = (i, 0);
        var queue = new Queue<MacroNode>(mainPath);
        while (queue.Count > 0)
        {
            MacroNode from = queue.Dequeue();
            (int column, int row) = cells[from.Id];
            foreach (string port in from.Ports)
            {
                MacroNode? to = graph.Follow(from, port);
                if (to == null || cells.ContainsKey(to.Id)) continue;
                int next = Math.Max(row + 1, rowsUsed.TryGetValue(column + 1, out int used) ? used + 1 : 1);
                rowsUsed[column + 1] = next;
                cells[to.Id] = (column + 1, next);
                queue.Enqueue(to);
            }
        }
        int lastRow = cells.Count == 0 ? 0 : cells.Values.Max(cell => cell.Row) + 1;
        int free = 0;
        foreach (MacroNode node in graph.Nodes)
        {
            if (node.Position is NodePosition saved)
                layout[node.Id] = new PointF(saved.X, saved.Y);
            else if (cells.TryGetValue(node.Id, out var cell))
                layout[node.Id] = new PointF(cell.Column * ColumnStep, cell.Row * RowStep);
            else
                layout[node.Id] = new PointF(free++ * ColumnStep, lastRow * RowStep);
        }
    }

    private RectangleF NodeRect(string id) => new(layout[id], new SizeF(NodeWidth, NodeHeight));

    private PointF PortPoint(MacroNode node, int index)
    {
        RectangleF rect = NodeRect(node.Id);
        return new PointF(rect.Right, rect.Top + rect.Height * (index + 1) / (node.Ports.Count + 1));
    }

    private PointF StartMarkerCenter(string id)
    {
        RectangleF rect = NodeRect(id);
        return new PointF(rect.Left - 18f, rect.Top + rect.Height / 2f);
    }

    private PointF ToGraph(Point point) => new((point.X - pan.X) / zoom, (point.Y - pan.Y) / zoom);

    private string? NodeAt(PointF point)
    {
        // The last drawn node is on top, so the search runs backwards.
        for (int i = graph.Nodes.Count - 1; i >= 0; i--)
        {
            string id = graph.Nodes[i].Id;
            if (layout.ContainsKey(id) && NodeRect(id).Contains(point)) return id;
        }
        return null;
    }

    private bool PortAt(PointF point, out MacroNode? node, out string? port)
    {
        foreach (MacroNode candidate in graph.Nodes)
        {
            if (!layout.ContainsKey(candidate.Id)) continue;
            for (int i = 0; i < candidate.Ports.Count; i++)
            {
                if (Distance(PortPoint(candidate, i), point) <= HitRadius)
                {
                    node = candidate;
                    port = candidate.Ports[i];
                    return true;
                }
            }
        }
        node = null;
        port = null;
        return false;
    }

    private static float Distance(PointF a, PointF b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    // ------------------------------------------------------------------ input

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        PointF point = ToGraph(e.Location);
        if (e.Button == MouseButtons.Right)
        {
            var position = new NodePosition(point.X, point.Y);
            contextPosition = position;
            contextHandler?.Invoke(NodeAt(point), position);
            return;
        }
        if (e.Button != MouseButtons.Left) return;
        dragOrigin = e.Location;
        dragPoint = point;
        dragMoved = false;
        if (!ReadOnly && graph.Start != null && layout.ContainsKey(graph.Start) && Distance(StartMarkerCenter(graph.Start), point) <= HitRadius)
        {
            drag = DragKind.Start;
            return;
        }
        if (!ReadOnly && PortAt(point, out MacroNode? portNode, out string? port))
        {
            drag = DragKind.Link;
            dragNodeId = portNode!.Id;
            dragPort = port;
            return;
        }
        string? id = NodeAt(point);
        selectHandler?.Invoke(id);
        if (id == null)
        {
            drag = DragKind.Pan;
            return;
        }
        if (ReadOnly) return;
        drag = DragKind.Node;
        dragNodeId = id;
        dragOffset = new PointF(point.X - layout[id].X, point.Y - layout[id].Y);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (drag == DragKind.None) return;
        if (!dragMoved && Math.Abs(e.X - dragOrigin.X) + Math.Abs(e.Y - dragOrigin.Y) < 4) return;
        PointF point = ToGraph(e.Location);
        if (drag == DragKind.Pan)
            pan = new PointF(pan.X + (point.X - dragPoint.X) * zoom, pan.Y + (point.Y - dragPoint.Y) * zoom);
        else
            dragPoint = point;
        if (drag == DragKind.Node && layout.ContainsKey(dragNodeId!))
            layout[dragNodeId!] = new PointF(point.X - dragOffset.X, point.Y - dragOffset.Y);
        dragMoved = true;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        DragKind ended = drag;
        drag = DragKind.None;
        if (ended == DragKind.None || !dragMoved) return;
        string? target = NodeAt(ToGraph(e.Location));
        switch (ended)
        {
            case DragKind.Node:
                movedHandler?.Invoke(CaptureLayout());
                break;
            case DragKind.Link:
                MacroNode from = graph.Find(dragNodeId)!;
                if (target != null && target != from.Id)
                    linkedHandler?.Invoke(from.Id, dragPort!, target);
                else if (target == null && graph.Follow(from, dragPort!) != null)
                    unlinkedHandler?.Invoke(from.Id, dragPort!);
                break;
            case DragKind.Start:
                if (target != null && target != graph.Start) startHandler?.Invoke(target);
                break;
        }
        Invalidate();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        string? id = e.Button == MouseButtons.Left ? NodeAt(ToGraph(e.Location)) : null;
        if (id != null) activateHandler?.Invoke(id);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        PointF anchor = ToGraph(e.Location);
        zoom = Math.Clamp(zoom * (float)Math.Pow(1.1, e.Delta / 120.0), 0.2f, 3f);
        pan = new PointF(e.X - anchor.X * zoom, e.Y - anchor.Y * zoom);
        Invalidate();
    }

    protected override bool IsInputKey(Keys keyData) => keyData == Keys.Enter || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyData == (Keys.Control | Keys.D0) || e.KeyData == (Keys.Control | Keys.NumPad0))
        {
            FitToView();
            e.Handled = true;
        }
        else if (selectedNodeId != null && e.Modifiers == Keys.None && e.KeyCode is Keys.Delete or Keys.F2 or Keys.Enter)
        {
            keyHandler?.Invoke(selectedNodeId, e.KeyCode);
            e.Handled = true;
        }
    }

    // ------------------------------------------------------------------ painting

    protected override void OnPaint(PaintEventArgs e)
    {
        ColorScheme theme = ThemeManager.GetTheme();
        Graphics g = e.Graphics;
        g.Clear(theme.Background);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        GraphicsState state = g.Save();
        g.TranslateTransform(pan.X, pan.Y);
        g.ScaleTransform(zoom, zoom);
        foreach (MacroNode node in graph.Nodes) DrawLinks(g, node, theme);
        if (drag == DragKind.Link && dragMoved)
        {
            MacroNode from = graph.Find(dragNodeId)!;
            using var pen = new Pen(theme.Focus, 2f) { DashStyle = DashStyle.Dash };
            g.DrawLine(pen, PortPoint(from, from.Ports.ToList().IndexOf(dragPort!)), dragPoint);
        }
        var reachable = new HashSet<MacroNode>(graph.Reachable());
        foreach (MacroNode node in graph.Nodes) DrawNode(g, node, reachable.Contains(node), theme);
        if (graph.Start != null && layout.ContainsKey(graph.Start))
            DrawStartMarker(g, drag == DragKind.Start && dragMoved ? dragPoint : StartMarkerCenter(graph.Start), theme);
        g.Restore(state);
        if (showsSidebar) DrawLegend(g, theme);
        if (showsStatus)
            TextRenderer.DrawText(g, (zoom * 100).ToString("0") + " %", Font, new Point(8, ClientSize.Height - Font.Height - 8), theme.MutedText);
        base.OnPaint(e);
    }

    private void DrawLinks(Graphics g, MacroNode node, ColorScheme theme)
    {
        for (int i = 0; i < node.Ports.Count; i++)
        {
            string port = node.Ports[i];
            MacroNode? to = graph.Follow(node, port);
            if (to == null || !layout.ContainsKey(to.Id)) continue;
            bool taken = scan.Links.Any(link => link.NodeId == node.Id && link.Port == port && link.NextNodeId == to.Id);
            Color color = taken ? theme.Accent : port == MacroEvent.KindImageCheckAlt ? theme.Warning : theme.Divider;
            PointF start = PortPoint(node, i);
            RectangleF target = NodeRect(to.Id);
            var end = new PointF(target.Left, target.Top + target.Height / 2f);
            float bend = Math.Max(40f, Math.Abs(end.X - start.X) / 2f);
            using var pen = new Pen(color, taken ? 3f : 2f) { CustomEndCap = new AdjustableArrowCap(4f, 5f) };
            g.DrawBezier(pen, start, new PointF(start.X + bend, start.Y), new PointF(end.X - bend, end.Y), end);
        }
    }

    private void DrawNode(Graphics g, MacroNode node, bool reachable, ColorScheme theme)
    {
        RectangleF rect = NodeRect(node.Id);
        Color kind = GetNodeColor(node);
        using (var fill = new SolidBrush(reachable ? theme.Surface : theme.Tint(theme.Surface)))
            g.FillRectangle(fill, rect);
        using (var stripe = new SolidBrush(kind))
            g.FillRectangle(stripe, rect.Left, rect.Top, 6f, rect.Height);
        Color border = theme.Border;
        float width = 1f;
        if (scan.VisitedNodes.Contains(node.Id)) { border = theme.Success; width = 2f; }
        if (node.Id == selectedNodeId) { border = theme.Focus; width = 3f; }
        // The node playing now, or the one a playback failed at, shows through the selection.
        if (node.Id == scan.CurrentNode) { border = theme.Accent; width = 3f; }
        if (node.Id == scan.FailedNode) { border = theme.Error; width = 3f; }
        using (var pen = new Pen(border, width))
        {
            if (node.Id == recordingNodeId) pen.DashStyle = DashStyle.Dash;
            g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
        }
        var textRect = RectangleF.FromLTRB(rect.Left + 12f, rect.Top + 6f, rect.Right - 10f, rect.Bottom - 4f);
        using (var format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
        using (var text = new SolidBrush(theme.SurfaceText))
        using (var muted = new SolidBrush(theme.MutedText))
        using (var bold = new Font(Font, FontStyle.Bold))
        {
            g.DrawString(node.Title, bold, text, textRect, format);
            textRect.Y += bold.GetHeight(g) + 2f;
            g.DrawString(ItemFormatter.GetSubtitle(ItemFormatter.KindOf(node)) + (node.DelayBeforeMs > 0 ? " +" + node.DelayBeforeMs + " ms" : string.Empty), Font, muted, textRect, format);
        }
        using var portBrush = new SolidBrush(kind);
        for (int i = 0; i < node.Ports.Count; i++)
        {
            PointF port = PortPoint(node, i);
            g.FillEllipse(portBrush, port.X - PortRadius, port.Y - PortRadius, PortRadius * 2, PortRadius * 2);
        }
    }

    private static void DrawStartMarker(Graphics g, PointF center, ColorScheme theme)
    {
        using var brush = new SolidBrush(theme.Success);
        g.FillPolygon(brush, new[]
        {
            new PointF(center.X - 7f, center.Y - 8f),
            new PointF(center.X + 8f, center.Y),
            new PointF(center.X - 7f, center.Y + 8f)
        });
    }

    private void DrawLegend(Graphics g, ColorScheme theme)
    {
        ItemRef[] kinds = (ItemRef[])Enum.GetValues(typeof(ItemRef));
        int line = Font.Height + 4;
        int left = ClientSize.Width - 28 - kinds.Max(kind => TextRenderer.MeasureText(ItemFormatter.GetSubtitle(kind), Font).Width);
        int top = ClientSize.Height - kinds.Length * line - 8;
        foreach (ItemRef kind in kinds)
        {
            using (var brush = new SolidBrush(ItemFormatter.GetColor(kind, theme)))
                g.FillRectangle(brush, left, top + 3, 10, line - 8);
            TextRenderer.DrawText(g, ItemFormatter.GetSubtitle(kind), Font, new Point(left + 16, top), theme.MutedText);
            top += line;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) pollTimer.Dispose();
        base.Dispose(disposing);
    }
}
