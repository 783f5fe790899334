/*
 * Paints one of a fixed set of icon shapes, chosen by a ButtonKind value, into a rectangle given
 * by the caller, using one colour. Every shape is drawn on a 20-by-20 unit grid. Draw fits the
 * largest centred square into the rectangle and maps the grid onto it with a translate and a scale
 * transform. It then strokes or fills the shape. The caller's Graphics state is saved before any
 * change and restored at the end, so the smoothing mode and transforms do not leak out, and kinds
 * without a case draw nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace App;

internal static class IconPainter
{
    /// <summary>The icon shapes, one case each in Draw; None draws nothing.</summary>
    internal enum ButtonKind
    {
        None, Error, Warning, Play, Success, Progress, Attention, Critical, Important, Info, Secure,
        Plus, Minus, Folder, Link, Add, Remove, Edit, Delete, Copy, Refresh,
    }

    /// <summary>
    /// Degenerate input (kind None, or a zero or negative width or height) returns before the state
    /// is saved, so that path has nothing to restore.
    /// </summary>
    public static void Draw(Graphics graphics, ButtonKind iconKind, RectangleF iconBounds, Color iconColor)
    {
        if (iconKind == ButtonKind.None || iconBounds.Width <= 0 || iconBounds.Height <= 0)
        {
            return;
        }

        // Using the shorter side keeps the icon square, and the spare length on the longer side is
        // split evenly as margin. Example: bounds at (0,0), 40 wide and 30 high, give size 30,
        // scale 1.5 and an x offset of (40-30)/2 = 5, so the grid covers x 5..35 and y 0..30.
        var iconSize = Math.Min(iconBounds.Width, iconBounds.Height);
        var iconScale = iconSize / 20f;
        // Saved before SmoothingMode and the transforms change, because the Graphics belongs to
        // the caller and Restore must undo all three.
        var iconState = graphics.Save();

        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // GDI+ prepends transforms by default, so the later scale is applied to points first and
        // this offset stays in unscaled units, matching how it was computed.
        graphics.TranslateTransform(iconBounds.X + ((iconBounds.Width - iconSize) / 2f), iconBounds.Y + ((iconBounds.Height - iconSize) / 2f));
        // Pen widths are scaled too, so the 1.7-unit stroke below becomes about 2.55 pixels at
        // scale 1.5. Round caps and joins keep the ends of short strokes smooth.
        graphics.ScaleTransform(iconScale, iconScale);

        using Pen iconPen = new(iconColor, 1.7f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        using SolidBrush iconFillBrush = new(iconColor);

        // A kind with no case draws nothing, and the state is still restored below.
        switch (iconKind)
        {
            case ButtonKind.Error:
                // A filled circle 11 units across, centred on (10,10).
                graphics.FillEllipse(iconFillBrush, 4.5f, 4.5f, 11f, 11f);
                break;
            case ButtonKind.Warning:
                // A filled rounded square 10 units across, centred; the path is disposed as soon
                // as it has been filled.
                using (var warningPath = RoundedPaths.CreateRoundedPath(new RectangleF(5f, 5f, 10f, 10f), 1.5f))
                {
                    graphics.FillPath(iconFillBrush, warningPath);
                }

                break;
            case ButtonKind.Play:
                graphics.FillPolygon(iconFillBrush,
                [
                    new PointF(6f, 4f),
                    new PointF(16f, 10f),
                    new PointF(6f, 16f)
                ]);
                break;
            case ButtonKind.Success:
                // An open arc sweeping 250 degrees clockwise from its left side, with a
                // three-point arrowhead near its start at the upper left.
                graphics.DrawArc(iconPen, 5, 5, 11, 10, 180, 250);
                graphics.DrawLines(iconPen,
                [
                    new PointF(3f, 7f),
                    new PointF(5.2f, 10.4f),
                    new PointF(8.6f, 8.6f)
                ]);
                break;
            case ButtonKind.Progress:
                // The mirror of the Success shape: the arc starts at 110 degrees and the arrowhead
                // sits on the right.
                graphics.DrawArc(iconPen, 4, 5, 11, 10, 110, 250);
                graphics.DrawLines(iconPen,
                [
                    new PointF(17f, 7f),
                    new PointF(14.8f, 10.4f),
                    new PointF(11.4f, 8.6f)
                ]);
                break;
            case ButtonKind.Attention:
                graphics.DrawEllipse(iconPen, 7.2f, 7.2f, 5.6f, 5.6f);

                // Eight rays at 45-degree steps reach from radius 5.2, the outer circle's edge,
                // out to 7.6 around (10,10). Example: rayIndex 2 gives angle π/2, start (10,15.2)
                // and end (10,17.6), a ray pointing down because y grows downward.
                for (var rayIndex = 0; rayIndex < 8; rayIndex++)
                {
                    var rayAngle = rayIndex * Math.PI / 4d;
                    var start = new PointF(10f + ((float)Math.Cos(rayAngle) * 5.2f), 10f + ((float)Math.Sin(rayAngle) * 5.2f));
                    var end = new PointF(10f + ((float)Math.Cos(rayAngle) * 7.6f), 10f + ((float)Math.Sin(rayAngle) * 7.6f));
                    graphics.DrawLine(iconPen, start, end);
                }

                graphics.DrawEllipse(iconPen, 4.8f, 4.8f, 10.4f, 10.4f);
                break;
            case ButtonKind.Critical:
                // Three horizontal bars, 4 units apart.
                graphics.DrawLine(iconPen, 4f, 6f, 16f, 6f);
                graphics.DrawLine(iconPen, 4f, 10f, 16f, 10f);
                graphics.DrawLine(iconPen, 4f, 14f, 16f, 14f);
                break;
            case ButtonKind.Important:
                // Three outlined rounded boxes, two at the top and one centred below. A horizontal
                // line joins the top pair, and a vertical line runs from that link down to the top
                // of the lower box at y 12.
                using (var flagPath = RoundedPaths.CreateRoundedPath(new RectangleF(2.5f, 3f, 6f, 5f), 1.2f))
                using (var userPath = RoundedPaths.CreateRoundedPath(new RectangleF(11.5f, 3f, 6f, 5f), 1.2f))
                using (var boardPath = RoundedPaths.CreateRoundedPath(new RectangleF(7f, 12f, 6f, 5f), 1.2f))
                {
                    graphics.DrawPath(iconPen, flagPath);
                    graphics.DrawPath(iconPen, userPath);
                    graphics.DrawPath(iconPen, boardPath);
                }

                graphics.DrawLine(iconPen, 8.5f, 5.5f, 11.5f, 5.5f);
                graphics.DrawLine(iconPen, 10f, 8f, 10f, 12f);
                break;
            case ButtonKind.Info:
                // Three lines, each with a filled dot to its left.
                graphics.DrawLine(iconPen, 7f, 5f, 17f, 5f);
                graphics.DrawLine(iconPen, 7f, 10f, 17f, 10f);
                graphics.DrawLine(iconPen, 7f, 15f, 17f, 15f);
                graphics.FillEllipse(iconFillBrush, 2.5f, 4f, 2f, 2f);
                graphics.FillEllipse(iconFillBrush, 2.5f, 9f, 2f, 2f);
                graphics.FillEllipse(iconFillBrush, 2.5f, 14f, 2f, 2f);
                break;
            case ButtonKind.Secure:
                // A 290-degree arc with an arrowhead at its upper-left end, and a small filled
                // triangle in the centre.
                graphics.DrawArc(iconPen, 4, 4, 12, 12, 200, 290);
                graphics.DrawLines(iconPen,
                [
                    new PointF(4f, 3f),
                    new PointF(4.2f, 7f),
                    new PointF(8f, 6.6f)
                ]);
                graphics.FillPolygon(iconFillBrush,
                [
                    new PointF(8.5f, 7.5f),
                    new PointF(13f, 10f),
                    new PointF(8.5f, 12.5f)
                ]);
                break;
            case ButtonKind.Plus:
                graphics.DrawLine(iconPen, 10f, 4.5f, 10f, 15.5f);
                graphics.DrawLine(iconPen, 4.5f, 10f, 15.5f, 10f);
                break;
            case ButtonKind.Minus:
                graphics.DrawLine(iconPen, 4.5f, 10f, 15.5f, 10f);
                break;
            case ButtonKind.Folder:
                // Four L-shaped brackets at the corners of the square from 3.5 to 16.5, leaving
                // the middle of each side open.
                graphics.DrawLines(iconPen,
                [
                    new PointF(3.5f, 7.5f),
                    new PointF(3.5f, 3.5f),
                    new PointF(7.5f, 3.5f)
                ]);
                graphics.DrawLines(iconPen,
                [
                    new PointF(12.5f, 3.5f),
                    new PointF(16.5f, 3.5f),
                    new PointF(16.5f, 7.5f)
                ]);
                graphics.DrawLines(iconPen,
                [
                    new PointF(16.5f, 12.5f),
                    new PointF(16.5f, 16.5f),
                    new PointF(12.5f, 16.5f)
                ]);
                graphics.DrawLines(iconPen,
                [
                    new PointF(7.5f, 16.5f),
                    new PointF(3.5f, 16.5f),
                    new PointF(3.5f, 12.5f)
                ]);
                break;
            case ButtonKind.Link:
                // A check mark drawn with its own thicker 2.2-unit pen; the using block disposes
                // it after drawing.
                var linkPen = new Pen(iconColor, 2.2f)
                {
                    StartCap = LineCap.Round,
                    EndCap = LineCap.Round,
                    LineJoin = LineJoin.Round
                };

                using (linkPen)
                {
                    graphics.DrawLines(linkPen,
                    [
                        new PointF(4.5f, 10.5f),
                        new PointF(8.5f, 14.5f),
                        new PointF(15.5f, 6f)
                    ]);
                }
                break;
            case ButtonKind.Add:
                // Two diagonals forming a cross.
                graphics.DrawLine(iconPen, 5.5f, 5.5f, 14.5f, 14.5f);
                graphics.DrawLine(iconPen, 14.5f, 5.5f, 5.5f, 14.5f);
                break;
            case ButtonKind.Remove:
                // A chevron pointing down.
                graphics.DrawLines(iconPen,
                [
                    new PointF(5.5f, 8f),
                    new PointF(10f, 12.5f),
                    new PointF(14.5f, 8f)
                ]);
                break;
            case ButtonKind.Edit:
                // A chevron pointing up.
                graphics.DrawLines(iconPen,
                [
                    new PointF(5.5f, 12f),
                    new PointF(10f, 7.5f),
                    new PointF(14.5f, 12f)
                ]);
                break;
            case ButtonKind.Delete:
                using (var markerPath = new GraphicsPath())
                {
                    markerPath.AddLines(
                    [
                        new PointF(10f, 2.5f),
                        new PointF(18f, 17f),
                        new PointF(2f, 17f)
                    ]);
                    // Closing the figure joins the third side to the first with a rounded corner
                    // instead of leaving two capped ends.
                    markerPath.CloseFigure();
                    graphics.DrawPath(iconPen, markerPath);
                }

                // A vertical stroke with a dot beneath it, placed inside the triangle as an
                // exclamation mark.
                graphics.DrawLine(iconPen, 10f, 8f, 10f, 12f);
                graphics.FillEllipse(iconFillBrush, 9.1f, 13.6f, 1.8f, 1.8f);
                break;
            case ButtonKind.Copy:
                // A globe: outer circle, a narrow ellipse as the meridian, the equator, and two
                // shorter latitude lines. At y 6.5 the circle spans about x 3.94..16.06, so the
                // 4.4..15.6 lines stay inside it.
                graphics.DrawEllipse(iconPen, 3f, 3f, 14f, 14f);
                graphics.DrawEllipse(iconPen, 7f, 3f, 6f, 14f);
                graphics.DrawLine(iconPen, 3f, 10f, 17f, 10f);
                graphics.DrawLine(iconPen, 4.4f, 6.5f, 15.6f, 6.5f);
                graphics.DrawLine(iconPen, 4.4f, 13.5f, 15.6f, 13.5f);
                break;
            case ButtonKind.Refresh:
                // A trash can: lid line, a handle above it, and a body that narrows from 10 units
                // wide at the top to 8 at the bottom.
                graphics.DrawLine(iconPen, 3.5f, 5.5f, 16.5f, 5.5f);
                graphics.DrawLines(iconPen,
                [
                    new PointF(8f, 5.5f),
                    new PointF(8f, 3.5f),
                    new PointF(12f, 3.5f),
                    new PointF(12f, 5.5f)
                ]);
                graphics.DrawLines(iconPen,
                [
                    new PointF(5f, 5.5f),
                    new PointF(6f, 16.5f),
                    new PointF(14f, 16.5f),
                    new PointF(15f, 5.5f)
                ]);
                break;
        }

        // Undoes the smoothing mode and both transforms set above.
        graphics.Restore(iconState);
    }
}
