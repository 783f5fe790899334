/*
 * Carries the result of an edit: Succeed fills Label and Focus with a null Refusal, while Refuse
 * sets only Refusal.
 */
namespace RawInputMacro.Core;

public sealed record EditOutcome(bool Done, string Label, string Focus, string Refusal)
{
	internal static EditOutcome Succeed(string label, string focus)
	{
		return new EditOutcome(true, label, focus, null);
	}

	internal static EditOutcome Refuse(string refusal)
	{
		return new EditOutcome(false, null, null, refusal);
	}
}
