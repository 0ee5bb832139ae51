using System;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;

namespace Wellavik.PDFTools.Layout
{
    /// <summary>
    /// A layout object that places one page of an existing PDF — a signed
    /// acceptance form, an attached certificate, a pre-printed letterhead —
    /// as is: its text stays text, vector shapes stay vectors, and embedded
    /// photographs are handed over without recompression.
    ///
    /// <para>The source file is measured once, when the object is created, so
    /// <see cref="LayoutObject.Layout"/> answers from stored values and every
    /// Layout call gives the same answer; a file that cannot be read is refused
    /// up front.</para>
    /// </summary>
    public sealed class PdfPageFrame : LayoutObject
    {
        /// <summary>
        /// Creates a frame for a page of an existing pdf.
        /// </summary>
        /// <param name="pdfBytes">The source file's bytes.</param>
        /// <param name="pageIndex">Zero-based index of the page to place.</param>
        /// <param name="box">Page box to take the page from; the media box by default.</param>
        public PdfPageFrame(ReadOnlyMemory<byte> pdfBytes, int pageIndex = 0,
                            PdfPageBox box = PdfPageBox.Media)
        {
            // Empty input is refused before PdfPageSource.Measure runs.
            if (pdfBytes.IsEmpty)
                throw new ArgumentNullException(nameof(pdfBytes), "PDF-Daten sind leer.");

            // Measures the requested page once; everything after answers from
            // these values.
            (double width, double height) = PdfPageSource.Measure(pdfBytes, pageIndex, box);

            // Stored only after Measure returns. This constructor catches nothing, so whatever
            // Measure throws for an unreadable file or page reaches the caller unchanged.
            PdfBytes = pdfBytes;
            PageIndex = pageIndex;
            Box = box;
            SourceWidth = width;
            SourceHeight = height;
        }

        /// <summary>
        /// The source file's bytes.
        /// </summary>
        public ReadOnlyMemory<byte> PdfBytes { get; }

        /// <summary>
        /// Zero-based index of the placed page.
        /// </summary>
        public int PageIndex { get; }

        /// <summary>
        /// The page box the page is taken from.
        /// </summary>
        public PdfPageBox Box { get; }

        /// <summary>
        /// Width of the placed page, in points (72 ppi).
        /// </summary>
        public double SourceWidth { get; }

        /// <summary>
        /// Height of the placed page, in points (72 ppi).
        /// </summary>
        public double SourceHeight { get; }

        /// <summary>
        /// The source path (ExportRaw makes it the placeholder name).
        /// </summary>
        public string? SourcePath { get; set; }

        /// <summary>
        /// Whether the page keeps its proportion when the frame is resized
        /// (the default; an empty margin is then left over) rather than being
        /// stretched to fit.
        /// </summary>
        public bool PreserveAspectRatio { get; set; } = true;

        /// <summary>
        /// Creates a copy with the same page and settings.
        /// </summary>
        public override LayoutObject Clone()
        {
            // The clone goes through the constructor, so the page is measured again with the same
            // index and box.
            var clone = new PdfPageFrame(PdfBytes, PageIndex, Box)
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
                // In free sizing the height follows the page proportion. For example, width 297.5
                // on a 595 × 842 page gives 297.5 × 421.
                Size s = FrameSize.Width > 0
                    ? new Size(FrameSize.Width, FrameSize.Width * SourceHeight / SourceWidth)
                    : new Size(SourceWidth, SourceHeight);
                return new LayoutResult(s, s, null);
            }

            // The frame fits as it stands.
            if (FrameSize.Width <= available.Width + 0.001
                && FrameSize.Height <= available.Height + 0.001)
                return new LayoutResult(FrameSize, FrameSize, null);

            // Larger than the available area: no boundary inside the page;
            // the containing cell moves it or shrinks it.
            var whole = new PdfPageFrame(PdfBytes, PageIndex, Box)
            {
                PreserveAspectRatio = PreserveAspectRatio,
                SourcePath = SourcePath,
            };
            CopyBaseTo(whole);
            // Reached only when the frame exceeds the area by more than 0.001. A fresh frame with
            // the same page, box and settings is handed on as the remainder.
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
            // state. A plain frame draws without a graphics-state pair.
            bool wrapped = angle != 0 || opacity != 1 || FlipH || FlipV;
            if (wrapped)
            {
                canvas.Save();

                ApplyObjectTransform(canvas, angle,
                    x + FrameSize.Width / 2, y + FrameSize.Height / 2);

                if (opacity != 1)
                    canvas.SetOpacity(opacity);
            }

            // DrawPdfPageInFrame keeps the page proportion inside the rectangle, while DrawPdfPage
            // fills the rectangle exactly.
            if (PreserveAspectRatio)
                ZeichenflaechePdf.Pdf(canvas).DrawPdfPageInFrame(
                    PdfBytes, PageIndex, x, y, FrameSize.Width, FrameSize.Height, Box);
            else
                ZeichenflaechePdf.Pdf(canvas).DrawPdfPage(
                    PdfBytes, PageIndex, x, y, FrameSize.Width, FrameSize.Height, Box);

            // Restores only when a Save was issued above, so the pair stays balanced.
            if (wrapped)
                canvas.Restore();
        }
    }
}
