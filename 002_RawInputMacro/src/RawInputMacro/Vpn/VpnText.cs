/*
 * Short texts the VPN tab and the engine's log share.
 */
namespace RawInputMacro.Vpn;

public static class VpnText
{
  /// <summary>A remaining time, coarse to fine: "2 h 05 min", "4 min 07 s", "12 s".</summary>
  public static string Duration(TimeSpan span)
    => span.TotalHours >= 1 ? $"{(int)span.TotalHours} h {span.Minutes:00} min"
      : span.TotalMinutes >= 1 ? $"{span.Minutes} min {span.Seconds:00} s"
      : $"{Math.Ceiling(span.TotalSeconds):0} s";
}
