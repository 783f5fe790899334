/*
 * Asks the VPN engine for a new public IP, using the profiles of ConfigFolder (stored relative to
 * the Config-IP root, see VpnFolders). UseTimeout bounds the whole request by TimeoutMs.
 */
using System.Globalization;
using Localization;
using RawInputMacro.Vpn;

namespace RawInputMacro.Core;

public sealed class IpCheckEvent : MacroEvent
{
	public string ConfigFolder { get; set; } = string.Empty;

	public bool UseTimeout { get; set; } = true;

	public int TimeoutMs { get; set; } = 60000;

	public string Label { get; set; } = string.Empty;

	/// <summary>When set, a failed check is reported but playback goes on.</summary>
	public bool ContinueOnFailure { get; set; }

	public override string Describe()
	{
		return string.Format(CultureInfo.CurrentCulture, UiStrings.IpCheckDescribeFormat(), VpnFolders.Label(ConfigFolder))
			+ (UseTimeout ? string.Format(CultureInfo.CurrentCulture, UiStrings.IpCheckTimeoutFormat(), TimeoutMs / 1000d) : string.Empty);
	}
}
