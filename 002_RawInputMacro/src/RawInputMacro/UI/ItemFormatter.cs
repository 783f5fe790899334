/*
 * The kinds of node the window offers to insert, and the colour and caption each kind shows with in
 * the list, the canvas, the insert menus and the toolbar. Colours come from the current palette, so
 * they follow a theme change on the next paint.
 */
using App;
using Localization;
using RawInputMacro.Core;

namespace RawInputMacro.UI;

internal enum ItemRef
{
    Recording,
    ImageCheck,
    IpCheck,
    AdvancedImageCheck,
    MacroCall
}

internal static class ItemFormatter
{
    public static ItemRef KindOf(MacroNode node) => node switch
    {
        ImageCheckNode => ItemRef.ImageCheck,
        IpCheckNode => ItemRef.IpCheck,
        AdvancedImageCheckNode => ItemRef.AdvancedImageCheck,
        MacroCallNode => ItemRef.MacroCall,
        _ => ItemRef.Recording
    };

    public static Color GetColor(ItemRef kind, ColorScheme theme) => kind switch
    {
        ItemRef.ImageCheck => theme.Info,
        ItemRef.IpCheck => theme.Warning,
        ItemRef.AdvancedImageCheck => theme.Success,
        ItemRef.MacroCall => theme.Link,
        _ => theme.Accent
    };

    public static string GetSubtitle(ItemRef kind) => kind switch
    {
        ItemRef.ImageCheck => UiStrings.KindImageCheck(),
        ItemRef.IpCheck => UiStrings.KindIpCheck(),
        ItemRef.AdvancedImageCheck => UiStrings.KindAdvancedImageCheck(),
        ItemRef.MacroCall => UiStrings.KindMacroCall(),
        _ => UiStrings.KindRecording()
    };
}
