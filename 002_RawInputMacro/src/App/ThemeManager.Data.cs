/*
 * Holds six fixed colour palettes as shared immutable records and hands them out by named property
 * or by a case-insensitive lookup on Name. Each palette is built once, when the type is first
 * used, by parsing HTML colour strings through Hex. The catalogue list is assembled from the
 * finished palettes, so it has to stay declared after them. Blended shades such as hover and
 * emphasis backgrounds are not stored: Mix computes them on every read by moving each RGB channel
 * part of the way from one stored colour toward another, with smaller fractions in light palettes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace App;

/// <summary>
/// Immutable snapshot of a palette. Also exposes blended tints derived from its colors.
/// </summary>
internal sealed record ColorScheme : IEquatable<ColorScheme>
{
    /// <summary>
    /// Name is the key Find matches against, ignoring case; DisplayName is never consulted by the
    /// lookup.
    /// </summary>
    public required string Name { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>
    /// IsDark chooses between the two blend fractions used by the derived shades below, so dark
    /// palettes get stronger tints.
    /// </summary>
    public required bool IsDark { get; init; }

    /// <summary>
    /// Every colour is required and init-only, so an initializer that leaves one out does not
    /// compile, and a palette can only be varied by copying it with a with expression.
    /// </summary>
    public required Color Primary { get; init; }
    public required Color Border { get; init; }
    public required Color Background { get; init; }
    public required Color Foreground { get; init; }
    public required Color Accent { get; init; }
    public required Color AccentEdge { get; init; }
    public required Color Surface { get; init; }
    public required Color SurfaceText { get; init; }
    public required Color Selection { get; init; }
    public required Color SelectionText { get; init; }
    public required Color Hover { get; init; }
    public required Color Divider { get; init; }
    public required Color Link { get; init; }
    public required Color LinkVisited { get; init; }
    public required Color Error { get; init; }
    public required Color Warning { get; init; }
    public required Color Success { get; init; }
    public required Color Info { get; init; }
    public required Color Focus { get; init; }
    public required Color Outline { get; init; }
    public required Color Text { get; init; }
    public required Color MutedText { get; init; }

    /// <summary>
    /// Moves 8% (dark) or 6% (light) from Background toward Selection; for example, a red channel
    /// going from 0 toward 200 gives 16 in a dark palette and 12 in a light one.
    /// </summary>
    public Color HoverBackground => Mix(Background, Selection, IsDark ? 0.08 : 0.06);

    /// <summary>
    /// Twice the hover fraction, so a strong background stays visibly deeper than a hovered one in
    /// both palette kinds.
    /// </summary>
    public Color StrongBackground => Mix(Background, Selection, IsDark ? 0.16 : 0.12);

    /// <summary>
    /// Moves 35% (dark) or 22% (light) from Border toward Divider.
    /// </summary>
    public Color EmphasisBorder => Mix(Border, Divider, IsDark ? 0.35 : 0.22);

    /// <summary>
    /// Uses a fixed 18% whatever IsDark says, blending Surface toward LinkVisited.
    /// </summary>
    public Color ShadowTint() => Mix(Surface, LinkVisited, 0.18);

    /// <summary>
    /// Border is the starting point, so the result always stays closer to the palette's border than
    /// to the colour passed in: 22% of the way in dark palettes and 12% in light ones.
    /// </summary>
    public Color Tint(Color color) => Mix(Border, color, IsDark ? 0.22 : 0.12);

    /// <summary>Moves from a toward b by the given fraction (clamped to 0..1).</summary>
    public static Color Mix(Color a, Color b, double percent)
    {
        // Clamping keeps every channel between the two inputs, and so within 0..255, which stops
        // FromArgb from throwing; 1.5 returns b's channels and -0.2 returns a's.
        percent = Math.Clamp(percent, 0.0, 1.0);
        // Math.Round rounds midpoints to the even neighbour by default, so 12.5 becomes 12 and
        // 13.5 becomes 14.
        int r = (int)Math.Round(a.R + (b.R - a.R) * percent);
        int g = (int)Math.Round(a.G + (b.G - a.G) * percent);
        int bl = (int)Math.Round(a.B + (b.B - a.B) * percent);
        // The three-argument FromArgb gives full opacity, so any alpha in a or b is dropped from
        // the mix.
        return Color.FromArgb(r, g, bl);
    }

    /// <summary>
    /// FromHtml throws on a string it cannot parse; because every call happens in a static
    /// initializer, such a failure would surface as a TypeInitializationException the first time
    /// the type is touched. The hidden accessors return placeholders rather than colours, so a
    /// value without a leading # gets an opaque colour taken from its hash instead: each accessor
    /// keeps a colour of its own and the palettes still build.
    /// </summary>
    private static Color Hex(string s) => s.StartsWith("#", StringComparison.Ordinal)
        ? ColorTranslator.FromHtml(s)
        : Color.FromArgb(255, Color.FromArgb(s.GetHashCode()));

    /// <summary>
    /// Returns the same Dark instance that DarkTheme returns, and it is also the result Find falls
    /// back to.
    /// </summary>
    public static ColorScheme Default => DarkTheme;

    /// <summary>
    /// Scans All in order and returns the first palette whose Name equals id under ordinal
    /// case-insensitive comparison; a null or unmatched id yields Default, so the result is never
    /// null.
    /// </summary>
    public static ColorScheme Find(string id)
        => GetPresets().FirstOrDefault(t => string.Equals(t.Name, id, StringComparison.OrdinalIgnoreCase))
           ?? Default;

    public static ColorScheme DarkTheme => Dark;

    public static ColorScheme LightTheme => Light;

    public static ColorScheme OceanTheme => Ocean;

    public static ColorScheme ForestTheme => Forest;

    public static ColorScheme SunsetTheme => Sunset;

    public static ColorScheme MidnightTheme => Midnight;

    /// <summary>
    /// Returns the same array every time, typed as read-only, in the order Dark, Light, Ocean,
    /// Forest, Sunset, Midnight; that order decides which palette Find picks when two share a Name.
    /// </summary>
    public static IReadOnlyList<ColorScheme> GetPresets() => All;

    /// <summary>
    /// Link reads the same string accessor as Primary.
    /// </summary>
    private static readonly ColorScheme Dark = new()
    {
        Name = Localization.UiStrings.Jw(), DisplayName = Localization.UiStrings.JX(), IsDark = true,
        Primary = Hex(Localization.UiStrings.Jx()), Border = Hex(Localization.UiStrings.JY()),
        Background = Hex(Localization.UiStrings.Jy()), Foreground = Hex(Localization.UiStrings.JZ()),
        Accent = Hex(Localization.UiStrings.Jz()), AccentEdge = Hex(Localization.UiStrings.jA()),
        Surface = Hex(Localization.UiStrings.ja()), SurfaceText = Hex(Localization.UiStrings.jB()),
        Selection = Hex(Localization.UiStrings.jb()), SelectionText = Hex(Localization.UiStrings.jC()),
        Hover = Hex(Localization.UiStrings.jc()), Divider = Hex(Localization.UiStrings.jD()),
        Link = Hex(Localization.UiStrings.Jx()), LinkVisited = Hex(Localization.UiStrings.jd()),
        Error = Hex(Localization.UiStrings.jE()), Warning = Hex(Localization.UiStrings.je()),
        Success = Hex(Localization.UiStrings.jF()), Info = Hex(Localization.UiStrings.jf()),
        Focus = Hex(Localization.UiStrings.jG()), Outline = Hex(Localization.UiStrings.jg()),
        Text = Hex(Localization.UiStrings.jH()), MutedText = Hex(Localization.UiStrings.jh()),
    };

    /// <summary>
    /// Border, Surface and Link all read the same accessor, jj, which Midnight also uses; the only
    /// palette with IsDark false, so its derived shades use the smaller fractions.
    /// </summary>
    private static readonly ColorScheme Light = new()
    {
        Name = Localization.UiStrings.jI(), DisplayName = Localization.UiStrings.ji(), IsDark = false,
        Primary = Hex(Localization.UiStrings.jJ()), Border = Hex(Localization.UiStrings.jj()),
        Background = Hex(Localization.UiStrings.jK()), Foreground = Hex(Localization.UiStrings.jk()),
        Accent = Hex(Localization.UiStrings.jL()), AccentEdge = Hex(Localization.UiStrings.jl()),
        Surface = Hex(Localization.UiStrings.jj()), SurfaceText = Hex(Localization.UiStrings.jM()),
        Selection = Hex(Localization.UiStrings.jm()), SelectionText = Hex(Localization.UiStrings.jN()),
        Hover = Hex(Localization.UiStrings.jn()), Divider = Hex(Localization.UiStrings.jO()),
        Link = Hex(Localization.UiStrings.jj()), LinkVisited = Hex(Localization.UiStrings.jo()),
        Error = Hex(Localization.UiStrings.jP()), Warning = Hex(Localization.UiStrings.jp()),
        Success = Hex(Localization.UiStrings.jQ()), Info = Hex(Localization.UiStrings.jf()),
        Focus = Hex(Localization.UiStrings.jq()), Outline = Hex(Localization.UiStrings.jR()),
        Text = Hex(Localization.UiStrings.jr()), MutedText = Hex(Localization.UiStrings.jS()),
    };

    /// <summary>
    /// Accent and Link share Border's accessor, AccentEdge shares Foreground's, and Surface shares
    /// Background's.
    /// </summary>
    private static readonly ColorScheme Ocean = new()
    {
        Name = Localization.UiStrings.js(), DisplayName = Localization.UiStrings.jT(), IsDark = true,
        Primary = Hex(Localization.UiStrings.jt()), Border = Hex(Localization.UiStrings.jU()),
        Background = Hex(Localization.UiStrings.ju()), Foreground = Hex(Localization.UiStrings.jV()),
        Accent = Hex(Localization.UiStrings.jU()), AccentEdge = Hex(Localization.UiStrings.jV()),
        Surface = Hex(Localization.UiStrings.ju()), SurfaceText = Hex(Localization.UiStrings.jv()),
        Selection = Hex(Localization.UiStrings.jW()), SelectionText = Hex(Localization.UiStrings.jw()),
        Hover = Hex(Localization.UiStrings.jX()), Divider = Hex(Localization.UiStrings.jx()),
        Link = Hex(Localization.UiStrings.jU()), LinkVisited = Hex(Localization.UiStrings.jY()),
        Error = Hex(Localization.UiStrings.jy()), Warning = Hex(Localization.UiStrings.jZ()),
        Success = Hex(Localization.UiStrings.jz()), Info = Hex(Localization.UiStrings.KA()),
        Focus = Hex(Localization.UiStrings.Ka()), Outline = Hex(Localization.UiStrings.KB()),
        Text = Hex(Localization.UiStrings.Kb()), MutedText = Hex(Localization.UiStrings.KC()),
    };

    /// <summary>
    /// Accent shares Border's accessor, AccentEdge shares Foreground's, Surface shares
    /// Background's, and Link shares Primary's.
    /// </summary>
    private static readonly ColorScheme Forest = new()
    {
        Name = Localization.UiStrings.Kc(), DisplayName = Localization.UiStrings.KD(), IsDark = true,
        Primary = Hex(Localization.UiStrings.Kd()), Border = Hex(Localization.UiStrings.KE()),
        Background = Hex(Localization.UiStrings.Ke()), Foreground = Hex(Localization.UiStrings.KF()),
        Accent = Hex(Localization.UiStrings.KE()), AccentEdge = Hex(Localization.UiStrings.KF()),
        Surface = Hex(Localization.UiStrings.Ke()), SurfaceText = Hex(Localization.UiStrings.Kf()),
        Selection = Hex(Localization.UiStrings.KG()), SelectionText = Hex(Localization.UiStrings.Kg()),
        Hover = Hex(Localization.UiStrings.KH()), Divider = Hex(Localization.UiStrings.Kh()),
        Link = Hex(Localization.UiStrings.Kd()), LinkVisited = Hex(Localization.UiStrings.KI()),
        Error = Hex(Localization.UiStrings.Ki()), Warning = Hex(Localization.UiStrings.KJ()),
        Success = Hex(Localization.UiStrings.Kj()), Info = Hex(Localization.UiStrings.KK()),
        Focus = Hex(Localization.UiStrings.Kk()), Outline = Hex(Localization.UiStrings.KL()),
        Text = Hex(Localization.UiStrings.Kl()), MutedText = Hex(Localization.UiStrings.KM()),
    };

    /// <summary>
    /// Link reads the same accessor as Primary; the other colours each have their own.
    /// </summary>
    private static readonly ColorScheme Sunset = new()
    {
        Name = Localization.UiStrings.Km(), DisplayName = Localization.UiStrings.KN(), IsDark = true,
        Primary = Hex(Localization.UiStrings.Kn()), Border = Hex(Localization.UiStrings.KO()),
        Background = Hex(Localization.UiStrings.Ko()), Foreground = Hex(Localization.UiStrings.KP()),
        Accent = Hex(Localization.UiStrings.Kp()), AccentEdge = Hex(Localization.UiStrings.KQ()),
        Surface = Hex(Localization.UiStrings.Kq()), SurfaceText = Hex(Localization.UiStrings.KR()),
        Selection = Hex(Localization.UiStrings.Kr()), SelectionText = Hex(Localization.UiStrings.KS()),
        Hover = Hex(Localization.UiStrings.Ks()), Divider = Hex(Localization.UiStrings.KT()),
        Link = Hex(Localization.UiStrings.Kn()), LinkVisited = Hex(Localization.UiStrings.Kt()),
        Error = Hex(Localization.UiStrings.KU()), Warning = Hex(Localization.UiStrings.Ku()),
        Success = Hex(Localization.UiStrings.KV()), Info = Hex(Localization.UiStrings.Kv()),
        Focus = Hex(Localization.UiStrings.KW()), Outline = Hex(Localization.UiStrings.Kw()),
        Text = Hex(Localization.UiStrings.KX()), MutedText = Hex(Localization.UiStrings.Kx()),
    };

    /// <summary>
    /// Accent and Link share Primary's accessor, while SurfaceText, Selection and Hover all read
    /// jj, the accessor Light uses for its Border.
    /// </summary>
    private static readonly ColorScheme Midnight = new()
    {
        Name = Localization.UiStrings.KY(), DisplayName = Localization.UiStrings.Ky(), IsDark = true,
        Primary = Hex(Localization.UiStrings.KZ()), Border = Hex(Localization.UiStrings.Kz()),
        Background = Hex(Localization.UiStrings.kA()), Foreground = Hex(Localization.UiStrings.ka()),
        Accent = Hex(Localization.UiStrings.KZ()), AccentEdge = Hex(Localization.UiStrings.kB()),
        Surface = Hex(Localization.UiStrings.kb()), SurfaceText = Hex(Localization.UiStrings.jj()),
        Selection = Hex(Localization.UiStrings.jj()), SelectionText = Hex(Localization.UiStrings.kC()),
        Hover = Hex(Localization.UiStrings.jj()), Divider = Hex(Localization.UiStrings.kc()),
        Link = Hex(Localization.UiStrings.KZ()), LinkVisited = Hex(Localization.UiStrings.kD()),
        Error = Hex(Localization.UiStrings.kd()), Warning = Hex(Localization.UiStrings.kE()),
        Success = Hex(Localization.UiStrings.ke()), Info = Hex(Localization.UiStrings.kF()),
        Focus = Hex(Localization.UiStrings.kf()), Outline = Hex(Localization.UiStrings.kG()),
        Text = Hex(Localization.UiStrings.kg()), MutedText = Hex(Localization.UiStrings.kH()),
    };

    /// <summary>
    /// Static fields initialize in textual order, so this list must come after the six palettes;
    /// declared above them, the properties it reads would return null, and Find would then throw a
    /// NullReferenceException when it reads t.Name.
    /// </summary>
    private static readonly IReadOnlyList<ColorScheme> All = new[]
    {
        DarkTheme, LightTheme, OceanTheme, ForestTheme, SunsetTheme, MidnightTheme,
    };
}
