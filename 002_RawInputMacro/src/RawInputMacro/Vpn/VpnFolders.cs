/*
 * Works out where the Config-IP profile tree lives, and converts folder entries between their
 * stored form and real paths. DefaultRoot puts the tree beside the running EXE, and RootOf lets a
 * configured root replace it. Resolve turns a stored entry into a path against that root, and
 * ToStored does the reverse, keeping entries inside the root relative so the tree can move. Label
 * only formats an entry and never touches the disk.
 */
namespace RawInputMacro.Vpn;

/// <summary>
/// Where players' OpenVPN profiles live: the Config-IP folder, in the same folder as the EXE.
/// </summary>
public static class VpnFolders
{
    public const string RootName = "Config-IP";

    /// <summary>The default Config-IP folder - next to the EXE, or next to the bin (or Binaire) folder it runs from.</summary>
    public static string DefaultRoot
    {
        get
        {
            // AppContext.BaseDirectory normally ends in a separator, which would make GetFileName
            // return an empty string, so it is trimmed before the bin test.
            var baseDirectory = System.IO.Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

            // Running from a folder named bin, or Binaire as the installer lays it out, so step over
            // it and look next to it instead.
            var folderName = System.IO.Path.GetFileName(baseDirectory);
            var anchor = string.Equals(folderName, "bin", StringComparison.OrdinalIgnoreCase) || string.Equals(folderName, "Binaire", StringComparison.OrdinalIgnoreCase)
                ? (System.IO.Path.GetDirectoryName(baseDirectory) ?? baseDirectory)
                : baseDirectory;

            // Example: D:\Tools\bin\ trims to D:\Tools\bin, the anchor becomes D:\Tools, and the
            // result is D:\Tools\Config-IP.
            return System.IO.Path.Combine(anchor, RootName);
        }
    }

    /// <summary>The Config-IP root for <paramref name="configured"/>, falling back to <see cref="DefaultRoot"/>.</summary>
    public static string RootOf(string? configured)
        => string.IsNullOrWhiteSpace(configured) ? DefaultRoot : configured!.Trim();

    /// <summary>
    /// The actual folder for a profile set. A relative entry depends on <paramref name="root"/>
    /// (so the whole tree can be zipped, renamed and moved as one); an absolute one is used verbatim.
    /// </summary>
    public static string Resolve(string root, string? folder)
        => string.IsNullOrWhiteSpace(folder)
            ? root
            : System.IO.Path.IsPathRooted(folder!)
                ? folder!
                : System.IO.Path.GetFullPath(System.IO.Path.Combine(root, folder!));

    /// <summary>
    /// How to store a chosen folder: relative to the Config-IP folder whenever it lives there
    /// (an empty string when that is its root), so the tree stays portable. Outside it, the
    /// full path is stored.
    /// </summary>
    public static string ToStored(string root, string chosen)
    {
        // With root D:\Tools\Config-IP, a choice of D:\Tools\Config-IP\EU\ becomes
        // D:\Tools\Config-IP\EU here and EU below.
        var fullChosen = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(chosen));
        var relative   = System.IO.Path.GetRelativePath(System.IO.Path.GetFullPath(root), fullChosen);

        if (relative == ".")
            return string.Empty;

        // A folder above or beside the root comes back as a .. path (D:\Other gives ..\..\Other).
        // On another drive GetRelativePath returns the full path itself, hence the rooted check.
        // All three are stored absolute.
        bool outside = relative == ".." ||
                       relative.StartsWith(".." + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                       System.IO.Path.IsPathRooted(relative); // a different drive entirely

        return outside ? fullChosen : relative;
    }

    /// <summary>A readable label for a stored folder entry: relative, or the absolute path as stored.</summary>
    public static string Label(string? folder)
        => string.IsNullOrWhiteSpace(folder)
            ? RootName
            : System.IO.Path.IsPathRooted(folder!)
                ? folder!
                : System.IO.Path.Combine(RootName, folder!);
}
