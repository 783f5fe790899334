/*
 * Scans a folder tree for .ovpn files and runs each through TryRead. That check looks at the file
 * name, then content markers, client mode, a tun device, script-security and a remote line,
 * stopping at the first failure. Passing files become VpnServer entries, with the country taken
 * from the name by CodeOf. Load drops later duplicate names, collects every refusal as a
 * VpnConfigProblem, and orders the result by the key Location builds. Everything is static and
 * reads only fixed regexes and the country table, so calls need no set-up or order.
 */
using System.Text.RegularExpressions;

namespace RawInputMacro.Vpn;

/// <summary>
/// Reads a folder of <c>.ovpn</c> profiles into the server list the picker shows.
/// </summary>
public static class VpnCatalog
{
    /// <summary>A name ends in a code token, e.g. "-146" or "-fra4".</summary>
    private static readonly Regex s_codeRegex = new(@"[._-][a-z0-9]+$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The connection target OpenVPN actually uses: the <c>remote</c> directive. It can name a
    /// hostname rather than an IP, may name its protocol after the port, and some servers carry
    /// several - the first wins, as OpenVPN itself tries them in order.
    /// </summary>
    private static readonly Regex s_remoteRegex = new(
        @"^\s*remote\s+(?!random-)(\S+)\s+(\d{1,5})(?:\s+(?:udp|tcp)\S*)?\s*(?:#.*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// What makes a file a client OpenVPN config at all. Skipping anything without these two lines
    /// is what lets a server-side config, or a certificate bundled into the folder, sit
    /// harmlessly next to the profiles.
    /// </summary>
    private static readonly Regex s_clientModeRegex = new(
        @"^\s*client(?:\s*#.*)?\r?$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches any dev value starting with tun, so a profile using a tap device is refused.
    /// </summary>
    private static readonly Regex s_deviceRegex = new(
        @"^\s*dev\s+tun",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>Settings that allow hook scripts to run; a file that enables them is refused.</summary>
    private static readonly Regex s_scriptSecurityRiskRegex = new(
        @"^\s*script-security\s+([23])\b",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// The number in a name, e.g. the "146" in "-146", used to order servers within a country.
    /// </summary>
    private static readonly Regex s_namedCodeRegex = new(
        @"[-_.]([0-9]{1,9})(?=[-_.]|$)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Two-letter country codes, upper case, and the country names they stand for.
    /// </summary>
    private static readonly Dictionary<string, string> s_countries = new(StringComparer.Ordinal)
    {
        ["AE"] = "United Arab Emirates", ["AL"] = "Albania", ["AM"] = "Armenia", ["AR"] = "Argentina",
        ["AT"] = "Austria", ["AU"] = "Australia", ["AZ"] = "Azerbaijan", ["BA"] = "Bosnia and Herzegovina",
        ["BE"] = "Belgium", ["BG"] = "Bulgaria", ["BR"] = "Brazil", ["CA"] = "Canada", ["CH"] = "Switzerland",
        ["CL"] = "Chile", ["CO"] = "Colombia", ["CR"] = "Costa Rica", ["CY"] = "Cyprus", ["CZ"] = "Czech Republic",
        ["DE"] = "Germany", ["DK"] = "Denmark", ["EC"] = "Ecuador", ["EE"] = "Estonia", ["EG"] = "Egypt",
        ["ES"] = "Spain", ["FI"] = "Finland", ["FR"] = "France", ["GB"] = "United Kingdom", ["GE"] = "Georgia",
        ["GR"] = "Greece", ["HK"] = "Hong Kong", ["HR"] = "Croatia", ["HU"] = "Hungary", ["ID"] = "Indonesia",
        ["IE"] = "Ireland", ["IL"] = "Israel", ["IN"] = "India", ["IS"] = "Iceland", ["IT"] = "Italy",
        ["JP"] = "Japan", ["KR"] = "South Korea", ["KZ"] = "Kazakhstan", ["LT"] = "Lithuania", ["LU"] = "Luxembourg",
        ["LV"] = "Latvia", ["MD"] = "Moldova", ["MK"] = "North Macedonia", ["MX"] = "Mexico", ["MY"] = "Malaysia",
        ["NG"] = "Nigeria", ["NL"] = "Netherlands", ["NO"] = "Norway", ["NZ"] = "New Zealand", ["PE"] = "Peru",
        ["PH"] = "Philippines", ["PL"] = "Poland", ["PT"] = "Portugal", ["RO"] = "Romania", ["RS"] = "Serbia",
        ["RU"] = "Russia", ["SA"] = "Saudi Arabia", ["SE"] = "Sweden", ["SG"] = "Singapore", ["SI"] = "Slovenia",
        ["SK"] = "Slovakia", ["TH"] = "Thailand", ["TR"] = "Türkiye", ["TW"] = "Taiwan", ["UA"] = "Ukraine",
        ["UK"] = "United Kingdom", ["US"] = "United States", ["UY"] = "Uruguay", ["VE"] = "Venezuela",
        ["VN"] = "Vietnam", ["ZA"] = "South Africa",
    };

    /// <summary>
    /// Scan a folder for profiles. Returns something to pick from plus whatever was skipped and
    /// why, so a half-filled dropdown explains itself. Duplicate names (ignoring case) keep the
    /// first file and report the rest.
    /// </summary>
    public static (IReadOnlyList<VpnServer> Servers, IReadOnlyList<VpnConfigProblem> Problems) Load(string? folder)
    {
        var servers  = new List<VpnServer>();
        var problems = new List<VpnConfigProblem>();

        // A missing, blank or absent folder gives an empty server list with a single problem,
        // rather than an exception.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            problems.Add(new VpnConfigProblem(folder ?? string.Empty, "the folder could not be found"));
            return (servers, problems);
        }

        IReadOnlyList<string> files;
        try
        {
            // Subfolders are searched too. ToList forces the whole walk inside the try, so an
            // access error deep in the tree is caught here. Sorting by path fixes which file
            // counts as "first" among duplicates.
            files = Directory.EnumerateFiles(folder, "*.ovpn", System.IO.SearchOption.AllDirectories)
                             .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                             .ToList();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are turned into a problem; any other exception propagates
            // to the caller.
            problems.Add(new VpnConfigProblem(folder, $"could not read the folder: {ex.Message}."));
            return (servers, problems);
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            if (TryRead(file, out var server, out var reason))
            {
                // Names are compared ignoring case, so tg-de-146 and TG-DE-146 collide and the
                // path that sorted earlier wins. server is non-null whenever TryRead returns true.
                if (seen.Add(server!.Name))
                {
                    servers.Add(server);
                }
                else
                {
                    problems.Add(new VpnConfigProblem(file, $"duplicates \"{server.Name}\" - kept the first."));
                }
            }
            else
            {
                problems.Add(new VpnConfigProblem(file, reason!));
            }
        }

        // Sorting happens after de-duplication, so it only affects display order, never which
        // duplicate was kept.
        servers.Sort(static (left, right) => Location(left).CompareTo(Location(right)));

        return (servers, problems);
    }

    /// <summary>
    /// Read one <c>.ovpn</c>. On failure, <paramref name="reason"/> explains it in a sentence
    /// fit to show the player.
    /// </summary>
    public static bool TryRead(string file, out VpnServer? server, out string? reason)
    {
        // Clearing server first means every false return leaves it null. Each failing branch sets
        // reason before returning.
        server = null;

        var name = Path.GetFileNameWithoutExtension(file);
        // Checked before reading the file, so badly named files cost no disk read. The pattern is
        // case-sensitive: a name ending in -146 passes, but one ending in -FRA4 does not.
        if (!s_codeRegex.IsMatch(name))
        {
            reason = "the file name has no trailing code (e.g. \"-146\").";
            return false;
        }

        string text;
        // Exceptions other than IO and access errors are not caught and leave TryRead.
        try { text = File.ReadAllText(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            reason = $"could not read the file: {ex.Message}.";
            return false;
        }

        // A cheap substring test that also matches "remote" inside a comment. The stricter remote
        // regex further down still has to pass.
        if (!text.Contains("remote", StringComparison.OrdinalIgnoreCase) ||
            !text.Contains("<ca>", StringComparison.OrdinalIgnoreCase))
        {
            reason = "it is not a VPN config file.";
            return false;
        }

        // Needs a line holding just client, optionally followed by a # comment.
        if (!s_clientModeRegex.IsMatch(text))
        {
            reason = "it is not a client-mode VPN config file.";
            return false;
        }

        if (!s_deviceRegex.IsMatch(text))
        {
            reason = "it is not a routed VPN config file.";
            return false;
        }

        var scriptSecurity = s_scriptSecurityRiskRegex.Match(text);
        // Only levels 2 and 3 are refused, so script-security 0 or 1 still passes. The \b keeps a
        // value such as 20 from matching.
        if (scriptSecurity.Success)
        {
            reason = $"it enables script hooks with script-security {scriptSecurity.Groups[1].Value}.";
            return false;
        }

        // Takes the first remote line with a host and a one-to-five-digit port, skipping hosts
        // that start with random-. A remote line without a port never matches.
        var remote = s_remoteRegex.Match(text);
        if (!remote.Success)
        {
            reason = "no usable remote server line was found.";
            return false;
        }

        // Example: tg-de-146 yields DE and the country Germany. xx-146 yields XX, which is shown
        // as the country itself. vpn-146 yields an empty code and the country Other.
        var code = CodeOf(name);
        server = new VpnServer(
            Name:        name,
            File:        Path.GetFullPath(file),
            CountryCode: code,
            Country:     s_countries.TryGetValue(code, out var country) ? country : (code.Length > 0 ? code : "Other"),
            Endpoint:    remote.Groups[1].Value);
        reason = null;
        return true;
    }

    /// <summary>
    /// The country code to group by: the first two-letter token of the name that is a known
    /// country code, otherwise the first two-letter token other than "tg", upper-cased.
    /// </summary>
    private static string CodeOf(string name)
    {
        // Splits on the same separators the name regexes use; a name with none yields a single
        // part.
        var parts = name.Split(['-', '_', '.']);

        foreach (var part in parts)
        {
            // A known code anywhere in the name beats an earlier unknown two-letter token.
            // char.IsLetter also accepts non-ASCII letters.
            if (part.Length == 2 && part.All(char.IsLetter) && s_countries.ContainsKey(part.ToUpperInvariant()))
            {
                return part.ToUpperInvariant();
            }
        }

        foreach (var part in parts)
        {
            // The fallback takes any other two-letter token except tg, even one missing from the
            // table.
            if (part.Length == 2 && part.All(char.IsLetter) && !part.Equals("tg", StringComparison.OrdinalIgnoreCase))
            {
                return part.ToUpperInvariant();
            }
        }

        // An empty code is what TryRead maps to Other.
        return string.Empty;
    }

    /// <summary>Where a profile sits on the list: by country ("Other" last), then the number in its name, then by name.</summary>
    private static (bool Other, string Country, int Port, string Name) Location(VpnServer server)
    {
        // Takes the first all-digit token between separators or at the end: srv-12-de-146 gives
        // 12, and -fra4 gives nothing, which counts as 0. The one-to-nine-digit limit keeps
        // int.Parse within range.
        var match = s_namedCodeRegex.Match(server.Name);

        return (
            server.Country == "Other",
            server.Country,
            match.Success ? int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0,
            server.Name);
    }
}
