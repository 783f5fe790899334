/*
 * Names of the program's own files: the settings live in this folder under the roaming
 * application data, where the installer also looks for them.
 */
namespace RawInputMacro.Core;

internal static class AppFiles
{
	public const string Folder = "RawInputMacro";

	public const string Settings = "settings.json";
}
