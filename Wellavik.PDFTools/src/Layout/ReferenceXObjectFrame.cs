using System;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;

namespace Wellavik.PDFTools.Layout
{
    /// <summary>
    /// A layout object that places a page of another document on this page as a
    /// reference XObject — the recognized way to reference drawings from another
    /// document. The file name and the target page belong to the object.
    /// </summary>
    public sealed class ReferenceXObjectFrame : LayoutObject
    {
        /// <summary>
        /// Creates a frame that places a page of another document on this page as
        /// a reference XObject.
        /// </summary>
        /// <param name="fileName">The source file's name, e.g. <c>Placeholder.pdf</c>.</param>
        /// <param name="targetPage">The 1-based target page.</param>
        public ReferenceXObjectFrame(string fileName, int targetPage)
        {
            // Null, empty and whitespace-only names are refused.
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("Der Dateiname der externen Referenz ist leer.", nameof(fileName));
            // The page is 1-based, so 0 and negative numbers are refused.
            if (targetPage < 1)
                throw new ArgumentException("Die Zielseite ist 1-basiert und muss mindestens 1 sein.", nameof(targetPage));
            FileName = fileName;
            TargetPage = targetPage;
        }

        /// <summary>
        /// The source file's name.
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// The 1-based target page.
        /// </summary>
        public int TargetPage { get; }

        public override LayoutObject Clone()
        {
            // The clone goes through the constructor, so the same checks run again on the stored
            // values.
            var clone = new ReferenceXObjectFrame(FileName, TargetPage);
            CopyBaseTo(clone);
            return clone;
        }

        /// <summary>
        /// There is no free-sizing branch: this frame always reports FrameSize, whatever its
        /// Sizing.
        /// </summary>
        public override LayoutResult Layout(Size available)
        {
            // Passt der Rahmen in den Bereich, bleibt er.
            if (FrameSize.Width <= available.Width + 0.001
                && FrameSize.Height <= available.Height + 0.001)
                return new LayoutResult(FrameSize, FrameSize, null);

            // Groesser als der Bereich: keine Umbruchstelle im Bild; das
            // umschliessende Feld verschiebt ihn oder verkleinert ihn.
            var whole = new ReferenceXObjectFrame(FileName, TargetPage);
            CopyBaseTo(whole);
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

            // The file name and target page are passed on as given. This class never opens the
            // referenced file.
            ZeichenflaechePdf.Pdf(canvas).DrawReferenceXObject(
                FileName, TargetPage, x, y, FrameSize.Width, FrameSize.Height);

            if (wrapped)
                canvas.Restore();
        }
    }
}
