/*
 * One entry of a macro picker: the stored value (a file name, a path, or empty for a leading
 * entry) and the text the list shows. Value, GetStoredPath and GetPath all give the stored value.
 */
namespace App;

internal sealed class MacroFileItem(string value, string display)
{
    public string Value => value;

    public string GetStoredPath() => Value;

    public string GetPath() => Value;

    public override string ToString() => display;
}
