/*
 * One entry of a macro picker: the stored value (a file name, a path, or empty for a leading
 * entry) and the text the list shows.
 */
namespace App;

internal sealed class MacroFileItem(string value, string display)
{
    public string Value => value;

    public override string ToString() => display;
}
