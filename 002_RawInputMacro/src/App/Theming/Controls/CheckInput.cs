/*
 * A check box in the current scheme's text colour.
 */
namespace App.Theming.Controls;

internal class CheckInput : CheckBox, ISkinnable
{
    public void ApplyTheme(ColorScheme scheme)
    {
        ForeColor = scheme.Text;
    }

    public void RefreshStyle() => Invalidate();
}
