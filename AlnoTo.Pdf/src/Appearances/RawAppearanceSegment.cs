using AlnoTo.Fonts;

namespace AlnoTo.Pdf.Appearances
{
    /// <summary>
    /// One piece of a generated appearance content stream, in emission order: raw bytes serialise
    /// byte‑identically, a <see cref="GlyphAppearanceSegment"/> serialises as glyph operands for
    /// its embedded face.
    /// </summary>
    /// <remarks>
    /// A glyph segment resolves against its face's allocated subset, so the serialiser needs the
    /// shared <see cref="FontResourceAllocator"/> the rendering recorded its usage in.
    /// </remarks>
    public abstract class AppearanceSegment
    {
        /// <summary>
        /// Initializes an instance of the <see cref="AppearanceSegment"/> class.
        /// </summary>
        protected AppearanceSegment()
        {
        }
    }

    /// <summary>
    /// A raw content run, emitted byte‑for‑byte — the Base‑14 path.
    /// </summary>
    public sealed class RawAppearanceSegment : AppearanceSegment
    {
        /// <summary>
        /// Not copied. The caller must not change the array after handing it over, because ToBytes
        /// writes it as it then stands.
        /// </summary>
        private readonly byte[] bytes;

        /// <summary>
        /// Initializes an instance of the <see cref="RawAppearanceSegment"/> class.
        /// </summary>
        /// <param name="bytes">The raw content bytes (ownership passes to the segment).</param>
        public RawAppearanceSegment(byte[] bytes) => this.bytes = bytes;

        /// <summary>
        /// Gets the raw content bytes.
        /// </summary>
        public byte[] Bytes => this.bytes;
    }

    /// <summary>
    /// An embedded‑font run, emitted as <c>Tf</c>-free glyph operands resolved at serialisation
    /// time against the subset of its allocated face.
    /// </summary>
    public sealed class GlyphAppearanceSegment : AppearanceSegment
    {
        /// <summary>
        /// The face is resolved by content key, not by instance. Any face with the same program
        /// bytes and policy finds the same entry.
        /// </summary>
        private readonly PhysicalFont font;
        private readonly string runText;

        /// <summary>
        /// Initializes an instance of the <see cref="GlyphAppearanceSegment"/> class.
        /// </summary>
        /// <param name="font">The embedded face drawing the run.</param>
        /// <param name="text">The run text.</param>
        public GlyphAppearanceSegment(PhysicalFont font, string text)
        {
            this.font = font;
            // Resolution happens at serialisation, so this text must match text recorded through
            // RecordUsage for the same face before the build.
            this.runText = text;
        }

        /// <summary>
        /// Gets the embedded face drawing this run.
        /// </summary>
        public PhysicalFont Font => this.font;

        /// <summary>
        /// Gets the run text resolved against the allocated subset.
        /// </summary>
        public string Text => this.runText;
    }
}
