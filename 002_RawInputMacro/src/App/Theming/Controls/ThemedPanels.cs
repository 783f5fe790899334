/*
 * Containers painted from the current scheme: ThemedPanel (content or chrome background, with a
 * divider line on its AnchorEdges), ThemedFlowPanel and GroupPanel.
 */
using System.ComponentModel;

namespace App.Theming.Controls;

internal class ThemedPanel : Panel, ISkinnable
{
    PanelRole role;
    AnchorStyles anchorEdges;

    public ThemedPanel()
    {
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public PanelRole Role { get => role; set { role = value; ApplyTheme(ThemeManager.GetTheme()); } }

    /// <summary>The edges that get a divider line, for example the right edge of a side rail.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public AnchorStyles AnchorEdges { get => anchorEdges; set { anchorEdges = value; Invalidate(); } }

    public void ApplyTheme(ColorScheme scheme)
    {
        BackColor = role == PanelRole.Chrome ? scheme.Border : scheme.Background;
        ForeColor = scheme.Text;
        Invalidate();
    }

    public void RefreshStyle() => Invalidate();

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(ThemeManager.GetTheme().Divider);
        if (anchorEdges.HasFlag(AnchorStyles.Top)) e.Graphics.DrawLine(pen, 0, 0, Width, 0);
        if (anchorEdges.HasFlag(AnchorStyles.Bottom)) e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        if (anchorEdges.HasFlag(AnchorStyles.Left)) e.Graphics.DrawLine(pen, 0, 0, 0, Height);
        if (anchorEdges.HasFlag(AnchorStyles.Right)) e.Graphics.DrawLine(pen, Width - 1, 0, Width - 1, Height);
    }
}

internal class ThemedFlowPanel : FlowLayoutPanel, ISkinnable
{
    public void ApplyTheme(ColorScheme scheme)
    {
        BackColor = scheme.Background;
        ForeColor = scheme.Text;
    }

    public void RefreshStyle() => PerformLayout();

    // Mono sizes an AutoSize flow without wrapping; measuring against MaximumSize's width wraps it as .NET does.
    public override Size GetPreferredSize(Size proposedSize)
        => base.GetPreferredSize(MaximumSize.Width > 0 ? new Size(MaximumSize.Width, 0) : proposedSize);
}

internal class GroupPanel : GroupBox, ISkinnable
{
    public void ApplyTheme(ColorScheme scheme)
    {
        BackColor = scheme.Background;
        ForeColor = scheme.Text;
    }

    public void RefreshStyle() => Invalidate();
}
