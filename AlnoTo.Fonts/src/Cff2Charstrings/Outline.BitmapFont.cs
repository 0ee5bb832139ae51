namespace AlnoTo.Fonts
{
    /// <summary>
    /// Decoded monochrome glyph bitmap: codepoint, name, ink dimensions, offset/advance metrics, and a 1-bit-per-pixel
    /// bitmap (MSB-first, row stride = <see cref="Stride"/> bytes).
    /// </summary>
    /// <param name="Codepoint">Codepoint of the glyph; negative values are not indexed by <see cref="BitmapFont.TryGetGlyph"/>.</param>
    /// <param name="Name">Glyph name, possibly empty.</param>
    /// <param name="Width">Ink width in pixels.</param>
    /// <param name="Height">Ink height in pixels.</param>
    /// <param name="OffsetX">Horizontal offset of the ink.</param>
    /// <param name="OffsetY">Vertical offset of the ink.</param>
    /// <param name="Advance">Pen advance to the next glyph's origin, in pixels.</param>
    /// <param name="Bits">1-bit-per-pixel bitmap, rows of <see cref="Stride"/> bytes each, MSB-first (<c>1</c> = ink).</param>
    public sealed record BitmapGlyph(int Codepoint, string Name, int Width, int Height, int OffsetX, int OffsetY, int Advance, ReadOnlyMemory<byte> Bits)
    {
        /// <summary>
        /// Bytes per row of <see cref="Bits"/> (<c>(Width + 7) / 8</c>).
        /// </summary>
        public int Stride => (Width + 7) / 8;

        /// <summary>
        /// Whether pixel (x, y), relative to this glyph's top-left ink corner with Y pointing down, is set; always
        /// false outside <c>[0, Width) x [0, Height)</c> or beyond the end of <see cref="Bits"/>.
        /// </summary>
        /// <param name="x">Pixel X.</param>
        /// <param name="y">Pixel Y.</param>
        /// <returns>Whether pixel (x, y) is set.</returns>
        public bool IsSet(int x, int y)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height)
                return false;
            // Each row is Stride bytes long. For example, Width 10 gives Stride 2, so pixel (9, 1)
            // is byte 3, tested with mask 0x40.
            int byteIndex = y * Stride + (x >> 3);
            var bits = Bits.Span;
            // Bits may be shorter than Height * Stride; missing bytes read as unset rather than
            // throwing.
            if (byteIndex >= bits.Length)
                return false;
            return (bits[byteIndex] & (0x80 >> (x & 7))) != 0;
        }
    }

    /// <summary>
    /// Decoded bitmap font: a name, a nominal pixel size, ascent/descent metrics, and its glyphs, indexed by
    /// <see cref="BitmapGlyph.Codepoint"/>.
    /// </summary>
    /// <remarks>
    /// Parse a bitmap font file's bytes with <see cref="Parse(byte[])"/> (single face) or
    /// <see cref="ParseAll(byte[])"/> (every face), its format being sniffed by
    /// <see cref="Detect(System.ReadOnlySpan{byte})"/>.
    /// </remarks>
    public sealed class BitmapFont
    {
        private readonly Dictionary<int, BitmapGlyph> _byCodepoint;
        private readonly string _name;
        private readonly int _pixelSize;
        private readonly int _ascent;
        private readonly int _descent;
        private readonly System.Collections.Generic.IReadOnlyList<BitmapGlyph> _glyphs;

        internal BitmapFont(string name, int pixelSize, int ascent, int descent, System.Collections.Generic.IReadOnlyList<BitmapGlyph> glyphs)
        {
            _name = name;
            _pixelSize = pixelSize;
            _ascent = ascent;
            _descent = descent;
            _glyphs = glyphs;
            _byCodepoint = new Dictionary<int, BitmapGlyph>();
            // A later glyph with the same codepoint overwrites an earlier one, and negative
            // codepoints are left out of the index. Glyphs still lists all of them.
            foreach (BitmapGlyph glyph in glyphs)
            {
                if (glyph.Codepoint >= 0)
                    _byCodepoint[glyph.Codepoint] = glyph;
            }
        }

        /// <summary>
        /// Font name, empty when the source has none.
        /// </summary>
        public string Name => _name;

        /// <summary>
        /// Nominal pixel size.
        /// </summary>
        public int PixelSize => _pixelSize;

        /// <summary>
        /// Font ascent in pixels above the baseline.
        /// </summary>
        public int Ascent => _ascent;

        /// <summary>
        /// Font descent in pixels below the baseline.
        /// </summary>
        public int Descent => _descent;

        /// <summary>
        /// Every glyph in file order (<see cref="TryGetGlyph"/> returns the last one for a codepoint that occurs more
        /// than once; glyphs with a negative codepoint appear here only).
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<BitmapGlyph> Glyphs => _glyphs;

        /// <summary>
        /// Sniffs the bitmap font format from a file's leading bytes — <see cref="BitmapFontFormat.Pcf"/>,
        /// <see cref="BitmapFontFormat.Psf2"/>/<see cref="BitmapFontFormat.Psf1"/>, <see cref="BitmapFontFormat.Bdf"/>,
        /// <see cref="BitmapFontFormat.Fon"/> or <see cref="BitmapFontFormat.Fnt"/> — or
        /// <see cref="BitmapFontFormat.Unknown"/> when none of those recognize it.
        /// </summary>
        /// <param name="bytes">Leading bytes of a bitmap font file.</param>
        /// <returns>The detected format.</returns>
        public static BitmapFontFormat Detect(System.ReadOnlySpan<byte> bytes)
        {
            // The binary signatures are checked before the BDF text test. The order of all checks
            // decides which format wins when more than one test would match.
            if (bytes.Length >= 4 && bytes[0] == 0x01 && bytes[1] == (byte)'f' && bytes[2] == (byte)'c' && bytes[3] == (byte)'p')
                return BitmapFontFormat.Pcf;
            if (BitmapFontCodec.IsModernHeader(bytes))
                return BitmapFontFormat.Psf2;
            if (BitmapFontCodec.IsLegacyHeader(bytes))
                return BitmapFontFormat.Psf1;
            // At most 64 leading whitespace bytes are skipped, and STARTFONT must follow them.
            int i = 0;
            int limit = System.Math.Min(bytes.Length, 64);
            while (i < limit && (bytes[i] == (byte)' ' || bytes[i] == (byte)'\r' || bytes[i] == (byte)'\n' || bytes[i] == (byte)'\t'))
                i++;
            System.ReadOnlySpan<byte> tag = "STARTFONT"u8;
            if (bytes.Length - i >= tag.Length && bytes.Slice(i, tag.Length).SequenceEqual(tag))
                return BitmapFontFormat.Bdf;
            // FON is tested before FNT, so a file passing both tests is reported as FON.
            if (BitmapFontCodec2.HasDosHeader(bytes))
                return BitmapFontFormat.Fon;
            if (BitmapFontCodec2.HasValidFntHeader(bytes))
                return BitmapFontFormat.Fnt;
            return BitmapFontFormat.Unknown;
        }

        /// <summary>
        /// Parses a bitmap font file, sniffing its format via <see cref="Detect(System.ReadOnlySpan{byte})"/> first;
        /// use <see cref="ParseAll(byte[])"/> to get every face of a file holding several.
        /// </summary>
        /// <param name="bytes">A complete bitmap font file's bytes.</param>
        /// <returns>The parsed <see cref="BitmapFont"/>.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="bytes"/> is <see langword="null"/>.</exception>
        /// <exception cref="System.IO.InvalidDataException"><paramref name="bytes"/> isn't a recognized bitmap font format.</exception>
        public static BitmapFont Parse(byte[] bytes)
        {
            // Without this check, a null array would convert to an empty span and surface as an
            // unrecognized format instead of ArgumentNullException.
            System.ArgumentNullException.ThrowIfNull(bytes);
            return Parse((System.ReadOnlySpan<byte>)bytes);
        }

        /// <summary>
        /// Parses a bitmap font file, sniffing its format via <see cref="Detect(System.ReadOnlySpan{byte})"/> first.
        /// </summary>
        /// <param name="bytes">A complete bitmap font file's bytes.</param>
        /// <returns>The parsed <see cref="BitmapFont"/>.</returns>
        /// <exception cref="System.IO.InvalidDataException"><paramref name="bytes"/> isn't a recognized bitmap font format.</exception>
        public static BitmapFont Parse(System.ReadOnlySpan<byte> bytes)
        {
            return Detect(bytes) switch
            {
                BitmapFontFormat.Bdf => BitmapFontReader.Parse(bytes),
                BitmapFontFormat.Pcf => BitmapFontSerializer.Deserialize(bytes),
                BitmapFontFormat.Fnt or BitmapFontFormat.Fon => BitmapFontCodec2.ReadFont(bytes),
                BitmapFontFormat.Psf1 => BitmapFontCodec.ParseLegacyFont(bytes),
                BitmapFontFormat.Psf2 => BitmapFontCodec.ParseModernFont(bytes),
                _ => throw new System.IO.InvalidDataException("unrecognized bitmap font format (not PCF, PSF, BDF, FON or FNT)")
            };
        }

        /// <summary>
        /// Parses every face out of a file that may bundle more than one; a single-face file yields a one-element list.
        /// </summary>
        /// <param name="bytes">A complete bitmap font file's bytes.</param>
        /// <returns>One <see cref="BitmapFont"/> per face found.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="bytes"/> is <see langword="null"/>.</exception>
        /// <exception cref="System.IO.InvalidDataException"><paramref name="bytes"/> isn't a recognized bitmap font format.</exception>
        public static System.Collections.Generic.IReadOnlyList<BitmapFont> ParseAll(byte[] bytes)
        {
            System.ArgumentNullException.ThrowIfNull(bytes);
            var span = bytes.AsSpan();
            BitmapFontFormat format = Detect(span);
            // Only FNT and FON go through the multi-face reader. Every other format is parsed once
            // and wrapped as a one-element list, and unrecognized input throws from Parse.
            if (format is BitmapFontFormat.Fnt or BitmapFontFormat.Fon)
                return BitmapFontCodec2.ReadAllFonts(span);
            return new SingleItemCollection<BitmapFont>(Parse(bytes));
        }

        /// <summary>
        /// Glyph for <paramref name="codepoint"/>, or <see langword="null"/> if this font doesn't provide one.
        /// </summary>
        /// <param name="codepoint">Codepoint to look up.</param>
        /// <returns>The glyph, or <see langword="null"/>.</returns>
        public BitmapGlyph TryGetGlyph(int codepoint)
        {
            // Negative codepoints are never indexed, so they always return null.
            return _byCodepoint.TryGetValue(codepoint, out BitmapGlyph? glyph) ? glyph : null;
        }
    }
}
