/*
 * The interface defaults that the saved settings start from: the palette and the font family.
 */
namespace RawInputMacro;

internal static class UiStyle
{
    public static string DefaultPaletteId => App.ColorScheme.Default.Name;

    public static string DefaultFontFamily => App.FontSettings.DefaultFamily;
}
