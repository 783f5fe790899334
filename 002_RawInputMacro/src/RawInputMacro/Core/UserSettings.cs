/*
 * Stores user preferences as indented, camel-cased JSON in a file under the roaming
 * application-data folder, with enum values written as camel-case strings. Load and Save both read
 * and write that same path with the same serializer options. Load falls back to the property
 * defaults whenever the file is missing, unreadable or malformed. Save silently drops I/O and
 * permission errors, so neither method ever reports a failure to its caller.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RawInputMacro.Core;

public sealed class UserSettings
{
    /// <summary>
    /// Shared by Load and Save so both directions use the same names and enum format; changing the
    /// naming policy would make properties in existing files go unmatched and fall back to
    /// defaults.
    /// </summary>
    internal static readonly JsonSerializerOptions s_options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// MouseMode and Layout have no initializer, so they take their enum's default value when the
    /// file leaves them out.
    /// </summary>
    public MouseCaptureMode MouseMode { get; set; }
    public bool UseScanCodes { get; set; } = false;
    public string VpnConfigRoot { get; set; } = string.Empty;
    public int VpnCooldownMinutes { get; set; } = 30;
    public bool VpnDisconnectOnExit { get; set; } = true;
    public string MacroLibraryFolder { get; set; } = string.Empty;
    public string RecoveryMacroPath { get; set; } = string.Empty;
    public int RecoveryMaxAttempts { get; set; } = 3;
    public InterfaceLayout Layout { get; set; }
    public string Palette { get; set; } = UiStyle.DefaultPaletteId;
    public bool FollowWindowsTheme { get; set; }
    public bool IpControlEnabled { get; set; }
    public string FontFamily { get; set; } = UiStyle.DefaultFontFamily;
    public float FontSize { get; set; } = 9f;

    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppFiles.Folder, AppFiles.Settings);

    public static UserSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return new UserSettings();
            }

            using FileStream stream = File.OpenRead(FilePath);
            // A file whose JSON is the literal null yields null here and also falls back to
            // defaults; properties absent from the file keep their initializer values.
            return JsonSerializer.Deserialize<UserSettings>(stream, s_options) ?? new UserSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only these failures are absorbed; any other exception propagates to the caller.
            return new UserSettings();
        }
    }

    public void Save()
    {
        try
        {
            string? directory = Path.GetDirectoryName(FilePath);
            if (directory is not null)
            {
                // CreateDirectory does nothing if the folder already exists, so this is needed
                // only on first save.
                Directory.CreateDirectory(directory);
            }

            using FileStream stream = File.Create(FilePath);
            JsonSerializer.Serialize(stream, this, s_options);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
