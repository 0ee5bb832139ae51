using System.Collections.Generic;

namespace AlnoTo.Pdf.Appearances
{
    /// <summary>
    /// A measured appearance: the <see cref="AppearanceSegment"/> sequence a builder emitted for
    /// its final <c>FontSize</c>/<c>FontName</c> state, together with the shared allocator that
    /// resolves its glyph runs.
    /// </summary>
    /// <remarks>
    /// The allocator is shared with the widget, so glyph runs are resolved at each
    /// <see cref="ToBytes"/> call.
    /// </remarks>
    public sealed class RenderedAppearance
    {
        /// <summary>
        /// Held as passed, not copied.
        /// </summary>
        private readonly IReadOnlyList<AppearanceSegment> segments;
        /// <summary>
        /// The first glyph segment resolved through this allocator builds it. From then on no new
        /// face can join, and repeated calls produce the same bytes.
        /// </summary>
        private readonly FontResourceAllocator allocator;

        /// <summary>
        /// Initializes the instance.
        /// </summary>
        /// <param name="segments">The content sequence to serialise.</param>
        /// <param name="allocator">The allocator holding the font‑resource records.</param>
        /// <param name="fontSize">The measured <c>FontSize</c> final state.</param>
        /// <param name="fontName">The measured <c>FontName</c> final state.</param>
        public RenderedAppearance(IReadOnlyList<AppearanceSegment> segments, FontResourceAllocator allocator, double fontSize, string fontName)
        {
            this.segments = segments;
            this.allocator = allocator;
            this.FontSize = fontSize;
            this.FontName = fontName;
        }

        /// <summary>
        /// Gets the measured font size the content was laid out for.
        /// </summary>
        public double FontSize { get; }

        /// <summary>
        /// Gets the measured font‑resource name in effect at the end of the content.
        /// </summary>
        public string FontName { get; }

        /// <summary>
        /// Serialises the sequence to an appearance‑content stream, resolving every glyph segment
        /// to the glyphs of its allocated face. Raw segments pass through byte‑identical.
        /// </summary>
        public byte[] ToBytes()
        {
            using var stream = new System.IO.MemoryStream();
            foreach (var segment in segments)
            {
                // Segment types other than raw and glyph write nothing.
                switch (segment)
                {
                    case RawAppearanceSegment raw:
                        stream.Write(raw.Bytes);
                        break;
                    case GlyphAppearanceSegment glyph:
                        var glyphIds = allocator.ResolveShownGlyphIds(glyph.Font, glyph.Text);
                        // A fresh builder emits only the glyph-show operator, so font selection
                        // and positioning must already sit in the preceding raw segment.
                        stream.Write(new AlnoTo.Pdf.Content.ContentStreamBuilder().ShowGlyphs(glyphIds).ToBytes());
                        break;
                }
            }

            return stream.ToArray();
        }
    }
}
