/*
 * Records one key press or release by virtual key and scan code. Describe builds its text from the
 * key name, then UiStrings.au, then nw or nW chosen by IsKeyUp, and adds nX only when IsExtended.
 */
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace RawInputMacro.Core;

public sealed class KeyboardEvent : MacroEvent
{
	public ushort VirtualKey { get; set; }

	public ushort ScanCode { get; set; }

	public bool IsExtended { get; set; }

	public bool IsKeyUp { get; set; }

	/// <summary>
	/// Computed from VirtualKey, so it is left out of JSON; a code that has no Keys name prints as
	/// its number.
	/// </summary>
	[JsonIgnore]
	public string KeyName => ((Keys)VirtualKey).ToString();

	public override string Describe()
	{
		return KeyName + Localization.UiStrings.au() + (IsKeyUp ? Localization.UiStrings.nw() : Localization.UiStrings.nW()) + (IsExtended ? Localization.UiStrings.nX() : string.Empty);
	}
}
