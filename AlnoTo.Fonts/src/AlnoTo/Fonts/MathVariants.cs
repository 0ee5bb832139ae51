using System.Collections.Generic;
using Cff2Charstrings;

namespace AlnoTo.Fonts;

/// <summary>
/// A single size variant of a math glyph.
/// </summary>
public readonly record struct MathGlyphVariant(int GlyphId, int AdvanceMeasurement)
{
}

/// <summary>
/// A single glyph part of a stretchable-shape assembly.
/// </summary>
public readonly record struct MathGlyphPart(int GlyphId, int StartConnectorLength, int EndConnectorLength, int FullAdvance, bool IsExtender)
{
}

/// <summary>
/// A glyph assembly: who assembles the parts into a single stretchable shape.
/// </summary>
public sealed class MathGlyphAssembly
{
    private readonly MathValueRecord _italicsCorrection;
    private readonly IReadOnlyList<MathGlyphPart> _parts;

    internal MathGlyphAssembly(MathValueRecord italicsCorrection, IReadOnlyList<MathGlyphPart> parts)
    {
        _italicsCorrection = italicsCorrection;
        _parts = parts;
    }

    /// <summary>Gets the italic correction value of the resulting assembly.</summary>
    public MathValueRecord ItalicsCorrection => _italicsCorrection;

    /// <summary>Gets the ordered list of glyph parts.</summary>
    public IReadOnlyList<MathGlyphPart> Parts => _parts;
}

/// <summary>
/// A complete construction for one glyph: pre-made variants plus (optional) an assembly.
/// </summary>
public sealed class MathGlyphConstruction
{
    private readonly IReadOnlyList<MathGlyphVariant> _variants;
    /// <summary>
    /// This is null when the construction's assembly offset is zero.
    /// </summary>
    private readonly MathGlyphAssembly _assembly;

    internal MathGlyphConstruction(IReadOnlyList<MathGlyphVariant> variants, MathGlyphAssembly assembly)
    {
        _variants = variants;
        _assembly = assembly;
    }

    /// <summary>Gets the precomputed size variants.</summary>
    public IReadOnlyList<MathGlyphVariant> Variants => _variants;

    /// <summary>Gets the glyph assembly, or <see langword="null"/> if there is none.</summary>
    public MathGlyphAssembly? Assembly => _assembly;

    internal static MathGlyphConstruction Read(ByteReader reader, int offset)
    {
        var tableStart = reader.CheckOffset(offset);
        var assemblyOffset = reader.ReadUInt16(tableStart);
        // The layout is assembly offset (2), variant count (2), then 4-byte records of glyph id
        // and advance measurement.
        var count = reader.CheckCount(tableStart + 4, reader.ReadUInt16(tableStart + 2), 4);

        var variants = new MathGlyphVariant[count];
        for (var i = 0; i < count; i++)
        {
            var recordStart = tableStart + 4 + i * 4;
            variants[i] = new MathGlyphVariant(reader.ReadUInt16(recordStart), reader.ReadUInt16(recordStart + 2));
        }

        // The assembly offset is relative to this construction's start.
        var assembly = assemblyOffset == 0 ? null : ParseAssembly(reader, tableStart + assemblyOffset);
        return new MathGlyphConstruction(variants, assembly!);
    }

    private static MathGlyphAssembly ParseAssembly(ByteReader reader, int offset)
    {
        var tableStart = reader.CheckOffset(offset);
        var italicsCorrection = reader.ReadValueRecord(tableStart);
        // There is a 6-byte header (4-byte value record plus count), then 10-byte part records.
        // Part i starts at tableStart+6+i*10, so i=2 is at +26.
        var partCount = reader.CheckCount(tableStart + 6, reader.ReadUInt16(tableStart + 4), 10);
        var parts = new MathGlyphPart[partCount];
        for (var i = 0; i < partCount; i++)
        {
            var recordStart = tableStart + 6 + i * 10;
            parts[i] = new MathGlyphPart(
                reader.ReadUInt16(recordStart),
                reader.ReadUInt16(recordStart + 2),
                reader.ReadUInt16(recordStart + 4),
                reader.ReadUInt16(recordStart + 6),
                (reader.ReadUInt16(recordStart + 8) & 1) != 0);
        }

        return new MathGlyphAssembly(italicsCorrection, parts);
    }
}

/// <summary>
/// Pre-made variants and assemblies of stretchable shapes (radicals, parentheses, ...).
/// </summary>
public sealed class MathVariants
{
    private readonly System.Collections.Generic.IReadOnlyDictionary<int, MathGlyphConstruction> _vertical;
    private readonly System.Collections.Generic.IReadOnlyDictionary<int, MathGlyphConstruction> _horizontal;
    private readonly ushort _minConnectorOverlap;

    private MathVariants(ushort minConnectorOverlap, System.Collections.Generic.IReadOnlyDictionary<int, MathGlyphConstruction> vertical, System.Collections.Generic.IReadOnlyDictionary<int, MathGlyphConstruction> horizontal)
    {
        _minConnectorOverlap = minConnectorOverlap;
        _vertical = vertical;
        _horizontal = horizontal;
    }

    /// <summary>Gets the font-wide minimal connector overlap.</summary>
    public ushort MinConnectorOverlap => _minConnectorOverlap;

    /// <summary>Gets the glyph IDs that have vertical stretch constructions.</summary>
    public System.Collections.Generic.IEnumerable<int> VerticalGlyphs => _vertical.Keys;

    /// <summary>Gets the glyph IDs that have horizontal stretch constructions.</summary>
    public System.Collections.Generic.IEnumerable<int> HorizontalGlyphs => _horizontal.Keys;

    /// <summary>Tries to get the vertical construction for the specified glyph.</summary>
    public bool TryGetVertical(int glyphId, out MathGlyphConstruction construction) => _vertical.TryGetValue(glyphId, out construction!);

    /// <summary>Tries to get the horizontal construction for the specified glyph.</summary>
    public bool TryGetHorizontal(int glyphId, out MathGlyphConstruction construction) => _horizontal.TryGetValue(glyphId, out construction!);

    internal static MathVariants Read(ByteReader reader, int offset)
    {
        if (offset == 0)
        {
            // A zero offset gives empty dictionaries, so both TryGet methods return false and both
            // glyph lists are empty.
            return new MathVariants(0, new System.Collections.Generic.Dictionary<int, MathGlyphConstruction>(), new System.Collections.Generic.Dictionary<int, MathGlyphConstruction>());
        }

        var tableStart = reader.CheckOffset(offset);
        var minConnectorOverlap = reader.ReadUInt16(tableStart);
        var vertGlyphCoverageOffset = reader.ReadUInt16(tableStart + 2);
        var horizGlyphCoverageOffset = reader.ReadUInt16(tableStart + 4);
        // The header is 10 bytes: overlap, two coverage offsets and two counts. The vertical
        // offset list follows it, and the horizontal list starts right after. With vertCount 3,
        // the horizontal list begins at tableStart+16.
        var vertCount = reader.CheckCount(tableStart + 10, reader.ReadUInt16(tableStart + 6), 2);
        var horizCount = reader.CheckCount(tableStart + 10 + vertCount * 2, reader.ReadUInt16(tableStart + 8), 2);

        var vertical = ParseConstructions(reader, tableStart, vertGlyphCoverageOffset, tableStart + 10, vertCount);
        var horizontal = ParseConstructions(reader, tableStart, horizGlyphCoverageOffset, tableStart + 10 + vertCount * 2, horizCount);
        return new MathVariants(minConnectorOverlap, vertical, horizontal);
    }

    private static System.Collections.Generic.Dictionary<int, MathGlyphConstruction> ParseConstructions(ByteReader reader, int tableStart, int coverageOffset, int recordListStart, int recordCount)
    {
        var result = new System.Collections.Generic.Dictionary<int, MathGlyphConstruction>();
        if (coverageOffset == 0 || recordCount == 0)
        {
            return result;
        }

        // The coverage and construction offsets are relative to the MathVariants start, not to the
        // record list.
        var coverage = CoverageTable.Read(reader, tableStart + coverageOffset);
        foreach (var glyphId in coverage.GetKeys())
        {
            // A coverage index beyond the record count is skipped, so that glyph gets no
            // construction.
            if (!coverage.TryGetGlyphIndex(glyphId, out var i) || i < 0 || i >= recordCount)
            {
                continue;
            }

            var recordOffset = reader.ReadUInt16(recordListStart + i * 2);
            // A zero record offset leaves the glyph out of the dictionary.
            if (recordOffset == 0)
            {
                continue;
            }

            // Indexer assignment means a repeated glyph id keeps the last construction read
            // instead of throwing.
            result[glyphId] = MathGlyphConstruction.Read(reader, tableStart + recordOffset);
        }

        return result;
    }
}
