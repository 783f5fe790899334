/*
 * The interface font: the families the settings offer, the current font every window takes, and
 * the largest size that still lets the main window fit on the screen. Sizes are in points, between
 * MinimumSize and the family's fitted largest size.
 */
namespace App;

/// <summary>A font family the settings offer, with the label the font page shows for it.</summary>
internal sealed record FontOption(string FamilyName, string Label)
{
    public string GetFamilyName() => FamilyName;

    public string GetLabel() => Label;
}

internal static class FontSettings
{
    public const float MinimumSize = 6f;
    public const float MaximumSize = 24f;
    private const float DefaultSize = 9f;

    /// <summary>The main window's size at the 7x15 design dimensions (a 9 pt Segoe UI).</summary>
    public static readonly Size DefaultWindowSize = new(1180, 720);

    public static readonly IReadOnlyList<FontOption> KnownFonts =
    [
        new("Segoe UI", "Segoe UI: the Windows interface font"),
        new("Calibri", "Calibri: rounded and compact"),
        new("Verdana", "Verdana: wide, for small sizes"),
        new("Tahoma", "Tahoma: narrow and sharp"),
        new("Arial", "Arial: the classic sans-serif"),
    ];

    public static string DefaultFamily => KnownFonts[0].GetFamilyName();

    private static string currentFamily = DefaultFamily;
    private static float currentSize = DefaultSize;
    private static Font? currentFont;

    public static IReadOnlyList<FontOption> GetAvailableFonts() => KnownFonts;

    /// <summary>The font every window and menu takes; replaced by ApplyFont.</summary>
    public static Font GetCurrentFont() => currentFont ??= new Font(currentFamily, currentSize);

    /// <summary>A new font of the current family; the caller owns and disposes it.</summary>
    public static Font CreateFont(float size, FontStyle style) => new(currentFamily, size, style);

    /// <summary>
    /// An unknown family falls back to the default one, and the size is clamped between
    /// MinimumSize and largest (never below MinimumSize). The family comes back with the casing of
    /// KnownFonts.
    /// </summary>
    public static (string Family, float Size) ResolveFont(string? family, float size, int largest)
    {
        var option = KnownFonts.FirstOrDefault(f => string.Equals(f.GetFamilyName(), family, StringComparison.OrdinalIgnoreCase)) ?? KnownFonts[0];
        return (option.GetFamilyName(), Math.Clamp(size, MinimumSize, Math.Max(MinimumSize, largest)));
    }

    /// <summary>Makes the resolved font current; false when it already was.</summary>
    public static bool ApplyFont(string? family, float size, int largest)
    {
        var (name, points) = ResolveFont(family, size, largest);
        if (currentFont is not null && name == currentFamily && points == currentSize) return false;
        currentFamily = name;
        currentSize = points;
        currentFont = new Font(name, points);
        return true;
    }

    /// <summary>
    /// The largest whole size at which the main window, which grows with the font's line height,
    /// still fits in area at the given DPI; between MinimumSize and MaximumSize. Example: a family
    /// 16 px high at 9 pt and 96 DPI, and an area twice DefaultWindowSize, give 9 * 2 * 15 / 16,
    /// so 16.
    /// </summary>
    public static int FitFontSize(string? family, Rectangle area, float dpi)
    {
        var (name, _) = ResolveFont(family, DefaultSize, (int)MaximumSize);
        using var font = new Font(name, DefaultSize);
        // The design dimensions (7x15) belong to a 9 pt font 15 px high at 96 DPI.
        var growth = font.GetHeight(dpi) / 15f;
        var room = Math.Min(area.Width / (float)DefaultWindowSize.Width, area.Height / (float)DefaultWindowSize.Height);
        return (int)Math.Clamp(Math.Floor(DefaultSize * room / growth), MinimumSize, MaximumSize);
    }
}
