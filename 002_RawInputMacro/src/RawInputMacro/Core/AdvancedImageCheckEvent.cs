/*
 * Watches two zones until one of them is satisfied: zone A sends playback on along the default
 * output, zone B along the branch-B port. SecondaryMacroPath only carries the branch-B macro from
 * the dialog to the graph, where it becomes a macro-call node (MacroGraph.SetBranchMacro).
 */
using System.Globalization;
using Localization;

namespace RawInputMacro.Core;

public sealed class AdvancedImageCheckEvent : MacroEvent
{
	public ImageZoneProbe BranchA { get; set; } = new();

	public ImageZoneProbe BranchB { get; set; } = new();

	public string SecondaryMacroPath { get; set; } = string.Empty;

	public int TimeoutMs { get; set; } = 10000;

	public int PollIntervalMs { get; set; } = 250;

	public override string Describe()
	{
		return string.Format(CultureInfo.CurrentCulture, UiStrings.AdvancedCheckDescribeFormat(),
			BranchA.Width, BranchA.Height, BranchA.X, BranchA.Y,
			BranchB.Width, BranchB.Height, BranchB.X, BranchB.Y, TimeoutMs / 1000d);
	}
}
