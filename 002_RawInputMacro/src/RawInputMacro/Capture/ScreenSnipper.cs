/*
 * Lets the user drag out a rectangle over a frozen snapshot of the whole virtual desktop, and
 * returns its screen coordinates along with a cropped copy of its pixels. SelectRegionWithImage
 * captures the virtual screen once and shows SnipOverlay modally over that same area. It then
 * crops from the snapshot rather than capturing again, so the image matches what the user saw. The
 * overlay works in client coordinates, whose origin is the virtual screen's top-left, and the last
 * step adds that origin back. The result is null on cancel or on a too-small drag, and the caller
 * must dispose a returned selection.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using WinForms = System.Windows.Forms;
using SystemInformation = System.Windows.Forms.SystemInformation;

namespace RawInputMacro.Capture;

public static class ScreenSnipper
{
    /// <summary>
    /// Drags narrower or shorter than this many pixels count as accidental clicks and are
    /// discarded.
    /// </summary>
    private const int MinimumSelectionSize = 4;

    public static RegionSelection? SelectRegionWithImage()
    {
        // Spans every monitor, and its origin can be negative, for example X = -1920 when a
        // monitor sits left of the primary one.
        Rectangle virtualScreen = SystemInformation.VirtualScreen;

        using Bitmap screen = ScreenCapture.CaptureRegion(virtualScreen);
        Rectangle selected;
        using (SnipOverlay form = new(screen))
        {
            // Escape, a right click or closing the form by any other means gives a result other
            // than OK.
            if (form.ShowDialog() != WinForms.DialogResult.OK)
            {
                return null;
            }

            selected = form.SelectedRectangle;
        }

        if (selected.Width < MinimumSelectionSize || selected.Height < MinimumSelectionSize)
        {
            return null;
        }

        // Uses the snapshot's pixel format so the crop is a straight pixel copy.
        Bitmap crop = new(selected.Width, selected.Height, screen.PixelFormat);
        try
        {
            using Graphics graphics = Graphics.FromImage(crop);
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            // The selection can index the snapshot directly because the overlay's client origin
            // coincides with the snapshot's top-left pixel.
            graphics.DrawImage(screen, new Rectangle(0, 0, selected.Width, selected.Height), selected, GraphicsUnit.Pixel);
        }
        catch
        {
            crop.Dispose();
            throw;
        }

        // Example: virtual screen at (-1920, 0) and selection (2000, 100, 300, 200) give screen
        // bounds (80, 100, 300, 200).
        Rectangle screenBounds = new(virtualScreen.X + selected.X, virtualScreen.Y + selected.Y, selected.Width, selected.Height);
        return new RegionSelection(screenBounds, crop);
    }

    /// <summary>
    /// Owns the cropped image: disposing it disposes Image, while Bounds remains readable.
    /// </summary>
    public sealed class RegionSelection : IDisposable
    {
        internal RegionSelection(Rectangle bounds, Bitmap image)
        {
            Bounds = bounds;
            Image = image;
        }

        public Rectangle Bounds { get; }
        public Bitmap Image { get; }

        public void Dispose() => Image.Dispose();
    }

    /// <summary>
    /// Borderless, topmost form covering the virtual screen. It paints the snapshot dimmed and
    /// shows the selected area undimmed with a size caption. A left press records the origin,
    /// movement tracks the cursor, and a left release closes the form with OK.
    /// </summary>
    private sealed class SnipOverlay : Form
    {
        private static readonly Color Tint = Color.FromArgb(120, 0, 0, 0);
        private static readonly Color AccentBorder = Color.FromArgb(255, 90, 190, 255);

        private readonly Bitmap _screen;
        private readonly Rectangle _virtualScreen;
        private readonly Font _captionFont;

        /// <summary>
        /// Client coordinates; both start at (0,0), so before any press SelectedRectangle is empty
        /// and the hint is shown instead.
        /// </summary>
        private Point _origin;
        private Point _cursor;
        private bool _dragging;

        public SnipOverlay(Bitmap screen)
        {
            _screen = screen;
            _virtualScreen = SystemInformation.VirtualScreen;
            _captionFont = new Font(UiStyle.DefaultFontFamily, 9f, FontStyle.Regular);

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = _virtualScreen;
            TopMost = true;
            ShowInTaskbar = false;
            Cursor = Cursors.Cross;
            DoubleBuffered = true;
            // Sends key presses to the form first so Escape reaches OnKeyDown whatever control has
            // focus.
            KeyPreview = true;
            // Turning off scaling keeps one client pixel equal to one snapshot pixel, which the
            // painting and cropping depend on.
            AutoScaleMode = AutoScaleMode.None;
        }

        public Rectangle SelectedRectangle => Normalize(_origin, _cursor);

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Bounds are applied again once shown so the form still covers exactly the virtual
            // screen even if showing it moved or resized it.
            Bounds = _virtualScreen;
            Activate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            // Drawn unscaled at the client origin, so client pixel (x, y) shows snapshot pixel (x,
            // y).
            graphics.DrawImageUnscaled(_screen, 0, 0);

            using (SolidBrush dim = new(Tint))
            {
                graphics.FillRectangle(dim, ClientRectangle);
            }

            Rectangle selection = SelectedRectangle;
            if (selection.Width > 0 && selection.Height > 0)
            {
                // Identical source and destination rectangles repaint the undimmed snapshot over
                // the selection.
                graphics.DrawImage(_screen, selection, selection, GraphicsUnit.Pixel);
                using Pen border = new(AccentBorder, 1f);
                // DrawRectangle covers width + 1 pixels, so subtracting 1 keeps the border inside
                // the selection.
                graphics.DrawRectangle(border, selection.X, selection.Y, selection.Width - 1, selection.Height - 1);
                DrawSizeCaption(graphics, selection);
            }
            else
            {
                DrawHint(graphics);
            }

            base.OnPaint(e);
        }

        private void DrawSizeCaption(Graphics graphics, Rectangle selection)
        {
            string label = $"{selection.Width} × {selection.Height}";
            SizeF size = graphics.MeasureString(label, _captionFont);
            float x = selection.X;
            // The caption sits 6 pixels above the selection; if that would go above the overlay's
            // top, it moves inside the selection's top edge.
            float y = selection.Y - size.Height - 6;
            if (y < ClientRectangle.Top)
            {
                y = selection.Y + 6;
            }

            RectangleF background = new(x, y, size.Width + 10, size.Height + 4);
            using (SolidBrush backing = new(Color.FromArgb(220, 20, 20, 20)))
            {
                graphics.FillRectangle(backing, background);
            }

            using SolidBrush text = new(Color.White);
            graphics.DrawString(label, _captionFont, text, background.X + 5, background.Y + 2);
        }

        private void DrawHint(Graphics graphics)
        {
            SizeF size = graphics.MeasureString(Localization.UiStrings.SnipHint, _captionFont);
            Rectangle primary = Screen.PrimaryScreen?.Bounds ?? _virtualScreen;
            // Centres the hint on the primary monitor by turning its screen position into client
            // coordinates; with the virtual screen at X = -1920, a primary monitor at X = 0 starts
            // at client X 1920.
            float x = primary.X - _virtualScreen.X + (primary.Width - size.Width) / 2f;
            float y = primary.Y - _virtualScreen.Y + (primary.Height - size.Height) / 2f;
            RectangleF background = new(x - 12, y - 8, size.Width + 24, size.Height + 16);
            using (SolidBrush backing = new(Color.FromArgb(220, 20, 20, 20)))
            {
                graphics.FillRectangle(backing, background);
            }

            using SolidBrush text = new(Color.White);
            graphics.DrawString(Localization.UiStrings.SnipHint, _captionFont, text, x, y);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // A right click cancels even in the middle of a drag.
            if (e.Button == WinForms.MouseButtons.Right)
            {
                Cancel();
                return;
            }

            if (e.Button != WinForms.MouseButtons.Left)
            {
                return;
            }

            // Each new left press restarts the selection from this point.
            _origin = e.Location;
            _cursor = e.Location;
            _dragging = true;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!_dragging)
            {
                return;
            }

            _cursor = e.Location;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Releases of other buttons, or a release without a preceding left press, are ignored.
            if (e.Button != WinForms.MouseButtons.Left || !_dragging)
            {
                return;
            }

            _dragging = false;
            // The release point becomes the final corner, so the result reflects where the button
            // was let go.
            _cursor = e.Location;
            DialogResult = WinForms.DialogResult.OK;
            Close();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Cancel();
                return;
            }

            base.OnKeyDown(e);
        }

        private void Cancel()
        {
            DialogResult = WinForms.DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Makes the rectangle valid whatever the drag direction: origin (50, 40) and current (10,
        /// 100) give (10, 40, 40, 60).
        /// </summary>
        private static Rectangle Normalize(Point origin, Point current) => new(
            Math.Min(origin.X, current.X),
            Math.Min(origin.Y, current.Y),
            Math.Abs(origin.X - current.X),
            Math.Abs(origin.Y - current.Y));

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the font is owned here; the snapshot bitmap belongs to
                // SelectRegionWithImage, which disposes it.
                _captionFont.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
