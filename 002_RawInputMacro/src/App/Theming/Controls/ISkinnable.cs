/*
 * A control that paints itself from the colour scheme: ThemeManager.ApplyToControlTree hands it
 * the scheme, and RefreshControlTree asks it to restyle after a font or scale change.
 */
namespace App.Theming.Controls;

internal interface ISkinnable
{
    void ApplyTheme(ColorScheme scheme);

    void RefreshStyle();
}
