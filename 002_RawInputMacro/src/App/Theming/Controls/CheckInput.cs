/*
 * A check box in the current scheme's text colour. ThemedCheckBox is the same check box under the
 * name the settings dialog uses.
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

internal class ThemedCheckBox : CheckInput
{
}
