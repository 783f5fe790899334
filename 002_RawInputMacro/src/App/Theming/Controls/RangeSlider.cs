/*
 * A horizontal slider over whole values from Minimum to Maximum, painted from the current scheme.
 * Dragging, clicking, the arrow keys, Home and End move it; every change of Value raises the
 * handlers given to AddValueChanged. ScaleField is the same slider in the main window's toolbars.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace App.Theming.Controls;

internal class RangeSlider : Control, ISkinnable
{
    int minimum;
    int maximum = 10;
    int value;
    EventHandler? valueChanged;

    public RangeSlider()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
    }

    [DefaultValue(0)]
    public int Minimum { get => minimum; set { minimum = value; maximum = Math.Max(maximum, value); Value = this.value; Invalidate(); } }

    /// <summary>Lowering the maximum below Value brings Value down with it.</summary>
    [DefaultValue(10)]
    public int Maximum { get => maximum; set { maximum = value; minimum = Math.Min(minimum, value); Value = this.value; Invalidate(); } }

    [DefaultValue(0)]
    public int Value
    {
        get => value;
        set
        {
            var clamped = Math.Clamp(value, minimum, maximum);
            if (clamped == this.value) return;
            this.value = clamped;
            Invalidate();
            valueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void AddValueChanged(EventHandler handler) => valueChanged += handler;

    public void ApplyTheme(ColorScheme scheme) => Invalidate();

    public void RefreshStyle() => Invalidate();

    int Thumb => this.ScaleToDpi(8);

    int ValueAt(int x)
    {
        var track = Math.Max(1, Width - Thumb * 2);
        return minimum + (int)Math.Round((x - Thumb) * (double)(maximum - minimum) / track);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (e.Button == MouseButtons.Left) Value = ValueAt(e.X);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (e.Button == MouseButtons.Left) Value = ValueAt(e.X);
    }

    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.KeyCode)
        {
            case Keys.Left or Keys.Down: Value--; break;
            case Keys.Right or Keys.Up: Value++; break;
            case Keys.Home: Value = minimum; break;
            case Keys.End: Value = maximum; break;
        }
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var theme = ThemeManager.GetTheme();
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? theme.Background);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var track = Width - Thumb * 2f;
        var middle = Height / 2f;
        var x = Thumb + (maximum == minimum ? 0f : track * (value - minimum) / (maximum - minimum));
        var height = this.ScaleToDpi(4);
        using (var rail = RoundedPaths.CreateRoundedPath(new RectangleF(Thumb, middle - height / 2f, track, height), height / 2f))
        using (var brush = new SolidBrush(theme.Border))
            g.FillPath(brush, rail);
        using (var filled = RoundedPaths.CreateRoundedPath(new RectangleF(Thumb, middle - height / 2f, x - Thumb, height), height / 2f))
        using (var brush = new SolidBrush(Enabled ? theme.Primary : theme.MutedText))
            g.FillPath(brush, filled);
        using (var knob = new SolidBrush(Enabled ? theme.Primary : theme.MutedText))
            g.FillEllipse(knob, x - Thumb, middle - Thumb, Thumb * 2f, Thumb * 2f);
        if (Focused)
        {
            using var focus = new Pen(theme.Focus, 2f);
            g.DrawEllipse(focus, x - Thumb, middle - Thumb, Thumb * 2f, Thumb * 2f);
        }
    }
}

internal class ScaleField : RangeSlider
{
}
