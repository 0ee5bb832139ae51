using System.Buffers.Binary;
using System.IO.Compression;

namespace AlnoTo.Fonts;

/// <summary>
/// Liest eine Schriftdatei und wandelt sie in ein anderes Format um.
///
/// The file format is recognized by its contents, not by its extension.
/// Between the sfnt outline formats, the outlines are rebuilt: CFF outlines become
/// TrueType outlines for .ttf, and TrueType outlines become CFF outlines for .otf.
/// </summary>
public static class FontConverter
{
    private const uint TrueTypeFlavor = 0x00010000;
    private const uint TrueTypeMacFlavor = 0x74727565; // "true"
    private const uint OpenTypeCffFlavor = 0x4F54544F; // "OTTO"
    private const uint TtcFlavor = 0x74746366; // "ttcf"

    /// <summary>
    /// Erkennt das Format anhand des Dateiinhalts.
    ///
    /// Detects the format from the file contents.
    /// </summary>
    public static FontFormat? Detect(ReadOnlySpan<byte> data)
    {
        // The WOFF, WOFF2 and Type 1 checks run before the sfnt tag is read; only input that
        // passes none of them and is shorter than 4 bytes is rejected by length.
        if (WoffFont.IsWoff(data)) return FontFormat.Woff;
        if (Woff2Font.IsWoff2(data)) return FontFormat.Woff2;
        // PostScript Type 1 (.pfb/.pfa).
        if (Type1FontConverter.IsPfb(data)) return FontFormat.Pfb;
        if (Type1FontConverter.IsPfa(data)) return FontFormat.Pfa;
        if (data.Length < 4) return null;
        var magic = BinaryPrimitives.ReadUInt32BigEndian(data);
        // A "ttcf" collection is reported as Ttf. A bare CFF table without an sfnt wrapper is
        // reported as Otf.
        return magic switch
        {
            TrueTypeFlavor or TrueTypeMacFlavor or TtcFlavor => FontFormat.Ttf,
            OpenTypeCffFlavor => FontFormat.Otf,
            _ => IsBareCff(data) ? FontFormat.Otf : null,
        };
    }

    /// <summary>
    /// Liest das Format aus der Dateiendung; <c>null</c> bei unbekannter Endung.
    ///
    /// Reads the format from the file extension; null for an unknown extension.
    /// </summary>
    public static FontFormat? FormatForExtension(string path) => (string.IsNullOrEmpty(path) ? string.Empty : Path.GetExtension(path).ToLowerInvariant()) switch
    {
        ".ttf" or ".ttc" => FontFormat.Ttf,
        ".otf" => FontFormat.Otf,
        ".woff" => FontFormat.Woff,
        ".woff2" => FontFormat.Woff2,
        ".pfb" => FontFormat.Pfb,
        ".pfa" => FontFormat.Pfa,
        _ => null,
    };

    /// <summary>
    /// Wandelt nach <paramref name="target"/>.
    ///
    /// Converts to the requested format.
    ///
    /// <para><paramref name="tolerance"/> is passed on to the TrueType outline build,
    /// where cubic outlines are turned into quadratic ones.</para>
    ///
    /// <para>Type 1 (<c>.pfb</c>/<c>.pfa</c>) is only ever a <b>source</b>: Type 1 can
    /// hold neither the sfnt tables nor more than 256 encoded glyphs, so writing a
    /// sfnt as Type 1 is refused.</para>
    /// </summary>
    public static byte[] Convert(byte[] font, FontFormat target, double tolerance = 0.5)
    {
        ArgumentNullException.ThrowIfNull(font);

        // Undetectable input throws here, before the target is looked at.
        var source = Detect(font) ?? throw new InvalidDataException("Kein erkennbares Schriftdateiformat.");

        var sourceType1 = source is FontFormat.Pfb or FontFormat.Pfa;
        var targetType1 = target is FontFormat.Pfb or FontFormat.Pfa;

        // Type 1 to Type 1 only repackages the cleartext and its three segment lengths; no outline
        // is rebuilt.
        if (sourceType1 && targetType1)
        {
            var (cleartext, l1, l2, l3) = source == FontFormat.Pfb
                ? Type1FontConverter.FromPfb(font) : Type1FontConverter.FromPfa(font);
            return target == FontFormat.Pfb
                ? Type1FontConverter.ToPfb(cleartext, l1, l2, l3)
                : Type1FontConverter.ToPfa(cleartext, l1, l2, l3);
        }

        if (targetType1)
            throw new NotSupportedException("Eine sfnt-Schrift laesst sich nicht als Type 1 (pfb/pfa) schreiben. "
                + "Type 1 kennt weder die sfnt-Tabellen noch mehr als 256 kodierte Glyphen; "
                + "die Rueckrichtung waere ein Verlust, der sich nicht ehrlich als "
                + "„Wandlung\" ausgeben laesst.");

        // Type 1 always rebuilds its outlines. Everything else is unpacked to a sfnt first.
        var sfnt = sourceType1 ? Type1ToSfnt(font, source, target == FontFormat.Ttf, tolerance)
                               : ResolveCff2IfNeeded(ToSfnt(font, source));
        // Only "OTTO" counts as CFF outlines here; every other flavor is treated as TrueType
        // outlines.
        var sfntFlavor = BinaryPrimitives.ReadUInt32BigEndian(sfnt);

        switch (target)
        {
            case FontFormat.Ttf:
                // Ttf and Otf rebuild outlines only when the outline kind differs, otherwise the
                // sfnt is returned unchanged. WOFF and WOFF2 keep whatever outlines the sfnt
                // carries.
                return sfntFlavor == OpenTypeCffFlavor ? ConvertOutlines(sfnt, toTrueType: true, tolerance) : sfnt;
            case FontFormat.Otf:
                return sfntFlavor != OpenTypeCffFlavor ? ConvertOutlines(sfnt, toTrueType: false, tolerance) : sfnt;
            case FontFormat.Woff:
                return WoffEncoder.Encode(sfnt);
            case FontFormat.Woff2:
                return Woff2Encoder.Encode(sfnt);
            default:
                throw new NotSupportedException($"Unbekanntes Zielformat {target}.");
        }
    }

    private static byte[] ConvertOutlines(byte[] sfnt, bool toTrueType, double tolerance)
    {
        var font = GlyphOutlineEditor.Parse(sfnt);
        // Only the CFF build is refused for CID-keyed fonts; the TrueType build goes ahead.
        if (!toTrueType && font.CidKeyedGidToCid() is not null)
            throw new NotSupportedException("Diese Schrift ist CID-keyed (ROS/FDArray/FDSelect) — "
                + "beim Umschreiben ginge die CID-Struktur verloren, deshalb wird die Wandlung abgelehnt.");

        var outlines = GlyphOutlineEditor.ReadAllOutlines(font);

        return toTrueType
            ? GlyphOutlineEditor.BuildTrueType(font, outlines, tolerance)
            : GlyphOutlineEditor.BuildOpenTypeCff(font, outlines);
    }

    /// <summary>
    /// Type 1 → sfnt durch den Baukasten.
    ///
    /// Every encoded glyph of the Type 1 program is drawn once and added with its
    /// advance width and, where its glyph name maps to a single character, its code
    /// point. The outlines are built as CFF for .otf and as TrueType for .ttf.
    /// </summary>
    private static byte[] Type1ToSfnt(byte[] font, FontFormat source, bool trueType, double tolerance)
    {
        var (cleartext, l1, l2, _) = source == FontFormat.Pfb
            ? Type1FontConverter.FromPfb(font) : Type1FontConverter.FromPfa(font);
        var program = Type1FontProgram.TryParse(cleartext,
                          l1 > 0 ? l1 : null, l2 > 0 ? l2 : null)
                      ?? throw new InvalidDataException("Das Type-1-Programm liess sich nicht auswerten.");

        // A missing or zero FontMatrix[0] falls back to 0.001. Example: 0.001 gives 1000 units per
        // em, 0.0005 gives 2000, and 1.0 would give 1, which the clamp raises to 16.
        var scale = program.FontMatrix.Length > 0 && Math.Abs(program.FontMatrix[0]) > 1e-9
            ? program.FontMatrix[0] : 0.001;
        var unitsPerEm = (int)Math.Round(1.0 / scale);
        unitsPerEm = Math.Clamp(unitsPerEm, 16, 16384);

        // Fixed 80/20 split of the em: 1000 units give Ascender 800 and Descender -200.
        var builder = new FontBuilder
        {
            UnitsPerEm = unitsPerEm, FamilyName = "WellavikType1",
            Ascender = (int)(unitsPerEm * 0.8), Descender = -(int)(unitsPerEm * 0.2),
        };
        // A glyph name encoded at several codes is added once, at its first code.
        var added = new HashSet<string>(StringComparer.Ordinal);
        for (var code = 0; code < program.Encoding.Length; code++)
        {
            var glyphName = program.Encoding[code];
            if (string.IsNullOrEmpty(glyphName) || glyphName == ".notdef" || !added.Add(glyphName)) continue;
            if (!program.HasGlyph(glyphName)) continue;
            var sink = new GlyphPathSink();
            var width = program.DrawGlyph(glyphName, sink);
            // The code point comes from the glyph name, not from the encoding slot. A name mapping
            // to several characters, or to one outside the BMP (two UTF-16 units), is added
            // without a code point.
            int? codepoint = GlyphNames.TryToUnicode(glyphName, out var unicode) && unicode.Length == 1 ? unicode[0] : null;
            builder.AddGlyph(glyphName, codepoint, sink.Path, (int)Math.Round(width));
        }
        if (builder.Glyphs.Count == 0)
            throw new InvalidDataException("Das Type-1-Programm traegt keine kodierten Glyphen.");

        return trueType ? builder.BuildTrueType(tolerance) : builder.BuildOpenTypeCff();
    }

    /// <summary>
    /// Eine Schrift mit CFF2-Konturen wird in der Standardlage der Achsen
    /// instantiiert, bevor die Wandlung weiterrechnet. Die Instanz folgt danach
    /// dem angeforderten Zielformat.
    /// </summary>
    private static byte[] ResolveCff2IfNeeded(byte[] sfnt)
    {
        var font = TrueTypeFont.Parse(sfnt);
        // DefaultAxisPosition is empty, so no axis is given a position and the instance is taken
        // at the defaults.
        return font.HasCff2Outlines ? Cff2Instancer.InstantiateToStaticOtf(font, DefaultAxisPosition) : sfnt;
    }

    /// <summary>
    /// Pfb and Pfa never reach here. Plain sfnt input passes through unchanged.
    /// </summary>
    private static byte[] ToSfnt(byte[] font, FontFormat source) => source switch
    {
        FontFormat.Woff => WoffFont.Unpack(font),
        FontFormat.Woff2 => Woff2Font.Unpack(font),
        _ when IsBareCff(font) => CffOpenTypeWrapper.Wrap(font),
        _ => font,
    };

    /// <summary>
    /// CFF header check: major version 1, minor 0, header size at least 4, offSize from 1 to 4.
    /// </summary>
    private static bool IsBareCff(ReadOnlySpan<byte> data) =>
        data.Length >= 4 && data[0] == 1 && data[1] == 0 && data[2] >= 4 && data[3] <= 4 && data[3] >= 1;

    private static readonly Dictionary<string, double> DefaultAxisPosition = new(StringComparer.Ordinal);
}
