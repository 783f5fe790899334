/*
 * Converts logical (96 DPI) lengths to pixels. Control.DeviceDpi is missing from Mono's Windows
 * Forms, so the DPI is read once from the screen's graphics.
 */
namespace App;

internal static class DpiExtensions
{
    private static float? screenDpi;

    /// <summary>The DPI the control is drawn at: the screen's horizontal DPI.</summary>
    public static float GetDpi(this Control control)
    {
        if (screenDpi is null)
        {
            using var graphics = Graphics.FromHwnd(IntPtr.Zero);
            screenDpi = graphics.DpiX;
        }
        return screenDpi.Value;
    }

    /// <summary>Example: 14 at 144 DPI gives 21.</summary>
    public static int ScaleToDpi(this Control control, int value) =>
        (int)Math.Round(value * control.GetDpi() / 96f);
}
