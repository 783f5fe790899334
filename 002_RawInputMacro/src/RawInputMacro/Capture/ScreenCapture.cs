/*
 * Moves pixels between the screen, bitmaps, flat byte buffers and base64 PNG text. CaptureRegion
 * copies a screen rectangle into a new bitmap. ToBgraBuffer flattens any bitmap into tightly
 * packed 4-byte pixels. ToPngBase64 and FromPngBase64 round-trip a bitmap through PNG text, and
 * the decoder always returns 32bpp ARGB. Each method that creates a bitmap disposes it if drawing
 * fails, and otherwise hands ownership of the returned bitmap to the caller.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RawInputMacro.Capture;

public static class ScreenCapture
{
    public static Bitmap CaptureRegion(Rectangle bounds)
    {
        // Zero or negative sizes throw before any bitmap is allocated.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(bounds.Width, 0);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(bounds.Height, 0);

        Bitmap bitmap = new(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);
        try
        {
            using Graphics graphics = Graphics.FromImage(bitmap);
            // Source coordinates are screen coordinates and may be negative on multi-monitor
            // desktops; they land at the bitmap's top-left.
            graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }

        return bitmap;
    }

    public static byte[] ToBgraBuffer(Bitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);

        Rectangle rectangle = new(0, 0, bitmap.Width, bitmap.Height);
        // Locking as 32bpp ARGB converts from whatever format the bitmap stores, so every pixel
        // comes out as 4 bytes in GDI+ memory order: blue, green, red, alpha.
        BitmapData data = bitmap.LockBits(rectangle, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // Example: a 3×2 bitmap gives rowWidth 12 and a 24-byte buffer. Copying row by row
            // through Stride keeps this packing correct whatever row pitch LockBits reports.
            int rowWidth = bitmap.Width * 4;
            byte[] buffer = new byte[rowWidth * bitmap.Height];

            for (int row = 0; row < bitmap.Height; row++)
            {
                Marshal.Copy(IntPtr.Add(data.Scan0, row * data.Stride), buffer, row * rowWidth, rowWidth);
            }

            return buffer;
        }
        finally
        {
            // Runs even if a copy throws, so the bitmap is never left locked.
            bitmap.UnlockBits(data);
        }
    }

    public static string ToPngBase64(Bitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);

        using MemoryStream stream = new();
        bitmap.Save(stream, ImageFormat.Png);
        return Convert.ToBase64String(stream.ToArray());
    }

    public static Bitmap FromPngBase64(string base64)
    {
        ArgumentNullException.ThrowIfNull(base64);

        using MemoryStream stream = new(Convert.FromBase64String(base64));
        using Bitmap source = new(stream);
        // Redrawing into a fresh bitmap removes any tie to the stream, which GDI+ needs kept open
        // for stream-loaded images, and fixes the pixel format.
        Bitmap bitmap = new(source.Width, source.Height, PixelFormat.Format32bppArgb);
        try
        {
            using Graphics graphics = Graphics.FromImage(bitmap);
            // SourceCopy writes alpha directly instead of blending onto the empty target;
            // nearest-neighbor with half-pixel offset keeps the 1:1 copy exact.
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            graphics.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height));
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }

        return bitmap;
    }
}
