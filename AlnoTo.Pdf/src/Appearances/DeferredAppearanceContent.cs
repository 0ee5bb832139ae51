using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Pdf.Content;

namespace AlnoTo.Pdf.Appearances
{
    /// <summary>
    /// An appearance content builder that can emit glyph‑encoded runs: embedded‑font runs are
    /// recorded for subsetting and resolved to glyphs at serialisation time, while Base‑14 runs
    /// stay as raw bytes inline.
    /// </summary>
    public sealed class DeferredAppearanceContent
    {
        /// <summary>
        /// Not readonly because FlushRaw replaces it. Callers must re-read Builder after ShowRun,
        /// since writes to an earlier builder are lost.
        /// </summary>
        private ContentStreamBuilder builder = new();
        private readonly List<AppearanceSegment> segments = new();

        /// <summary>Gets the raw content builder for the operators the text helpers do not cover.</summary>
        public ContentStreamBuilder Builder => this.builder;

        /// <summary>
        /// Moves the bytes written so far into a raw segment and starts a fresh builder.
        /// </summary>
        private void FlushRaw()
        {
            var bytes = this.builder.ToBytes();
            // An empty builder adds no segment, so back-to-back glyph runs are not separated by
            // empty raw pieces.
            if (bytes.Length != 0)
            {
                this.segments.Add(new RawAppearanceSegment(bytes));
            }

            this.builder = new ContentStreamBuilder();
        }

        /// <summary>Shows <paramref name="runText"/> with <paramref name="font"/>: glyph operators for an embedded font (registering its usage), the standard WinAnsi operand bytes for a Base-14 font (which the stored font can encode).</summary>
        /// <param name="allocator">The allocator owning the embedded face's subset.</param>
        /// <param name="font">The physical font drawing the run.</param>
        /// <param name="runText">The run text.</param>
        public void ShowRun(FontResourceAllocator allocator, PhysicalFont font, string runText)
        {
            if (!font.RequiresGlyphShow)
            {
                // Base-14 runs stay raw.
                this.builder.ShowBytes(font.EncodeWinAnsi(runText));
                return;
            }

            // Usage must be recorded before the allocator is built, which happens on first
            // serialisation. Otherwise these glyphs are missing from the subset.
            allocator.RecordUsage(font, runText);
            // Flushing first keeps the raw bytes written before the run ahead of its glyph
            // segment.
            this.FlushRaw();   // Continue on a fresh builder.
            this.segments.Add(new GlyphAppearanceSegment(font, runText));
        }

        /// <summary>
        /// Finishes the sequence — flushing any trailing raw bytes — and returns its segments.
        /// </summary>
        public IReadOnlyList<AppearanceSegment> Finish()
        {
            // This returns the live list rather than a copy. A later Finish call appends only
            // bytes written in between.
            this.FlushRaw();
            return this.segments;
        }
    }
}
