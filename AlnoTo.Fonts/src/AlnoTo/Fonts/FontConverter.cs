using System.Buffers.Binary;
using Cff2Charstrings;
using GlyphOutlines;

namespace AlnoTo.Fonts;

    /// <summary>
    /// Converts a font (<c>.woff</c>, <c>.woff2</c>, <c>.ttf</c>, <c>.otf</c>, <c>.pfb</c>, <c>.pfa</c>) to another. The
    /// decoded payload is always an <c>sfnt</c> (TrueType or OpenType), so every conversion is a simple unwrap /
    /// outline-convert / rewrap.
    /// </summary>
public static class FontConverter
    {
        private const uint SfntVersionTrueTypeFixed = 0x00010000;
        private const uint SfntVersionTrueType = 0x74727565; // "true"
        private const uint SfntVersionCff = 0x4F54544F; // "OTTO" — CFF-flavoured OpenType
        private const uint SfntVersionCollection = 0x74746366; // "ttcf"

        /// <summary>No axis coordinates: variable fonts are instantiated at their default location.</summary>
        private static readonly Dictionary<string, double> DefaultLocation = new(StringComparer.Ordinal);

        /// <summary>
        /// Identifies a font / webfont by its magic bytes, or <c>null</c> if unrecognised. A bare CFF is recognised by
        /// its version <c>1.0</c> header.
        /// </summary>
        public static FontFormat? Detect(ReadOnlySpan<byte> data)
        {
            // Container signatures are checked before the raw sfnt version; a bare CFF is tried
            // last, only when nothing else matched.
            if (BlockPacker.IsValidHeader(data))
            {
                return FontFormat.Woff;
            }

            if (FontPackageReader.HasSignature(data))
            {
                return FontFormat.Woff2;
            }

            if (Type1FontConverter.IsPfb(data))
            {
                return FontFormat.Pfb;
            }

            if (Type1FontConverter.IsPfa(data))
            {
                return FontFormat.Pfa;
            }

            // Shorter data cannot hold an sfnt version tag.
            if (data.Length < 4)
            {
                return null;
            }

            switch (BinaryPrimitives.ReadUInt32BigEndian(data))
            {
                // A "ttcf" collection header is also reported as Ttf.
                case SfntVersionTrueTypeFixed or SfntVersionTrueType or SfntVersionCollection:
                    return FontFormat.Ttf;
                case SfntVersionCff:
                    return FontFormat.Otf;
                default:
                    return LooksLikeBareCff(data) ? FontFormat.Otf : null;
            }
        }

        /// <summary>Maps a font file's extension to its format, or <c>null</c> if the extension isn't a font format.</summary>
        public static FontFormat? FormatForExtension(string path)
        {
            // The match is case-insensitive; a null or empty path yields null.
            string ext = string.IsNullOrEmpty(path) ? string.Empty : Path.GetExtension(path).ToLowerInvariant();
            return ext switch
            {
                ".ttf" => FontFormat.Ttf,
                ".otf" => FontFormat.Otf,
                ".woff" => FontFormat.Woff,
                ".woff2" => FontFormat.Woff2,
                ".pfb" => FontFormat.Pfb,
                ".pfa" => FontFormat.Pfa,
                _ => null,
            };
        }

        /// <summary>Converts a font (TTF / OTF / WOFF / WOFF2 / PFB / PFA) into the <paramref name="target"/> format.</summary>
        /// <param name="tolerance">
        ///     Curve-simplification tolerance (design units) used when converting CFF outlines to TrueType.
        /// </param>
        public static byte[] Convert(byte[] font, FontFormat target, double tolerance = 0.5)
        {
            ArgumentNullException.ThrowIfNull(font);
            FontFormat source = Detect(font) ??
                throw new InvalidDataException("The data is not a recognised font or webfont (TTF / OTF / WOFF / WOFF2 / PFB / PFA).");
            bool sourceType1 = source is FontFormat.Pfb or FontFormat.Pfa;
            bool targetType1 = target is FontFormat.Pfb or FontFormat.Pfa;

            // Type 1: only Type 1 ↔ Type 1 (no sfnt back-end), so handle it wholly separately.
            if (sourceType1 && targetType1)
            {
                (byte[] dt1, int l1, int l2, int l3) = source == FontFormat.Pfb ? Type1FontConverter.FromPfb(font) : Type1FontConverter.FromPfa(font);
                return target == FontFormat.Pfb ? Type1FontConverter.ToPfb(dt1, l1, l2, l3) : Type1FontConverter.ToPfa(dt1, l1, l2, l3);
            }

            // Type 1 output is reachable only from a Type 1 source; any other source converting to
            // PFA or PFB is refused.
            if (targetType1)
            {
                throw new NotSupportedException("Converting an OpenType / webfont source to PostScript Type 1 (PFA / PFB) is not supported.");
            }

            // A Type 1 source becomes OpenType-CFF for every target except Ttf, so WOFF and WOFF2
            // targets receive CFF outlines.
            byte[] sfnt = sourceType1
        ? FromType1(font, source, target == FontFormat.Ttf, tolerance)
        : Desubroutinize(Unwrap(font, source));

            // The sfnt version alone decides whether outlines are re-encoded: only "OTTO" counts
            // as CFF, and anything else counts as TrueType.
            uint sfntVersion = BinaryPrimitives.ReadUInt32BigEndian(sfnt);
            switch (target)
            {
                case FontFormat.Ttf:
                    return sfntVersion == SfntVersionCff ? ConvertOutlines(sfnt, true, tolerance) : sfnt;
                case FontFormat.Otf:
                    return sfntVersion == SfntVersionCff ? sfnt : ConvertOutlines(sfnt, false, tolerance);
                case FontFormat.Woff:
                    // WOFF and WOFF2 keep the outline kind the sfnt already has; tolerance plays
                    // no part.
                    return FontPackageWriter.Pack(sfnt);
                case FontFormat.Woff2:
                    return Woff2Writer.ConvertToWoff2(sfnt);
                default:
                    throw new NotSupportedException($"Converting to {target} is not supported.");
            }
        }

        /// <summary>
        /// Re-encodes an <c>sfnt</c>'s outlines: to TrueType <c>glyf</c> when <paramref name="toTrueType"/> (simplified
        /// within <paramref name="tolerance"/>), else to an OpenType-CFF. CID-keyed fonts cannot be re-encoded to CFF.
        /// </summary>
        private static byte[] ConvertOutlines(byte[] sfnt, bool toTrueType, double tolerance)
        {
            TrueTypeFont font = GlyphOutlineEditor.ParseFont(sfnt);
            // The CID-keyed check applies only when the target is CFF; TrueType output accepts
            // CID-keyed fonts.
            if (!toTrueType && font.CidKeyedGidToCid() != null)
            {
                throw new NotSupportedException("Converting the outlines of a CID-keyed font to CFF is not supported.");
            }

            IReadOnlyList<GlyphPath> paths = GlyphOutlineEditor.ReadAllOutlines2(font);
            return toTrueType ? GlyphOutlineEditor.BuildFontFromPaths(font, paths, tolerance) : GlyphOutlineEditor.BuildOttoFont(font, paths, null);
        }

        /// <summary>
        /// Converts a Type 1 source (PFA / PFB) to a static <c>sfnt</c>: a TrueType when
        /// <paramref name="targetIsTtf" />, else an OpenType-CFF. The face keeps its own design size
        /// (<c>unitsPerEm = 1 / FontMatrix[0]</c>, clamped to 16–16384), and only the glyphs the character encoding
        /// names are carried over.
        /// </summary>
        private static byte[] FromType1(byte[] data, FontFormat source, bool targetIsTtf, double tolerance)
        {
            (byte[] dt1, int l1, int l2, int _) = source == FontFormat.Pfb ? Type1FontConverter.FromPfb(data) : Type1FontConverter.FromPfa(data);
            Type1Font font = Type1FontProgram.TryParse(dt1, l1 > 0 ? l1 : null, l2 > 0 ? l2 : null) ??
                throw new InvalidDataException("The Type 1 font program is missing Subrs / charstring data.");

            // A missing or near-zero FontMatrix[0] falls back to 0.001, i.e. 1000 units per em;
            // 0.0005 gives 2000, and results are clamped to 16–16384.
            double size = font.FontMatrix.Length > 0 && Math.Abs(font.FontMatrix[0]) > 1e-9 ? font.FontMatrix[0] : 0.001;
            int unitsPerEm = (int)Math.Round(1.0 / size);
            unitsPerEm = Math.Clamp(unitsPerEm, 16, 16384);
            // Vertical metrics are fixed fractions of the em: 1000 units give ascender 800 and
            // descender −200.
            var builder = new FontBuilder {
                UnitsPerEm = unitsPerEm,
                FamilyName = "Converted",
                Ascender = (int)(unitsPerEm * 0.8),
                Descender = -(int)(unitsPerEm * 0.2)
            };
            // An encoding may name one glyph under several codes; only its first code is kept.
            // Empty slots, .notdef and names with no glyph are skipped.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < font.Encoding.Length; i++)
            {
                string name = font.Encoding[i];
                if (string.IsNullOrEmpty(name) || name == ".notdef" || !seen.Add(name) || !font.HasGlyph(name))
                {
                    continue;
                }

                var collector = new GlyphPathBuilder();
                double advance = font.DrawGlyph(name, collector);
                // Only names that resolve to a single UTF-16 unit get a code point; ligatures and
                // characters beyond the BMP are added with none.
                int? uni = GlyphNames.TryToUnicode(name, out string ch) && ch.Length == 1 ? ch[0] : (int?)null;
                builder.AddGlyph(name, uni, collector.Path, (int)Math.Round(advance));
            }

            if (builder.Glyphs.Count == 0)
            {
                throw new InvalidDataException("The font program contains no usable glyphs.");
            }

            return targetIsTtf ? builder.BuildTrueType(tolerance) : builder.BuildOpenTypeCff();
        }

        /// <summary>
        /// Flattens a CFF2 variable font to a static OpenType-CFF instance at its default location. Other payloads
        /// pass through untouched.
        /// </summary>
        private static byte[] Desubroutinize(byte[] sfnt)
        {
            TrueTypeFont font = TrueTypeFont.Parse(sfnt);
            // Only CFF2 outlines are instantiated, at the default location since no axis values
            // are given; any other payload returns the same array.
            return font.HasCff2Outlines ? Cff2Instancer.InstantiateToStaticOtf(font, DefaultLocation) : sfnt;
        }

        /// <summary>
        /// Returns the vanilla <c>sfnt</c> inside a webfont, wraps a bare CFF into an OpenType-CFF, or returns the data
        /// unchanged if it is already an <c>sfnt</c>.
        /// </summary>
        private static byte[] Unwrap(byte[] data, FontFormat format)
        {
            if (format == FontFormat.Woff)
            {
                return BlockPacker.Unpack(data);
            }

            if (format == FontFormat.Woff2)
            {
                return FontPackageReader.Unpack(data);
            }

            // Data that is neither a webfont nor a bare CFF is taken to be an sfnt already.
            if (!LooksLikeBareCff(data))
            {
                return data;
            }

            return CffOpenTypeWrapper.Wrap(data);
        }

        /// <summary>
        /// Heuristically recognises a raw CFF font program (not in an <c>sfnt</c> container): CFF version header
        /// <c>1.0</c> (major <c>1</c>, minor <c>0</c>) followed by a sane <c>hdrSize</c> and <c>offSize</c>.
        /// </summary>
        private static bool LooksLikeBareCff(ReadOnlySpan<byte> data)
        {
            // hdrSize (byte 2) must be at least the 4-byte header itself, and offSize (byte 3)
            // must be 1 to 4.
            return data.Length >= 4 && data[0] == 1 && data[1] == 0 && data[2] >= 4 &&
                data[3] is >= 1 and <= 4;
        }
    }
