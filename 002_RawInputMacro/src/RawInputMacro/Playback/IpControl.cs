using RawInputMacro.Vpn;

namespace RawInputMacro.Playback;

/// The host's VPN engine and the Config-IP root that IP-check nodes resolve their folders under,
/// handed to playback through <see cref="PlaybackOptions.Ip"/>. (Pure data container.)
public sealed record IpControl(VpnEngine Engine, string ConfigRoot);
