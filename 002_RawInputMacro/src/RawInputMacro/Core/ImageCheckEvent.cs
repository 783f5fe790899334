/*
 * Waits until a screen region matches (or stops matching) a reference image. A TimeoutMs of 0
 * means a single look; otherwise the region is polled every PollIntervalMs until the timeout.
 */
using System.Globalization;
using Localization;

namespace RawInputMacro.Core;

public sealed class ImageCheckEvent : MacroEvent
{
	public int X { get; set; }

	public int Y { get; set; }

	public int Width { get; set; }

	public int Height { get; set; }

	public string ImagePngBase64 { get; set; } = string.Empty;

	/// <summary>Similarity from 0 to 1 that counts as a match.</summary>
	public double Threshold { get; set; } = 0.9;

	/// <summary>Largest per-channel difference (0-255) at which two pixels still count as equal.</summary>
	public int ChannelTolerance { get; set; } = 24;

	public bool ExpectPresent { get; set; } = true;

	public int TimeoutMs { get; set; } = 5000;

	public int PollIntervalMs { get; set; } = 250;

	public string Label { get; set; } = string.Empty;

	/// <summary>The same zone, image and match rule as a probe, for the shared evaluator.</summary>
	public ImageZoneProbe ToProbe()
	{
		return new ImageZoneProbe
		{
			X = X, Y = Y, Width = Width, Height = Height, ImagePngBase64 = ImagePngBase64,
			Threshold = Threshold, ChannelTolerance = ChannelTolerance, ExpectPresent = ExpectPresent, Label = Label,
		};
	}

	public override string Describe()
	{
		return string.Format(CultureInfo.CurrentCulture, UiStrings.ImageCheckDescribeFormat(),
			ExpectPresent ? UiStrings.ImageCheckExpectPresent : UiStrings.ImageCheckExpectAbsent, Width, Height, X, Y, Threshold * 100d);
	}
}
