using System;
using System.IO;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using AlnoTo.Layout.Svg;
using Wellavik.PDFTools.Authoring;
using Wellavik.PDFTools.Svg;

namespace Wellavik.PDFTools.Layout
{
    /// <summary>
    /// A layout object that places an SVG image.
    ///
    /// <para>The SVG is parsed once, at construction, so a document that cannot
    /// be read is refused up front, and every later Layout call measures and
    /// draws the same content.</para>
    ///
    /// <para>Constructs that cannot be brought in are dropped and listed in
    /// <see cref="Report"/>.</para>
    /// </summary>
    public sealed class SvgFrame : LayoutObject, ISvgRahmen
    {
        /// <summary>
        /// Creates an SVG frame from an SVG document's bytes.
        /// </summary>
        /// <param name="svgBytes">The SVG document.</param>
        /// <param name="options">
        /// The options to parse the document with, or <c>null</c> to take the
        /// file as it is.
        /// </param>
        public SvgFrame(ReadOnlyMemory<byte> svgBytes, SvgOptions? options = null)
        {
            // Empty input is refused before SvgGraphic.Parse runs.
            if (svgBytes.IsEmpty)
                throw new ArgumentNullException(nameof(svgBytes), "SVG-Daten sind leer.");

            SvgGraphic graphic;
            try
            {
                // Parsing with a null Options takes the file as it is.
                graphic = SvgGraphic.Parse(svgBytes, options);
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            {
                // Only InvalidDataException and NotSupportedException become an ArgumentException,
                // with the message and the inner exception kept. Other exceptions pass through
                // unchanged.
                throw new ArgumentException(
                    "Die SVG-Daten liessen sich nicht umsetzen: " + ex.Message,
                    nameof(svgBytes), ex);
            }

            SvgBytes = svgBytes;
            Options = options;
            SourceWidth = graphic.WidthPoints;
            SourceHeight = graphic.HeightPoints;
            // The report is taken at construction. A clone parses the same bytes with the same
            // options and so produces its own report.
            Report = graphic.Report;
        }

        /// <summary>
        /// The original SVG document bytes.
        /// </summary>
        public ReadOnlyMemory<byte> SvgBytes { get; }

        /// <summary>
        /// The options the document was parsed with, or <c>null</c>.
        /// </summary>
        public SvgOptions? Options { get; }

        /// <summary>
        /// Width of the SVG content in points (72 ppi).
        /// </summary>
        public double SourceWidth { get; }

        /// <summary>
        /// Height of the SVG content in points (72 ppi).
        /// </summary>
        public double SourceHeight { get; }

        /// <summary>
        /// How completely the file was brought in: which constructs were dropped.
        /// </summary>
        public SvgConversionReport Report { get; }

        /// <summary>
        /// The source path (ExportRaw makes it the placeholder name).
        /// </summary>
        public string? SourcePath { get; set; }

        /// <summary>
        /// Whether the graphic keeps its proportion when the frame is resized
        /// (the default; an empty margin is then left over).
        ///
        /// <para>Off, the graphic is stretched to fill the frame exactly, so a
        /// drawing that came from a designer's tool may end up distorted.</para>
        /// </summary>
        public bool PreserveAspectRatio { get; set; } = true;

        /// <summary>
        /// Creates a copy with the same document and settings.
        /// </summary>
        public override LayoutObject Clone()
        {
            // Copies through the constructor with the same Options, so the clone parses the
            // document again.
            var clone = new SvgFrame(SvgBytes, Options)
            {
                PreserveAspectRatio = PreserveAspectRatio,
                SourcePath = SourcePath,
            };
            CopyBaseTo(clone);
            return clone;
        }

        public override LayoutResult Layout(Size available)
        {
            // Free frame: described at its drawn size, which is the SVG's own
            // size when no frame size was set.
            if (Sizing == SizingMode.AutoSize)
            {
                // In free sizing the height follows the SVG's proportion. For example, width 150
                // on a 300 × 200 graphic gives 150 × 100.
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
            var whole = new SvgFrame(SvgBytes, Options) { PreserveAspectRatio = PreserveAspectRatio };
            CopyBaseTo(whole);
            // Reached only when the frame exceeds the area by more than 0.001. A fresh frame with
            // the same bytes, options and settings is handed on as the remainder.
            return new LayoutResult(new Size(0, 0), FrameSize, whole);
        }

        public override void Draw(IZeichenflaeche canvas, double originX, double originY)
        {
            ArgumentNullException.ThrowIfNull(canvas);

            double x = originX + X;
            double y = originY + Y;
            if (!double.IsFinite(x) || !double.IsFinite(y)
                || !double.IsFinite(FrameSize.Width) || !double.IsFinite(FrameSize.Height)
                || FrameSize.Width <= 0 || FrameSize.Height <= 0)
                return;

            double angle = double.IsFinite(Rotation) ? Rotation : 0;
            double opacity = double.IsFinite(Opacity) ? Opacity : 1;

            // Save and Restore are issued only when rotation, opacity or flipping changes the
            // state.
            bool wrapped = angle != 0 || opacity != 1 || FlipH || FlipV;
            if (wrapped)
            {
                canvas.Save();

                ApplyObjectTransform(canvas, angle,
                    x + FrameSize.Width / 2, y + FrameSize.Height / 2);

                if (opacity != 1)
                    canvas.SetOpacity(opacity);
            }

            // Drawing receives the bytes and Options again rather than the parsed graphic, so both
            // fitting modes work from the same source the constructor accepted.
            if (PreserveAspectRatio)
                ZeichenflaecheFachrahmen.DrawSvgInFrame(ZeichenflaechePdf.Pdf(canvas), SvgBytes,
                    x, y, FrameSize.Width, FrameSize.Height, Options);
            else
                ZeichenflaecheFachrahmen.DrawSvg(ZeichenflaechePdf.Pdf(canvas), SvgBytes,
                    x, y, FrameSize.Width, FrameSize.Height, Options);

            if (wrapped)
                canvas.Restore();
        }
    }
}
