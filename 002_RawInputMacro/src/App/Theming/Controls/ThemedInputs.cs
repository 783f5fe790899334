/*
 * Input controls in the current scheme's surface colours: ThemedTextBox, ThemedNumericUpDown,
 * SelectorControl (a drop-down list) and ThemedListView, whose last column fills the width left
 * by the others, never narrower than LastColumnMinWidth.
 */
using System.ComponentModel;

namespace App.Theming.Controls;

internal class ThemedTextBox : TextBox, ISkinnable
{
    public void ApplyTheme(ColorScheme scheme)
    {
        BackColor = scheme.Surface;
        ForeColor = scheme.SurfaceText;
    }

    public void RefreshStyle() => Invalidate();
}

internal class ThemedNumericUpDown : NumericUpDown, ISkinnable
{
    public void ApplyTheme(ColorScheme scheme)
    {
        BackColor = scheme.Surface;
        ForeColor = scheme.SurfaceText;
    }

    public void RefreshStyle() => Invalidate();
}

internal class SelectorControl : ComboBox, ISkinnable
{
    public SelectorControl()
    {
        FlatStyle = FlatStyle.Flat;
    }

    public void ApplyTheme(ColorScheme scheme)
    {
        BackColor = scheme.Surface;
        ForeColor = scheme.SurfaceText;
    }

    public void RefreshStyle() => Invalidate();
}

internal class ThemedListView : ListView, ISkinnable
{
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int LastColumnMinWidth { get; set; }

    public void ApplyTheme(ColorScheme scheme)
    {
        BackColor = scheme.Surface;
        ForeColor = scheme.SurfaceText;
    }

    public void RefreshStyle() => FitLastColumn();

    /// <summary>Refits the columns and redraws the rows.</summary>
    public void RefreshItems()
    {
        FitLastColumn();
        Invalidate();
    }

    public void FitLastColumn()
    {
        if (Columns.Count == 0) return;
        var others = 0;
        for (var i = 0; i < Columns.Count - 1; i++) others += Columns[i].Width;
        Columns[Columns.Count - 1].Width = Math.Max(this.ScaleToDpi(LastColumnMinWidth), ClientSize.Width - others);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        FitLastColumn();
    }
}
