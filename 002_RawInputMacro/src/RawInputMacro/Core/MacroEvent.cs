/*
 * Abstract base for recorded macro events. System.Text.Json writes a "type" discriminator naming
 * the concrete subclass, so a saved list of MacroEvent values reads back as the right derived
 * types.
 */
using System.Text.Json.Serialization;

namespace RawInputMacro.Core;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(KeyboardEvent), "keyboard")]
[JsonDerivedType(typeof(MouseMoveAbsoluteEvent), "mouseMoveAbsolute")]
[JsonDerivedType(typeof(RawMouseReportEvent), "rawMouseReport")]
[JsonDerivedType(typeof(MouseButtonEvent), "mouseButton")]
[JsonDerivedType(typeof(MouseWheelEvent), "mouseWheel")]
[JsonDerivedType(typeof(ImageCheckEvent), "imageCheck")]
[JsonDerivedType(typeof(IpCheckEvent), "ipCheck")]
[JsonDerivedType(typeof(AdvancedImageCheckEvent), "advancedImageCheck")]
public abstract class MacroEvent
{
	/// <summary>
	/// Output ports of an advanced image check: branch A continues on the default output, branch B
	/// leaves on its own port.
	/// </summary>
	public const string KindImageCheck = MacroNode.DefaultOutput;

	public const string KindImageCheckAlt = "branchB";

	public abstract string Describe();

	/// <summary>
	/// Event time in milliseconds, held as a double so fractional values survive a save and load.
	/// </summary>
	public double TimeMs { get; set; }
}
