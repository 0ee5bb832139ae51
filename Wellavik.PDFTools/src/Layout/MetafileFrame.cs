using System;
using System.IO;
using AlnoTo.Layout;
using Wellavik.PDFTools.Metafile;

namespace Wellavik.PDFTools.Layout
{
    /// <summary>
    /// A layout object that places a Windows metafile.
    ///
    /// <para>The metafile is parsed once, at construction, so a <c>.emf</c> or
    /// <c>.wmf</c> that cannot be read is refused up front, and every later
    /// Layout call measures and draws the same strokes.</para>
    ///
    /// <para>The metafile is reproduced, not converted: recorded paths, brushes
    /// and pens come out as native vector elements of the surface, so a logo
    /// that came from CAD or an illustration program stays as sharp as the
    /// original drawing.</para>
    /// </summary>
    public sealed class MetafileFrame : LayoutObject
    {
        /// <summary>
        /// Longest edge, in points, of a metafile page.
        ///
        /// <para>A device-dependent metafile without its own page header records
        /// its bounds in pixels, so a device with a very high resolution yields
        /// pages of tens of thousands of points; the fallback size then keeps the
        /// frame usable. Recorded coordinates are independent of this value.</para>
        /// </summary>
        private const double MaxEdge = 5000;

        private readonly Wellavik.PDFTools.Metafile.MetafileDrawing _drawing;

        /// <summary>
        /// Creates a metafile frame from the bytes of an EMF or WMF file.
        /// </summary>
        public MetafileFrame(ReadOnlyMemory<byte> metafileBytes)
        {
            // Empty input is refused before the reader runs, so MetafileReader.Read never sees
            // zero bytes.
            if (metafileBytes.IsEmpty)
                throw new ArgumentNullException(nameof(metafileBytes), "Metadatei-Bytes sind leer.");

            // Only InvalidDataException and NotSupportedException become an ArgumentException,
            // with the reader's message and the inner exception kept. Any other exception from the
            // reader passes through unchanged.
            try { _drawing = MetafileReader.Read(metafileBytes); }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            {
                throw new ArgumentException(
                    "Die Bytes liessen sich nicht als Metadatei lesen: " + ex.Message,
                    nameof(metafileBytes), ex);
            }

            // Set only after a successful read. Because of Clamp, SourceWidth and SourceHeight
            // always lie in (1, MaxEdge] or equal 200, so the divisions in Layout and Draw have a
            // positive divisor.
            MetafileBytes = metafileBytes;
            // For example, a recorded width of 30000 becomes 5000, 800 stays 800, and 0, 1 or NaN
            // become 200.
            SourceWidth = Clamp(_drawing.Width);
            SourceHeight = Clamp(_drawing.Height);
        }

        /// <summary>
        /// The original file bytes, EMF or WMF.
        /// </summary>
        public ReadOnlyMemory<byte> MetafileBytes { get; }

        /// <summary>
        /// Whether the bytes are an enhanced (EMF) rather than a classic (WMF) metafile;
        /// computed from the magic number when asked, never stored.
        /// </summary>
        public bool IsEmf => MetafileReader.IsEmf(MetafileBytes.Span);

        /// <summary>
        /// Width of the metafile page, clamped to a usable size.
        ///
        /// <para>A device-dependent metafile without its own page header records
        /// its bounds in pixels, so a device with a very high resolution yields
        /// pages of tens of thousands of points. The fallback size keeps the
        /// frame usable; recorded coordinates are independent of it.</para>
        /// </summary>
        public double SourceWidth { get; }

        /// <summary>
        /// Height of the metafile page, clamped to a usable size.
        /// </summary>
        public double SourceHeight { get; }

        /// <summary>
        /// The source path (ExportRaw makes it the placeholder name).
        /// </summary>
        public string? SourcePath { get; set; }

        /// <summary>
        /// Whether the metafile keeps its proportion when the frame is resized
        /// (the default; an empty margin is then left over).
        ///
        /// <para>Off, the metafile is stretched to fill the frame exactly, so a
        /// drawing that came from CAD or an illustration program may end up
        /// distorted.</para>
        /// </summary>
        public bool PreserveAspectRatio { get; set; } = true;

        /// <summary>
        /// Creates a copy with the same bytes and settings.
        /// </summary>
        public override LayoutObject Clone()
        {
            // The clone goes through the constructor, so the bytes are parsed again and the clone
            // gets its own drawing. CopyBaseTo then copies the base-class state.
            var clone = new MetafileFrame(MetafileBytes)
            {
                PreserveAspectRatio = PreserveAspectRatio,
                SourcePath = SourcePath,
            };
            CopyBaseTo(clone);
            return clone;
        }

        public override LayoutResult Layout(Size available)
        {
            // Free frame: described at its drawn size, which is the page size
            // when no frame size was set.
            if (Sizing == SizingMode.AutoSize)
            {
                // In free sizing only FrameSize.Width is used, and the height follows the page
                // proportion. For example, width 100 on a 400 × 200 page gives 100 × 50.
                Size s = FrameSize.Width > 0
                    ? new Size(FrameSize.Width, FrameSize.Width * SourceHeight / SourceWidth)
                    : new Size(SourceWidth, SourceHeight);
                return new LayoutResult(s, s, null);
            }

            // The frame fits as it stands.
            if (FrameSize.Width <= available.Width + 0.001
                && FrameSize.Height <= available.Height + 0.001)
                return new LayoutResult(FrameSize, FrameSize, null);

            // Larger than the available area: no boundary inside the drawing;
            // the containing cell moves it or shrinks it.
            var whole = new MetafileFrame(MetafileBytes) { PreserveAspectRatio = PreserveAspectRatio };
            CopyBaseTo(whole);
            // Reached when the frame exceeds the area by more than 0.001 in either direction.
            // Nothing is placed here (fitted size 0 × 0), and a fresh frame carrying the bytes and
            // settings is handed on as the remainder.
            return new LayoutResult(new Size(0, 0), FrameSize, whole);
        }

        public override void Draw(IZeichenflaeche canvas, double originX, double originY)
        {
            ArgumentNullException.ThrowIfNull(canvas);

            double x = originX + X;
            double y = originY + Y;
            // Non-finite positions and empty or non-finite sizes draw nothing. This returns before
            // Save, so the canvas is left untouched.
            if (!double.IsFinite(x) || !double.IsFinite(y)
                || !double.IsFinite(FrameSize.Width) || !double.IsFinite(FrameSize.Height)
                || FrameSize.Width <= 0 || FrameSize.Height <= 0
                || SourceWidth <= 0 || SourceHeight <= 0)
                return;

            // A NaN or infinite rotation counts as 0, and such an opacity counts as 1.
            double angle = double.IsFinite(Rotation) ? Rotation : 0;
            double opacity = double.IsFinite(Opacity) ? Opacity : 1;

            // Always paired with the Restore below. That Restore undoes the transform, opacity,
            // clip, translation and scale in one step.
            canvas.Save();

            // The rotation turns about the centre of the frame, not its corner.
            ApplyObjectTransform(canvas, angle,
                x + FrameSize.Width / 2, y + FrameSize.Height / 2);

            if (opacity != 1)
                canvas.SetOpacity(opacity);

            // Metafile drawing must never spill into neighbouring content.
            canvas.ClipRectangle(x, y, FrameSize.Width, FrameSize.Height);

            // Scales the metafile page into the frame; with the proportion kept,
            // it is centred in the frame.
            double scaleX, scaleY, dx, dy;
            // With the proportion kept, the smaller ratio wins and the leftover is split evenly.
            // For example, a 300 × 100 frame and a 200 × 200 page give s = 0.5, a 100 × 100
            // drawing, dx = x + 100 and dy = y.
            if (PreserveAspectRatio)
            {
                double s = Math.Min(FrameSize.Width / SourceWidth,
                                    FrameSize.Height / SourceHeight);
                scaleX = scaleY = s;
                dx = x + (FrameSize.Width - SourceWidth * s) / 2;
                dy = y + (FrameSize.Height - SourceHeight * s) / 2;
            }
            else
            {
                scaleX = FrameSize.Width / SourceWidth;
                scaleY = FrameSize.Height / SourceHeight;
                dx = x;
                dy = y;
            }
            // Translate comes before Scale, so dx and dy are in page units and the metafile's own
            // coordinates are the ones scaled.
            canvas.Translate(dx, dy);
            canvas.Scale(scaleX, scaleY);

            MetafileToPdf.PaintOnto(canvas, _drawing, SourceHeight);

            canvas.Restore();
        }

        /// <summary>
        /// Any non-finite value, or a value of 1 or less, falls back to 200. Larger values are
        /// capped at MaxEdge.
        /// </summary>
        private static double Clamp(double value)
            => double.IsFinite(value) && value > 1 ? Math.Min(value, MaxEdge) : 200;
    }
}
