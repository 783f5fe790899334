/*
 * Holds one parsed profile as an immutable record and derives two display values from it: the bare
 * host, used as the server address, and the dropdown label. VpnConfigProblem pairs a skipped file
 * with a sentence explaining why it was skipped.
 */
namespace RawInputMacro.Vpn;

/// <summary>
/// One selectable VPN server, read straight out of an OpenVPN <c>.ovpn</c> file.
/// </summary>
/// <param name="Name">
/// The file name with its extension removed. Unique within a config set.
/// </param>
/// <param name="File">Absolute path to the file on disk.</param>
/// <param name="CountryCode">Two-letter code picked out of the name, or <c>""</c> when there isn't one.</param>
/// <param name="Country">
/// Full country name, resolved from the code through the catalogue, with the code itself as a
/// fallback for codes it lacks and the catch-all "Other" when the name has no code.
/// </param>
/// <param name="Endpoint">The <c>remote</c> target exactly as written - IP or hostname, whichever.</param>
public sealed record VpnServer(string Name, string File, string CountryCode, string Country, string Endpoint)
{
    /// <summary>The host part of <see cref="Endpoint"/> - an IP or a hostname, with any port dropped.</summary>
    public string ServerIp
    {
        get
        {
            // The last colon splits off a port, so abc:443 yields abc. When there is no colon, the
            // colon sits at index 0, or there are several (an IPv6 address), the endpoint is
            // returned whole.
            var colon = Endpoint.LastIndexOf(':');
            return colon <= 0 || Endpoint.IndexOf(':') != colon ? Endpoint : Endpoint[..colon];
        }
    }

    /// <summary>What the dropdown shows: the name, then the country.</summary>
    public string Label => $"{Name}({Country})";
}

/// <summary>
/// Why a <c>.ovpn</c> file was skipped while scanning - surfaced to the user instead of silently
/// shrinking the dropdown.
/// </summary>
public sealed record VpnConfigProblem(string File, string Reason);
