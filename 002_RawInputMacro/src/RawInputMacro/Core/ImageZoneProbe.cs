/*
 * One watched screen zone of an advanced image check: its bounds, the reference image saved as
 * base64 PNG, and how it must match. GetReferenceBuffer decodes the reference into the BGRA layout
 * of ScreenCapture.ToBgraBuffer, so it compares byte for byte with a fresh capture of Bounds.
 */
using System.Text.Json.Serialization;
using Localization;
using RawInputMacro.Capture;

namespace RawInputMacro.Core;

public sealed class ImageZoneProbe
{
	public int X { get; set; }

	public int Y { get; set; }

	public int Width { get; set; }

	public int Height { get; set; }

	public string ImagePngBase64 { get; set; } = string.Empty;

	public double Threshold { get; set; } = 0.9;

	public int ChannelTolerance { get; set; } = 24;

	public bool ExpectPresent { get; set; } = true;

	public string Label { get; set; } = string.Empty;

	[JsonIgnore]
	public Rectangle Bounds => new(X, Y, Width, Height);

	[JsonIgnore]
	public bool IsDefined => Width > 0 && Height > 0 && !string.IsNullOrEmpty(ImagePngBase64);

	public ImageZoneProbe Clone()
	{
		return (ImageZoneProbe)MemberwiseClone();
	}

	/// <summary>
	/// Throws InvalidDataException when the zone has no image, the image can't be decoded, or its
	/// size differs from the zone's.
	/// </summary>
	public byte[] GetReferenceBuffer()
	{
		Bitmap bitmap;
		try
		{
			bitmap = ScreenCapture.FromPngBase64(ImagePngBase64);
		}
		catch (Exception ex) when (ex is FormatException or ArgumentException)
		{
			throw new InvalidDataException(UiStrings.ReferenceImageUnreadable(), ex);
		}

		using (bitmap)
		{
			if (bitmap.Width != Width || bitmap.Height != Height)
			{
				throw new InvalidDataException(UiStrings.ReferenceImageUnreadable());
			}

			return ScreenCapture.ToBgraBuffer(bitmap);
		}
	}
}
